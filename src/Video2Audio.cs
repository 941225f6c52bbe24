/*
 * Converts the downloaded file to MP3 by running ffmpeg.exe from the executable's folder with
 * fixed audio options. On success it sets GlobalFunctions.downloaded_video to the MP3 path for the
 * next step. The source file is deleted whether or not the conversion succeeds.
 */
namespace CP_Music_Downloader.Models
{
    using System.Diagnostics;
    using System.IO;

    internal class Video2Audio
    {
        private string input_file;

        public Video2Audio(string filepath)
        {
            this.input_file = filepath;
        }

        public bool Convert()
        {
            // Replaces the extension text without its dot by "mp3", so "abc.webm" becomes
            // "abc.mp3".
            string output_file = this.input_file.Replace(Path.GetExtension(this.input_file).Remove(0, 1), "mp3");
            using (Process p = new Process())
            {
                p.StartInfo.FileName = Path.Combine(GlobalFunctions.WORKING_DIR, "ffmpeg.exe");
                // Drops the video stream and writes stereo MP3 at 320k and 48 kHz with the volume
                // raised by 1.12, overwriting any existing output. ArgumentList quotes each entry
                // separately, so paths with spaces stay intact.
                foreach (string arg in new string[] { "-i", this.input_file, "-q:a", "0", "-vn", "-ac", "2", "-filter:a", "volume=1.12", "-y", "-f", "mp3", "-b:a", "320k", "-ar", "48000", output_file })
                {
                    p.StartInfo.ArgumentList.Add(arg);
                }
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                try
                {
                    p.Start();
                    p.WaitForExit();
                    // A nonzero exit code goes to the catch, which deletes the partial output and
                    // returns false.
                    if (p.ExitCode != 0)
                    {
                        throw new System.Exception("ffmpeg exit code " + p.ExitCode);
                    }
                    p.Close();

                    GlobalFunctions.PrintOk();

                    GlobalFunctions.downloaded_video = output_file;
                    return true;
                }
                catch (System.Exception ex)
                {
                    GlobalFunctions.Log("Video2Audio (" + input_file + "): " + ex.Message);
                    GlobalFunctions.PrintError();
                    File.Delete(output_file);
                    return false;
                }
                finally
                {
                    File.Delete(input_file);
                }
            }
        }
    }
}
