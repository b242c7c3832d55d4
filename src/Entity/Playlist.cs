/*
 * Holds one playlist's fields as plain get/set properties plus a list of integer item keys.
 * ImportPlaylistToLibaray reads Name, Distinguishedkind and Items from the playlists of a parsed
 * library to decide which files a playlist still lacks.
 */
using System.Collections.Generic;

namespace iTunesAnalyze.Entity
{
    public class Playlist
    {
        private bool _master = false;
        private string _name = "";

        private int _playlistid;

        private string _playlistpersistentid = "";

        private int _distinguishedkind;
        private string _music = "";

        private bool _tvshows;

        private bool _visible;

        private bool _allitems;

        /// <summary>
        /// Both byte arrays start null, and their properties store and return the array reference
        /// itself.
        /// </summary>
        private byte[] _smartinfo;

        private byte[] _smartcriteria;

        /// <summary>
        /// Starts null and stays null until a HohmPodcast is assigned, so readers must check for
        /// null.
        /// </summary>
        private iTunesAnalyze.LibraryAnalyze.HohmPodcast _hohmpodcast = null;

        private byte[] ppid;
        /// <summary>
        /// Keys are kept in the order added, duplicates included. ImportPlaylistToLibaray compares
        /// a file's TrackID against these values.
        /// </summary>
        private List<int> items = new List<int>();



        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool Master
        {
            get { return _master; }
            set { _master = value; }
        }

        public int Playlistid
        {
            get { return _playlistid; }
            set { _playlistid = value; }
        }

        public string Playlistpersistentid
        {
            get { return _playlistpersistentid; }
            set { _playlistpersistentid = value; }
        }

        /// <summary>
        /// ImportPlaylistToLibaray treats an existing playlist as a name match only when this value
        /// is 0.
        /// </summary>
        public int Distinguishedkind
        {
            get { return _distinguishedkind; }
            set { _distinguishedkind = value; }
        }

        public string Music
        {
            get { return _music; }
            set { _music = value; }
        }

        public bool Tvshows
        {
            get { return _tvshows; }
            set { _tvshows = value; }
        }

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        public bool Allitems
        {
            get { return _allitems; }
            set { _allitems = value; }
        }

        public byte[] Smartinfo
        {
            get { return _smartinfo; }
            set { _smartinfo = value; }
        }

        public byte[] Smartcriteria
        {
            get { return _smartcriteria; }
            set { _smartcriteria = value; }
        }

        public iTunesAnalyze.LibraryAnalyze.HohmPodcast Hohmpodcast
        {
            get { return _hohmpodcast; }
            set { _hohmpodcast = value; }
        }

        public byte[] Ppid
        {
            get { return ppid; }
            set { ppid = value; }
        }
        /// <summary>
        /// Appends without checking whether the key is already present.
        /// </summary>
        public void AddItem(int key)
        {
            items.Add(key);
        }

        /// <summary>
        /// The setter replaces the list reference, so a list obtained earlier from the getter no
        /// longer reflects this playlist after a set.
        /// </summary>
        public List<int> Items
        {
            get { return items; }
            set { items = value; }
        }
    }
}
