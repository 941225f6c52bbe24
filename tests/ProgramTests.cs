/*
 * Drives the built program end to end through WebStandIn, one process per run, and checks its
 * console output, its error log and the files it leaves in the Music and Downloads folders.
 * Parallel runs are turned off because every test shares the same Downloads folder,
 * working-directory error log and fixture. The constructor empties both folders before each test.
 * Each test either passes a URL as an argument with empty input or types it at the prompt.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CP_Music_Downloader.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Runs the program as a user does, against the web stand-in.
    /// </summary>
    public class ProgramTests : IClassFixture<WebStandIn>
    {
        /// <summary>
        /// Watch-page prefix; the ids appended to it in these tests are keys of the videos.json
        /// data that WebStandIn writes, except unknownId01, which has no entry.
        /// </summary>
        private const string Url = "https://www.youtube.com/watch?v=";

        private readonly WebStandIn web;

        public ProgramTests(WebStandIn web)
        {
            this.web = web;
            // xUnit builds a new instance for each test, so this empties Music and Downloads
            // before every test, while the fixture and its server live across all of them.
            this.web.Clear();
        }

        [Fact]
        public void UrlArgumentIsDownloadedConvertedTaggedAndFiled()
        {
            // A URL that carries an extra list parameter is still expected to resolve to the
            // tstAudio001 video.
            var (output, log) = this.web.Run(string.Empty, Url + "tstAudio001&list=RD");

            Assert.Contains("Descargando...Ok", output);
            Assert.Contains("Convirtiendo Video->Audio...Ok", output);
            Assert.Contains("Poniendo metaetiquetas...Ok", output);
            Assert.Equal(string.Empty, log);
            // A successful run must leave no intermediate file behind in Downloads.
            Assert.Empty(Directory.GetFiles(GlobalFunctions.DOWNLOADS_DIR));
            // The expected name is the upper-cased artist, a dash and the title: the channel name
            // loses its " - Topic" suffix, and the title "Luna Llena (Audio)" loses its bracketed
            // part.
            using var file = TagLib.File.Create(Path.Combine(this.web.MusicFolder, "LOS SAMPLE - LUNA LLENA.mp3"));
            // The media WebStandIn serves is a 2-second sine, so the converted mp3 should round to
            // 2 seconds.
            Assert.Equal(2, (int)System.Math.Round(file.Properties.Duration.TotalSeconds));
            Assert.Equal("LUNA LLENA", file.Tag.Title);
            Assert.Equal("LOS SAMPLE", file.Tag.FirstPerformer);
            // The catalogue holds "Noches (Deluxe Edition)", so the bracketed part is expected to
            // be dropped and the rest upper-cased; 2019 comes from its releaseDate.
            Assert.Equal("NOCHES", file.Tag.Album);
            Assert.Equal("LATIN", file.Tag.FirstGenre);
            Assert.Equal(2019u, file.Tag.Year);
            Assert.StartsWith("Luna llena sobre el mar", file.Tag.Lyrics);
            Assert.EndsWith("nadie sabe a dónde va", file.Tag.Lyrics);
            Assert.Equal(TagLib.PictureType.FrontCover, Assert.Single(file.Tag.Pictures).Type);

            // The same song downloaded again replaces the one in the Music folder.
            this.web.Run(string.Empty, Url + "tstAudio001");
            Assert.Empty(Directory.GetFiles(GlobalFunctions.DOWNLOADS_DIR));
            Assert.Single(Directory.GetFiles(this.web.MusicFolder));
        }

        [Theory]
        [InlineData(Url + "tstAudio001")]
        [InlineData("https://youtu.be/tstAudio001")]
        public void UrlTypedAtThePromptIsFiled(string url)
        {
            // The trailing newline answers the URL prompt; the long watch URL and the short
            // youtu.be form must both lead to the same file.
            var (output, _) = this.web.Run(url + "\n");

            Assert.Contains("URL A DESCARGAR: ", output);
            Assert.True(File.Exists(Path.Combine(this.web.MusicFolder, "LOS SAMPLE - LUNA LLENA.mp3")));
        }

        [Fact]
        public void VideoWithOnlyAMuxedStreamIsDownloadedAndDescribedByLibVideo()
        {
            // tstVideo001 has an empty channelId, so the first attempt is expected to fail and the
            // second, which reads the muxed mp4 stream, to succeed.
            var (output, log) = this.web.Run(string.Empty, Url + "tstVideo001");

            Assert.Contains("Descargando...Error", output);
            Assert.Contains("Segundo intento...Ok", output);
            Assert.Contains("YouTubeExplode.Tags", log);
            using var file = TagLib.File.Create(Path.Combine(this.web.MusicFolder, "LOS SAMPLE - SOL DE MAYO.mp3"));
            // DÍAS shows that upper-casing keeps accented letters.
            Assert.Equal("DÍAS", file.Tag.Album);
        }

        [Fact]
        public void SongNotInCatalogueIsFiledWithTitleAndArtistOnly()
        {
            var (_, log) = this.web.Run(string.Empty, Url + "tstNoMatch1");

            // tstNoMatch1 has no catalogue entry, so only the title and artist from the video
            // details are tagged, with no album and no cover.
            Assert.Contains("Tags not found", log);
            using var file = TagLib.File.Create(Path.Combine(this.web.MusicFolder, "NADIE - CANCIÓN PERDIDA.mp3"));
            Assert.Equal("CANCIÓN PERDIDA", file.Tag.Title);
            Assert.Null(file.Tag.Album);
            Assert.Empty(file.Tag.Pictures);
        }

        [Theory]
        [InlineData("", "https://www.youtube.com/watch?v=unknownId01")]
        [InlineData("\n")]
        public void UrlThatCannotBeDownloadedIsLoggedAndNothingIsFiled(string input, params string[] args)
        {
            var (output, log) = this.web.Run(input, args);

            // Split gives one more piece than there are matches, so this asserts exactly two
            // "Error" markers, one for each failed attempt.
            Assert.Equal(2, output.Split("Error").Length - 1);
            Assert.Contains("No se pudo descargar: " + args.FirstOrDefault(), log);
            Assert.Empty(Directory.GetFiles(this.web.MusicFolder));
        }
    }
}
