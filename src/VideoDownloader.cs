/*
 * Defines two downloaders behind one abstract base, each using a different YouTube library;
 * Program tries YouTubeExplode first and falls back to LibVideo. Both constructors normalize the
 * URL with YoutubeExplode's VideoId parser and take the video id from it. A successful Download
 * writes the file into the Downloads folder and publishes its path through
 * GlobalFunctions.downloaded_video. SetSongDetails publishes the title and author. video_extension
 * is set inside Download, so GetOutputFilename gives the real path only after that assignment.
 */
namespace CP_Music_Downloader.Models
{
    using CP_Music_Downloader;
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using VideoLibrary;
    using YoutubeExplode;
    using YoutubeExplode.Videos;
    using YoutubeExplode.Videos.Streams;

    internal class LibVideo : VideoDownloader
    {
        public LibVideo(string url)
        {
            this.video_url = VideoId.TryParse(url) is VideoId id ? "https://www.youtube.com/watch?v=" + id : url;
            this.video_id = this.video_url.Substring(this.video_url.IndexOf("=") + 1);
        }

        public override string GetOutputFilename()
        {
            return Path.Combine(GlobalFunctions.DOWNLOADS_DIR, video_id) + this.video_extension;
        }

        public override bool Download()
        {
            Console.Write("Segundo intento...");
            try
            {
                var youtube = YouTube.Default;
                var vid = youtube.GetVideo(this.video_url);
                // Falls back to ".mp4" when the library reports no extension.
                this.video_extension = !string.IsNullOrEmpty(vid.FileExtension) ? "." + vid.FileExtension : ".mp4";
                // GetBytes loads the whole video into memory before it is written to disk.
                File.WriteAllBytes(GetOutputFilename(), vid.GetBytes());

                GlobalFunctions.PrintOk();
                GlobalFunctions.downloaded_video = GetOutputFilename();
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("LibVideo (" + video_url + "): " + ex.Message);
                GlobalFunctions.PrintError();
                return false;
            }
        }

        public override bool SetSongDetails()
        {
            try
            {
                var youtube = YouTube.Default;
                // Looks the video up again, because Download keeps no state beyond the extension.
                var vid = youtube.GetVideo(this.video_url);
                GlobalFunctions.TrackTitle = vid.Info.Title;
                GlobalFunctions.TrackArtist = vid.Info.Author;
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("LibVideo.Tags (" + video_url + "): " + ex.Message);
                return false;
            }
        }
    }

    internal class YouTubeExplode : VideoDownloader
    {
        public YouTubeExplode(string url)
        {
            this.video_url = VideoId.TryParse(url) is VideoId id ? "https://www.youtube.com/watch?v=" + id : url;
            this.video_id = this.video_url.Substring(this.video_url.IndexOf("=") + 1);
        }

        public override bool Download()
        {
            // Run AsyncDownload() synchronously and wait for its result
            return Task.Run(async () => await AsyncDownload()).GetAwaiter().GetResult();
        }

        public override string GetOutputFilename()
        {
            return Path.Combine(GlobalFunctions.DOWNLOADS_DIR, this.video_id + this.video_extension);
        }

        private async Task<bool> AsyncDownload()
        {
            Console.Write("\nDescargando...");
            try
            {
                var youtube = new YoutubeClient();
                var streamManifest = await youtube.Videos.Streams.GetManifestAsync(this.video_url);
                // Picks the audio-only stream with the highest bitrate; its container name becomes
                // the extension, for example ".webm".
                var streamInfo = streamManifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                this.video_extension = "." + streamInfo.Container;
                // The extension must be set before this call, because GetOutputFilename uses it.
                await youtube.Videos.Streams.DownloadAsync(streamInfo, GetOutputFilename());

                GlobalFunctions.PrintOk();
                GlobalFunctions.downloaded_video = GetOutputFilename();
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("YouTubeExplode.Download (" + video_url + "): " + ex.Message);
                GlobalFunctions.PrintError();
                return false;
            }
        }

        public override bool SetSongDetails()
        {
            try
            {
                var youtube = new YoutubeClient();
                var video = Task.Run(async () => await youtube.Videos.GetAsync(this.video_url)).GetAwaiter().GetResult();
                GlobalFunctions.TrackTitle = video.Title;
                // The channel title is used as the artist name.
                GlobalFunctions.TrackArtist = video.Author.ChannelTitle;
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunctions.Log("YouTubeExplode.Tags (" + video_url + "): " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Shared contract and state for both downloaders.
    /// </summary>
    public abstract class VideoDownloader
    {
        public string video_url { get; set; }
        public string video_id { get; set; }
        public string video_extension { get; set; }

        public abstract string GetOutputFilename();
        public abstract bool Download();
        public abstract bool SetSongDetails();
    }
}
