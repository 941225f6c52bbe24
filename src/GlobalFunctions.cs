namespace CP_Music_Downloader
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Represents global functions and variables for JALVIVIK Music Downloader.
    /// </summary>
    public static class GlobalFunctions
    {
        /// <summary>
        /// The default directory where the executable is located.
        /// </summary>
        public static readonly string WORKING_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The default directory where the downloaded files will be stored.
        /// </summary>
        public static readonly string DOWNLOADS_DIR = Path.Combine(WORKING_DIR, "Downloads");

        /// <summary>
        /// The default HTTP client for making web requests.
        /// </summary>
        public static HttpClient WebClient = new HttpClient();

        /// <summary>
        /// The title of the current track.
        /// </summary>
        public static string TrackTitle;

        /// <summary>
        /// The artist of the current track.
        /// </summary>
        public static string TrackArtist;

        /// <summary>
        /// The filename of the downloaded video.
        /// </summary>
        public static string downloaded_video;

        /// <summary>
        /// Creates the Downloads folder beside the executable if it is missing. Every downloader
        /// and the tagger write into it, so this must run before any of them.
        /// </summary>
        public static void GrantDownloadsFolder()
        {
            if (!Directory.Exists(DOWNLOADS_DIR))
            {
                Directory.CreateDirectory(DOWNLOADS_DIR);
            }
        }

        /// <summary>
        /// Calculates the MD5 hash of the input string.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>The MD5 hash of the input string.</returns>
        public static string MD5Encode(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                // The 16-byte hash becomes 32 uppercase hex characters. Input is read as ASCII, so
                // each non-ASCII character is hashed as '?'.
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                return Convert.ToHexString(hashBytes);
            }
        }

        /// <summary>
        /// Logs the specified message to the error log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Log(string message)
        {
            // All callers append to this one file beside the executable. DateTime.Now makes each
            // entry local time.
            string logFilePath = Path.Combine(WORKING_DIR, "Errors.log");
            string logMessage = $"[{DateTime.Now}] {message}{Environment.NewLine}";

            // A failed log write is swallowed, so logging never turns an already handled error
            // into a crash.
            try
            {
                File.AppendAllText(logFilePath, logMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finishes a "Doing..." line that was written without a newline. The colour is reset to
        /// white, not to whatever it was before.
        /// </summary>
        public static void PrintOk()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("Ok\n");
            Console.ForegroundColor = ConsoleColor.White;
        }

        public static void PrintError()
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write("Error\n");
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Downloads a file from the specified URI and saves it to the specified output path.
        /// </summary>
        /// <param name="uri">The URI of the file to download.</param>
        /// <param name="outputPath">The path where the downloaded file will be saved.</param>
        /// <returns>True if the file was downloaded successfully; otherwise, false.</returns>
        public static bool DownloadFile(string uri, string outputPath)
        {
            try
            {
                if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri uriResult))
                {
                    throw new InvalidOperationException("URI is invalid.");
                }

                // An existing file is never overwritten. The caller gets false and the reason goes
                // to the log.
                if (File.Exists(outputPath))
                {
                    throw new InvalidOperationException("File already exists.");
                }

                using HttpResponseMessage response = Task.Run(async () => await WebClient.GetAsync(uriResult, HttpCompletionOption.ResponseHeadersRead)).GetAwaiter().GetResult();
                // A non-2xx status throws here and ends in the catch, so the caller sees false
                // instead of an exception.
                response.EnsureSuccessStatusCode();

                using FileStream fileStream = File.Create(outputPath);
                using Stream httpStream = Task.Run(async () => await response.Content.ReadAsStreamAsync()).GetAwaiter().GetResult();
                // Because only headers were read up front, the body streams into the file instead
                // of being buffered whole. The async calls are blocked on to keep this method
                // synchronous.
                Task.Run(async () => await httpStream.CopyToAsync(fileStream)).GetAwaiter().GetResult();

                return true;
            }
            catch (Exception ex)
            {
                // Every failure path ends here and returns false, including an invalid URI and an
                // existing file.
                GlobalFunctions.Log($"Failed to download: {uri}. {ex.Message}");
            }

            return false;
        }
    }
}
