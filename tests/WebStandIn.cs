/*
 * Builds a temporary data folder of generated media, a cover image, video details, a song
 * catalogue and lyrics. It then starts the Python script webstub.py on that folder and runs the
 * built program with its HTTPS traffic sent through the script. The constructor does all the setup
 * and blocks until the script prints its ready line. xUnit shares one instance across ProgramTests
 * and calls Dispose at the end, which kills the script and deletes the folder. Each run gets its
 * own HOME inside that folder, so the program's Music folder is the one the tests inspect.
 */
namespace CP_Music_Downloader.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.Json;
    using Xunit;

    /// <summary>
    /// Starts the web stand-in (stubs/web) on data made in a temporary folder, and runs the built program against it.
    /// </summary>
    public sealed class WebStandIn : IDisposable
    {
        /// <summary>
        /// A unique temporary folder that holds both the server data and the HOME given to the
        /// program; Dispose deletes it.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("jalvivik-").FullName;
        private readonly Process standIn;
        private readonly int port;

        public WebStandIn()
        {
            // This is the layout webstub.py is pointed at; folder and file names such as lossample
            // and lunallena are artist and title in the UriEncode form, lower-case with spaces
            // removed.
            string data = Path.Combine(this.folder, "data");
            Directory.CreateDirectory(Path.Combine(data, "media"));
            Directory.CreateDirectory(Path.Combine(data, "lyrics", "lossample"));
            Directory.CreateDirectory(Path.Combine(data, "covers", "song"));
            Directory.CreateDirectory(this.MusicFolder);
            // A 2-second AAC sine is the audio-only media; tstNoMatch1 reuses the same bytes
            // because only its details differ.
            Ffmpeg("-f", "lavfi", "-i", "sine=duration=2", "-c:a", "aac", Path.Combine(data, "media", "tstAudio001.m4a"));
            File.Copy(Path.Combine(data, "media", "tstAudio001.m4a"), Path.Combine(data, "media", "tstNoMatch1.m4a"));
            // A 64x64 test picture with sine audio makes the muxed mp4 for the second-attempt
            // path; -shortest stops the output at the shorter input.
            Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x64:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-shortest", Path.Combine(data, "media", "tstVideo001.mp4"));
            // One frame of the test picture is the cover, stored as 1000x1000bb.jpg, whereas the
            // catalogue's artworkUrl100 ends in 100x100bb.jpg.
            Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x64", "-frames:v", "1", Path.Combine(data, "covers", "song", "1000x1000bb.jpg"));
            // Video details keyed by video id; the anonymous-type property names become the JSON
            // keys.
            File.WriteAllText(Path.Combine(data, "videos.json"), JsonSerializer.Serialize(new
            {
                tstAudio001 = new { title = "Luna Llena (Audio)", author = "Los Sample - Topic", channelId = "UCsampleChannelJalvivik1" },
                tstNoMatch1 = new { title = "Canción Perdida", author = "Nadie - Topic", channelId = "UCsampleChannelJalvivik1" },
                // YoutubeExplode refuses this channel id, so the details come from LibVideo.
                tstVideo001 = new { title = "Sol de Mayo", author = "Los Sample - Topic", channelId = string.Empty },
            }));
            // Catalogue entries by artist and track; no entry matches "Canción Perdida", which
            // drives the not-found case.
            File.WriteAllText(Path.Combine(data, "catalogue.json"), JsonSerializer.Serialize(new[]
            {
                new { artistName = "Los Sample", trackName = "Luna Llena", collectionName = "Noches (Deluxe Edition)", primaryGenreName = "Latin", releaseDate = "2019-05-17T12:00:00Z", artworkUrl100 = "https://is1-ssl.mzstatic.com/song/100x100bb.jpg" },
                new { artistName = "Los Sample", trackName = "Sol de Mayo", collectionName = "Días", primaryGenreName = "Pop", releaseDate = "2021-03-05T12:00:00Z", artworkUrl100 = "https://is1-ssl.mzstatic.com/song/100x100bb.jpg" },
            }));
            File.WriteAllText(Path.Combine(data, "lyrics", "lossample", "lunallena.txt"), "Luna llena sobre el mar\nnadie sabe a dónde va\n");

            // Port 0 lets the operating system choose a free port, which is read back and released
            // so the script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string script = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "web", "webstub.py");
            // The script path climbs four folders from the test binaries to the repository root.
            this.standIn = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, this.port.ToString(), data }, RedirectStandardOutput = true });
            // Reading the first line blocks until the script reports that it is listening, so no
            // run starts before the server is ready.
            Assert.StartsWith("listening", this.standIn.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The Music folder of the program's user.
        /// </summary>
        public string MusicFolder => Path.Combine(this.folder, "home", "Music");

        /// <summary>
        /// Empties the program's Music and Downloads folders.
        /// </summary>
        public void Clear()
        {
            Directory.CreateDirectory(GlobalFunctions.DOWNLOADS_DIR);
            foreach (string file in Directory.GetFiles(this.MusicFolder).Concat(Directory.GetFiles(GlobalFunctions.DOWNLOADS_DIR)))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Runs the program as a user does, after emptying its error log.
        /// </summary>
        /// <param name="input">What the user types.</param>
        /// <param name="args">The command-line arguments.</param>
        /// <returns>The program's output and its error log.</returns>
        public (string Output, string Log) Run(string input, params string[] args)
        {
            // The log is deleted first so that the returned text holds only this run's errors; if
            // there is no log file, the result is an empty string.
            string log = Path.Combine(GlobalFunctions.WORKING_DIR, "Errors.log");
            File.Delete(log);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(GlobalFunctions.WORKING_DIR, "CP_Music_Downloader.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // HOME places the program's Music folder inside the temporary folder, HTTPS_PROXY
            // sends its HTTPS requests to the local script, and SSL_CERT_FILE points at ca.pem in
            // the data folder.
            start.Environment["HOME"] = Path.Combine(this.folder, "home");
            start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + this.port;
            start.Environment["SSL_CERT_FILE"] = Path.Combine(this.folder, "data", "ca.pem");
            using Process program = Process.Start(start);
            // Closing stdin after the input makes any further prompt read end of stream instead of
            // waiting for more input.
            program.StandardInput.Write(input);
            program.StandardInput.Close();
            // Stderr is drained in the background while stdout is read, so neither pipe can fill
            // up and stall the child.
            var errors = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            // The 120-second limit turns a hung run into a failed assertion.
            Assert.True(program.WaitForExit(120000), "the program did not end");
            errors.Wait();
            return (output, File.Exists(log) ? File.ReadAllText(log) : string.Empty);
        }

        /// <summary>
        /// Stops the stand-in and removes its data.
        /// </summary>
        public void Dispose()
        {
            // The script is killed, not awaited, before its data folder is deleted.
            this.standIn.Kill();
            this.standIn.Dispose();
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Runs ffmpeg with the given arguments, with -nostdin so it never reads the test's input
        /// and with only errors printed. Stderr is read fully before the wait so the pipe cannot
        /// block, and a nonzero exit fails the fixture with that text as the message.
        /// </summary>
        private static void Ffmpeg(params string[] args)
        {
            var start = new ProcessStartInfo("ffmpeg") { ArgumentList = { "-nostdin", "-v", "error" }, RedirectStandardError = true };
            args.ToList().ForEach(start.ArgumentList.Add);
            using Process ffmpeg = Process.Start(start);
            string errors = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            Assert.True(ffmpeg.ExitCode == 0, errors);
        }
    }
}
