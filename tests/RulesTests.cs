/*
 * Checks in-process the text rules of Tagger and the failure paths of Video2Audio and
 * GlobalFunctions.DownloadFile, without running the built program. The constructor sets the static
 * GlobalFunctions track title and artist before building a Tagger for song.mp3. These statics are
 * shared with ProgramTests, and the assembly-wide ban on parallel runs keeps the two classes from
 * touching them at once.
 */
namespace CP_Music_Downloader.Tests
{
    using System.IO;
    using System.Threading.Tasks;
    using CP_Music_Downloader.Models;
    using Xunit;

    /// <summary>
    /// The rules that the tagging and the downloads rest on.
    /// </summary>
    public class RulesTests
    {
        private readonly Tagger tagger;

        public RulesTests()
        {
            GlobalFunctions.TrackTitle = "Song";
            GlobalFunctions.TrackArtist = "Artist - Topic";
            this.tagger = new Tagger("song.mp3");
        }

        [Fact]
        public void TitlesAndArtistsAreCleared()
        {
            // Bracketed groups, a dash suffix and an "ft." tail are cut and the rest is
            // upper-cased; "Left Behind" shows that the "ft" rule must not match inside a word.
            Assert.Equal("SONG", this.tagger.ClearTitle("Song (Official Video) [HD]"));
            Assert.Equal("SONG", this.tagger.ClearTitle("Song - Remastered"));
            Assert.Equal("SONG", this.tagger.ClearTitle("Song ft. Other"));
            Assert.Equal("LEFT BEHIND", this.tagger.ClearTitle("Left Behind"));
            // Only the first artist before the comma is kept, and the " - Topic" suffix is
            // removed.
            Assert.Equal("ARTIST", this.tagger.ClearArtist("Artist, Other - Topic"));
            // RemoveParenthesis lower-cases the text, drops both a closed brace group and a
            // trailing unclosed bracket, and removes dots, so "A.B" becomes "ab".
            Assert.Equal("song", this.tagger.RemoveParenthesis("Song {Live} (Remix"));
            Assert.Equal("ab", this.tagger.RemoveParenthesis("A.B"));
            Assert.Equal("Artist", this.tagger.RemoveDashes(" Artist - Topic"));
            // UriEncode strips accents and spaces and lower-cases: "Canción Ñ" gives "cancionn".
            Assert.Equal("cancionn", this.tagger.UriEncode("Canción Ñ"));
            // Runs on a worker with a 5-second limit, so that an endless loop on a leading
            // unclosed bracket fails the test instead of hanging it; the whole text is then
            // expected to be dropped.
            var cleared = Task.Run(() => this.tagger.RemoveParenthesis("(Live) (Remix"));
            Assert.True(cleared.Wait(5000), "an unclosed bracket first in the text did not end");
            Assert.Equal(string.Empty, cleared.Result);
        }

        [Fact]
        public void ConversionThatFfmpegRefusesFails()
        {
            Directory.CreateDirectory(GlobalFunctions.DOWNLOADS_DIR);
            string video = Path.Combine(GlobalFunctions.DOWNLOADS_DIR, "corrupt.m4a");
            // Text that is not media, saved under an .m4a name, is meant to make ffmpeg fail;
            // Convert must then report false and leave no mp3 beside it.
            File.WriteAllText(video, "not media");

            Assert.False(new Video2Audio(video).Convert());
            Assert.False(File.Exists(Path.ChangeExtension(video, "mp3")));
        }

        [Fact]
        public void FinalFileNameDropsCharactersIllegalInFileNames()
        {
            // All nine characters reserved in Windows file names are expected to be dropped; "Q:
            // Why?" becomes "Q WHY", inside DOWNLOADS_DIR as "ARTIST - TITLE.mp3".
            this.tagger.Artist = "A\\/:*?\"<>|B";
            this.tagger.Title = "Q: Why?";

            Assert.Equal(Path.Combine(GlobalFunctions.DOWNLOADS_DIR, "AB - Q WHY.mp3"), this.tagger.GetFinalFileName());
        }

        [Fact]
        public void DownloadFileRefusesAnInvalidUriAndAnExistingFile()
        {
            // GetTempFileName creates the file, so existing is a real path for the check that an
            // existing target is not overwritten.
            string existing = Path.GetTempFileName();
            File.WriteAllText(existing, "kept");

            // An unparsable URI must fail without creating the target file.
            Assert.False(GlobalFunctions.DownloadFile("not a uri", existing + ".new"));
            Assert.False(File.Exists(existing + ".new"));
            // A valid URI is still refused when the target already exists, and the file keeps its
            // content.
            Assert.False(GlobalFunctions.DownloadFile("https://www.youtube.com/", existing));
            Assert.Equal("kept", File.ReadAllText(existing));
            File.Delete(existing);
        }

        [Fact]
        public void MD5EncodeGivesUpperCaseHex()
        {
            // The MD5 of "abc", expected as upper-case hex with no separators.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", GlobalFunctions.MD5Encode("abc"));
        }
    }
}
