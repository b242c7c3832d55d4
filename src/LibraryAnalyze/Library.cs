using System.Collections.Generic;
using iTunesAnalyze.Entity;

namespace iTunesAnalyze.LibraryAnalyze
{
    /// <summary>
    /// What ParseLibrary.parse read from a library file: its envelope, the trailing path text and
    /// the playlists, podcasts, tracks and artwork.
    /// </summary>
    public class Library
    {
        /// <summary>
        /// Public field; hdr.fileData holds the payload unwrapped from the envelope, byte for byte
        /// as it was wrapped.
        /// </summary>
        public Hdfm hdr;

        private string _path;

        private List<Playlist> _playlists;

        private List<Podcast> _podcasts;

        private List<Track> _tracks;

        private List<Artwork> _artworks;

        /// <summary>
        /// Keeps the lists passed in without copying, so the getters return those same lists and a
        /// caller's later changes show through them.
        /// </summary>
        public Library(Hdfm hdr, string path, List<Playlist> playlists, List<Podcast> podcasts, List<Track> tracks, List<Artwork> artworks)
        {
            this.hdr = hdr;
            _path = path;
            _playlists = playlists;
            _podcasts = podcasts;
            _tracks = tracks;
            _artworks = artworks;
        }

        public string Path
        {
            get { return _path; }
        }

        public List<Playlist> Playlists
        {
            get { return _playlists; }
        }

        public List<Podcast> Podcasts
        {
            get { return _podcasts; }
        }

        public List<Track> Tracks
        {
            get { return _tracks; }
        }

        public List<Artwork> Artworks
        {
            get { return _artworks; }
        }
    }
}
