/*
 * Writes metadata into an audio file using TagLib. The constructor takes the track title and
 * artist from GlobalFunctions, normalizes them and builds a search query for the iTunes Search
 * API. SetMetaTags always writes the title and artist, then calls DownloadTags, which fetches
 * lyrics from a lyrics page and looks up the song. Album, genre, year, lyrics and a cover image
 * are added only when the search returns exactly one result. The cover is downloaded to a
 * temporary JPEG next to the audio file, embedded, and deleted after saving. GetFinalFileName
 * derives the final MP3 name from the same cleaned artist and title.
 */
namespace CP_Music_Downloader.Models
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using CP_Music_Downloader;
    using Newtonsoft.Json;
    using TagLib;
    using System.Web;

    internal class Tagger
    {
        /// <summary>
        /// Path of the audio file being tagged; also the base of the temporary cover image path.
        /// </summary>
        private string filename;
        /// <summary>
        /// Built once in the constructor, so changing Title or Artist afterwards does not change
        /// the search.
        /// </summary>
        private StringBuilder query;

        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Genre { get; set; }
        public string ReleaseYear { get; set; }
        public string CoverImage { get; set; }
        public string Lyrics { get; set; }

        /// <summary>
        /// Strips the characters that Windows does not allow in file names. For example, Artist
        /// "AC/DC" and Title "BACK IN BLACK" give "ACDC - BACK IN BLACK.mp3" in the Downloads
        /// folder.
        /// </summary>
        public string GetFinalFileName()
        {
            string artist = Artist.Replace("\\", string.Empty).Replace("/", string.Empty).Replace(":", string.Empty).Replace("*", string.Empty).Replace("?", string.Empty).Replace("\"", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Replace("|", string.Empty).ToUpper();
            string title = Title.Replace("\\", string.Empty).Replace("/", string.Empty).Replace(":", string.Empty).Replace("*", string.Empty).Replace("?", string.Empty).Replace("\"", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Replace("|", string.Empty).ToUpper();
            string mp3_name = artist + " - " + title + ".mp3";
            return Path.Combine(GlobalFunctions.DOWNLOADS_DIR, mp3_name);
        }

        /// <summary>
        /// Initializes a new instance of the Tagger class.
        /// </summary>
        /// <param name="input_file">The input file path.</param>
        public Tagger(string input_file)
        {
            filename = input_file;
            Title = ClearTitle(UTF8Encode(GlobalFunctions.TrackTitle));
            Artist = ClearArtist(UTF8Encode(GlobalFunctions.TrackArtist));
            query = new StringBuilder("https://itunes.apple.com/search?term=");
            // UrlEncode turns the space between artist and title into '+', and escapes any other
            // reserved characters.
            query.Append(HttpUtility.UrlEncode(this.Artist + " " + this.Title));
            // limit=1 caps the response at one song, which matches DownloadTags accepting only a
            // resultCount of exactly 1.
            query.Append("&country=US&media=music&entity=song&limit=1&explicit=Yes");
        }

        /// <summary>
        /// Sets the metadata tags of the file.
        /// </summary>
        /// <returns>True if the tags are successfully set, false otherwise.</returns>
        public bool SetMetaTags()
        {
            try
            {
                using (TagLib.File file = TagLib.File.Create(filename))
                {
                    // For "song.mp3" the cover is saved as "song.mp3.jpg".
                    string imagefile = filename + ".jpg";
                    file.Tag.Comment = "Created by JALVIVIK Music Downloader";
                    file.Tag.Title = file.Tag.TitleSort = file.Tag.Subtitle = Title;
                    file.Tag.Conductor = file.Tag.Publisher = file.Tag.RemixedBy = file.Tag.Copyright = file.Tag.Grouping = Artist;
                    file.Tag.AlbumArtists = file.Tag.AlbumArtistsSort = file.Tag.Performers = file.Tag.PerformersSort = file.Tag.Composers = file.Tag.ComposersSort = new string[] { Artist };
                    // When the lookup fails, the file is still saved with only the title, artist
                    // and comment fields set above.
                    if (this.DownloadTags())
                    {
                        file.Tag.Album = file.Tag.AlbumSort = Album;
                        file.Tag.Genres = new string[] { Genre.Trim().ToUpper() };
                        // ReleaseYear comes from releaseDate.Year, so it always holds digits when
                        // DownloadTags succeeds.
                        file.Tag.Year = Convert.ToUInt32(ReleaseYear.Trim());
                        file.Tag.Lyrics = Lyrics;
                        // DownloadFile returns false if the JPEG already exists or the request
                        // fails, and in that case no picture is embedded.
                        if (GlobalFunctions.DownloadFile(CoverImage, imagefile))
                        {
                            file.Tag.Pictures = new IPicture[]
                            {
                                new TagLib.Id3v2.AttachmentFrame(new Picture(imagefile))
                                {
                                    MimeType = "image/jpeg",
                                    Type = PictureType.FrontCover,
                                    Description = "Cover"
                                }
                            };
                        }
                    }
                    file.Save();
                    // File.Delete does nothing when the file is absent, so this runs whether or
                    // not a cover was downloaded.
                    System.IO.File.Delete(imagefile);
                    GlobalFunctions.PrintOk();
                    return true;
                }
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("Tagger (" + filename + "): " + ex.Message);
                GlobalFunctions.PrintError();
                return false;
            }
        }

        /// <summary>
        /// Lyrics are fetched before the search and regardless of its outcome. The search call
        /// blocks on .Result, and any failure, including an empty result, is logged and returns
        /// false.
        /// </summary>
        public bool DownloadTags()
        {
            this.SearchLyrics();
            try
            {
                var track = JsonConvert.DeserializeObject<TrackTags>(GlobalFunctions.WebClient.GetStringAsync(this.query.ToString()).Result.Trim());
                if (track.resultCount == 1)
                {
                    var result = track.results.First();
                    // Bracketed text and everything from the first dash onward are dropped. For
                    // example, "Back In Black (Remastered) - EP" becomes "BACK IN BLACK".
                    Album = RemoveDashes(RemoveParenthesis(UTF8Encode(result.collectionName))).ToUpper();
                    Genre = UTF8Encode(result.primaryGenreName).ToUpper();
                    ReleaseYear = result.releaseDate.Year.ToString();
                    // Rewrites the 100x100 artwork URL to ask for a 1000x1000 image.
                    CoverImage = result.artworkUrl100.Replace("100x100", "1000x1000");
                    return true;
                }
                else
                {
                    throw new Exception("Tags not found");
                }
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("Tagger (" + filename + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The page URL uses UriEncode forms of the artist and title, so "BEYONCÉ" becomes
        /// "beyonce". GetResponse throws on error status codes, and the catch then resets Lyrics to
        /// empty.
        /// </summary>
        private void SearchLyrics()
        {
            try
            {
                string lyricsuri = "https://www.azlyrics.com/lyrics/" + UriEncode(Artist) + "/" + UriEncode(Title) + ".html";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(lyricsuri);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Stream receiveStream = response.GetResponseStream();
                        using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                        {
                            this.Lyrics = readStream.ReadToEnd();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(this.Lyrics))
                {
                    var str = "<!-- Usage of azlyrics.com content by any third-party lyrics provider is prohibited by our licensing agreement. Sorry about that. -->";
                    // Keeps the text after the marker comment, then cuts at the next closing div,
                    // which isolates the lyrics block of the page.
                    this.Lyrics = this.Lyrics.Substring(this.Lyrics.IndexOf(str) + str.Length);
                    this.Lyrics = this.Lyrics.Substring(0, this.Lyrics.IndexOf("</div>"));
                    // Turns line-break tags into newlines and drops italic tags before HTML
                    // entities are decoded.
                    this.Lyrics = this.Lyrics.Replace("<br>", Environment.NewLine).Replace("<i>", string.Empty).Replace("</i>", string.Empty);
                    this.Lyrics = WebUtility.HtmlDecode(this.Lyrics).Trim();
                }
            }
            catch (Exception)
            {
                this.Lyrics = string.Empty;
            }
        }

        /// <summary>
        /// Maps the top level of the search JSON. Only resultCount and the first entry of results
        /// are read.
        /// </summary>
        public class TrackTags
        {
            public int resultCount { get; set; }
            public List<Result> results { get; set; }
        }

        /// <summary>
        /// Only collectionName, primaryGenreName, releaseDate and artworkUrl100 are used; the other
        /// properties are deserialized but never read.
        /// </summary>
        public class Result
        {
            public string wrapperType { get; set; }
            public string kind { get; set; }
            public int artistId { get; set; }
            public int collectionId { get; set; }
            public int trackId { get; set; }
            public string artistName { get; set; }
            public string collectionName { get; set; }
            public string trackName { get; set; }
            public string collectionCensoredName { get; set; }
            public string trackCensoredName { get; set; }
            public string artistViewUrl { get; set; }
            public string collectionViewUrl { get; set; }
            public string trackViewUrl { get; set; }
            public string previewUrl { get; set; }
            public string artworkUrl30 { get; set; }
            public string artworkUrl60 { get; set; }
            public string artworkUrl100 { get; set; }
            public double collectionPrice { get; set; }
            public double trackPrice { get; set; }
            public DateTime releaseDate { get; set; }
            public string collectionExplicitness { get; set; }
            public string trackExplicitness { get; set; }
            public int discCount { get; set; }
            public int discNumber { get; set; }
            public int trackCount { get; set; }
            public int trackNumber { get; set; }
            public int trackTimeMillis { get; set; }
            public string country { get; set; }
            public string currency { get; set; }
            public string primaryGenreName { get; set; }
            public bool isStreamable { get; set; }
        }

        /// <summary>
        /// Keeps only the first name in a list. For example, "Daft Punk, Pharrell (Live)" becomes
        /// "daft punk, pharrell" after RemoveParenthesis and then "DAFT PUNK".
        /// </summary>
        public string ClearArtist(string s)
        {
            string artist = RemoveDashes(RemoveParenthesis(s));
            if (artist.Contains(","))
            {
                artist = artist.Substring(0, artist.IndexOf(","));
            }
            return artist.Trim().ToUpper();
        }

        /// <summary>
        /// Cuts the title at the first "-" or " ft ". For example, "Get Lucky ft Pharrell
        /// [Official]" becomes "get lucky ft pharrell", then "get lucky¬pharrell", then "GET
        /// LUCKY". The " ft " match works because RemoveParenthesis has already lowercased the
        /// text.
        /// </summary>
        public string ClearTitle(string s)
        {
            string title = RemoveParenthesis(s);
            // Both separators are first mapped to this one marker, so a single IndexOf finds
            // whichever comes first.
            string replacer = "¬";

            foreach (string x in new string[] { "-", " ft " })
            {
                title = title.Replace(x, replacer);
            }

            if (title.Contains(replacer))
            {
                title = title.Substring(0, title.IndexOf(replacer));
            }
            return title.Trim().ToUpper();
        }

        /// <summary>
        /// Removes dashes from the input string and returns the trimmed result.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>The trimmed string without dashes.</returns>
        public string RemoveDashes(string input)
        {
            // Keeps only the text before the first '-', so "Album - Single" becomes "Album".
            string output = input;
            if (input.Contains('-'))
            {
                output = input.Substring(0, input.IndexOf('-'));
            }
            return output.Trim();
        }

        /// <summary>
        /// Removes parentheses from a string and returns the modified string.
        /// </summary>
        /// <param name="s">The input string.</param>
        /// <returns>The modified string with parentheses removed.</returns>
        public string RemoveParenthesis(string s)
        {
            // Square brackets and braces become parentheses first, so all three kinds are handled
            // alike. Each pass removes the first "(" through the next ")". An unmatched "(" cuts
            // off the rest of the string. Dots are then removed and the result is lowercased, so
            // "Song [Live] (2020 Remaster)" becomes "song".
            string output = s.Replace("[", "(").Replace("{", "(").Replace("]", ")").Replace("}", ")");
            int index = output.Length - 1;

            while (output.Contains("("))
            {
                try
                {
                    index = output.IndexOf("(");
                    int lastIndex = output.IndexOf(")", index);
                    output = lastIndex < 0 ? output.Substring(0, index) : output.Remove(index, lastIndex - index + 1).Trim();
                }
                catch (Exception)
                {
                    output = output.Substring(0, index);
                    break;
                }
            }
            return output.Replace(".", "").Trim().ToLower();
        }

        private string UTF8Encode(string s)
        {
            // Encodes to UTF-8 bytes, decodes them back and trims surrounding whitespace.
            return Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(s)).Trim();
        }

        /// <summary>
        /// Encodes the given <paramref name="text"/> by removing accent marks and converting it to lowercase.
        /// </summary>
        /// <param name="text">The text to be encoded.</param>
        /// <returns>The encoded text with accent marks removed and converted to lowercase.</returns>
        public string UriEncode(string text)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and the loop
            // drops those marks. Spaces are removed as well, so "Beyoncé Knowles" becomes
            // "beyonceknowles"; other punctuation is kept.
            var normalizedString = text.ToLower().Replace(" ", string.Empty).Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();
            foreach (var c in normalizedString)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }
    }
}
