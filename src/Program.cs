/*
 * Downloads a track from a URL, taken from the first command-line argument or else read from the
 * console, then converts it to MP3, tags it and moves it into the user's Music folder. The steps
 * pass their results through the static fields of GlobalFunctions: each successful download stores
 * its file path in downloaded_video, Video2Audio replaces that path with the MP3 path, and
 * SetSongDetails fills TrackTitle and TrackArtist, which the Tagger constructor reads. Tagger must
 * therefore be created only after SetSongDetails has run.
 */
using CP_Music_Downloader;
using CP_Music_Downloader.Models;
using System;
using System.Linq;

class Program
{

    static void Main(string[] args)
    {
        string final_url = "";
        // GetCommandLineArgs includes the executable path as its first element, so a count of 1
        // means no URL was passed, and index 1 is the first user argument.
        if (Environment.GetCommandLineArgs().Count() == 1)
        {
            Console.Write("URL A DESCARGAR: ");
            final_url = Console.ReadLine().Trim();
        }
        else
        {
            final_url = Environment.GetCommandLineArgs()[1];
        }

        // The Downloads folder must exist before either downloader writes its file into it.
        GlobalFunctions.GrantDownloadsFolder();

        YouTubeExplode yte = new YouTubeExplode(final_url);
        LibVideo lv = new LibVideo(final_url);
        Console.Title = "JALVIVIK Music Downloader";
        Console.Clear();
        Console.Write("\n\n\tURL A PROCESAR: ");
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write(final_url + "\n\n");
        Console.ForegroundColor = ConsoleColor.White;

        // Usar "LibVideo" o "YouTubeExplode"
        if (!yte.Download())
        {
            lv.Download();
        }
        // Only a successful Download sets downloaded_video, so if both attempts fail the field is
        // still null and File.Exists returns false.
        if (!System.IO.File.Exists(GlobalFunctions.downloaded_video))
        {
            GlobalFunctions.Log("No se pudo descargar: " + final_url);
            return; // El video no pudo descargarse
        }

        Video2Audio v2a = new Video2Audio(GlobalFunctions.downloaded_video);
        Console.Write("Convirtiendo Video->Audio...");
        if (v2a.Convert())
        {
            // Usar "LibVideo" o "YouTubeExplode"
            if (!yte.SetSongDetails())
            {
                lv.SetSongDetails();
            }

            // When neither source supplies a title and artist, the converted MP3 is left untagged
            // in the Downloads folder.
            if (string.IsNullOrEmpty(GlobalFunctions.TrackTitle) || string.IsNullOrEmpty(GlobalFunctions.TrackArtist))
            {
                GlobalFunctions.Log("Meta-etiquetas no encontradas: " + final_url);
                return; // No se encontraron los meta-tags necesarios.
            }

            Tagger tagger = new Tagger(GlobalFunctions.downloaded_video);
            Console.Write("Poniendo metaetiquetas...");
            tagger.SetMetaTags();
            string final_mp3 = tagger.GetFinalFileName();
            // The file is first renamed to "ARTIST - TITLE.mp3" inside Downloads and then moved to
            // the Music folder; both moves overwrite an existing file.
            System.IO.File.Move(GlobalFunctions.downloaded_video, final_mp3, true);
            string final_mp3_name = System.IO.Path.GetFileName(final_mp3);
            string lib_music_filename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), final_mp3_name);
            System.IO.File.Move(final_mp3, lib_music_filename, true);
        }
    }
}
