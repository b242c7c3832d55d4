using System;
using iTunesAnalyze.Entity;
using iTunesAnalyze.LibraryAnalyze;

namespace iTunesAnalyze.Example
{
    /// <summary>
    /// Parses the library file given as the argument and prints its tracks, its playlists and the
    /// text after its last section.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: iTunesAnalyze.Example.exe \"iTunes Library.itl\"");
                return 2;
            }

            Library library = new ParseLibrary().parse(new System.IO.FileInfo(args[0]));

            foreach (Track track in library.Tracks)
            {
                Console.WriteLine("track {0}: {1} / {2} / {3} / {4}", track.Trackid, track.Name, track.Artist, track.Album, track.Location);
            }
            foreach (Playlist playlist in library.Playlists)
            {
                Console.WriteLine("playlist {0}: {1} items", playlist.Name, playlist.Items.Count);
            }
            Console.WriteLine("path: {0}", library.Path);
            return 0;
        }
    }
}
