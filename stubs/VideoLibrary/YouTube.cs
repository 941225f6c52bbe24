// Stand-in for the libvideo library (NuGet id VideoLibrary), which this machine's NuGet does not serve.
// Written from its callers in src/VideoDownloader.cs (LibVideo) only: it reads the video's player
// response from its watch page and downloads the first muxed (video and audio) stream.
namespace VideoLibrary
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;

    /// <summary>
    /// Reads YouTube videos from their watch pages.
    /// </summary>
    public class YouTube
    {
        private const string PlayerResponseMarker = "var ytInitialPlayerResponse = ";

        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The shared instance.
        /// </summary>
        public static YouTube Default { get; } = new YouTube();

        /// <summary>
        /// Reads the video at the given watch page URL.
        /// </summary>
        /// <param name="url">The watch page URL.</param>
        /// <returns>The video, with its details and its first muxed stream.</returns>
        /// <exception cref="InvalidOperationException">The page holds no playable video.</exception>
        public YouTubeVideo GetVideo(string url)
        {
            string html = Client.GetStringAsync(url).GetAwaiter().GetResult();
            int start = html.IndexOf(PlayerResponseMarker, StringComparison.Ordinal);
            if (start < 0)
            {
                throw new InvalidOperationException("Video not available.");
            }

            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(html.Substring(start + PlayerResponseMarker.Length)));
            using JsonDocument player = JsonDocument.ParseValue(ref reader);
            JsonElement root = player.RootElement;
            if (!root.TryGetProperty("videoDetails", out JsonElement details) || !root.TryGetProperty("streamingData", out JsonElement streaming) || !streaming.TryGetProperty("formats", out JsonElement formats) || formats.GetArrayLength() == 0)
            {
                throw new InvalidOperationException("Video has no muxed stream.");
            }

            JsonElement format = formats[0];
            string mimeType = format.GetProperty("mimeType").GetString();
            string container = mimeType.Split(';')[0];
            // Only a plain "url" is read, so a format whose URL is ciphered has no such property
            // and GetProperty throws; libvideo deciphers such URLs.
            return new YouTubeVideo(
                new VideoInfo(details.GetProperty("title").GetString(), details.GetProperty("author").GetString()),
                format.GetProperty("url").GetString(),
                container.Substring(container.IndexOf('/') + 1));
        }

        /// <summary>
        /// Downloads the bytes at the given URL.
        /// </summary>
        /// <param name="url">The stream URL.</param>
        /// <returns>The bytes.</returns>
        internal static byte[] Download(string url)
        {
            return Client.GetByteArrayAsync(url).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// A video and its muxed stream.
    /// </summary>
    public class YouTubeVideo
    {
        private readonly string uri;

        internal YouTubeVideo(VideoInfo info, string uri, string fileExtension)
        {
            this.Info = info;
            this.uri = uri;
            this.FileExtension = fileExtension;
        }

        /// <summary>
        /// The video's title and author.
        /// </summary>
        public VideoInfo Info { get; }

        /// <summary>
        /// The stream's file extension, without a leading dot.
        /// </summary>
        public string FileExtension { get; }

        /// <summary>
        /// Downloads the stream.
        /// </summary>
        /// <returns>The stream's bytes.</returns>
        public byte[] GetBytes()
        {
            return YouTube.Download(this.uri);
        }
    }

    /// <summary>
    /// A video's title and author.
    /// </summary>
    public class VideoInfo
    {
        internal VideoInfo(string title, string author)
        {
            this.Title = title;
            this.Author = author;
        }

        /// <summary>
        /// The video's title.
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// The video's author (channel name).
        /// </summary>
        public string Author { get; }
    }
}
