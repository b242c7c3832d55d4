using System.Collections.Generic;

namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// A playlist to import by name, listing track ids that are matched against
    /// ImportFileDiscrible.TrackID.
    /// </summary>
    public class PlaylistDiscrible
    {
        private string _playlistName = "";

        /// <summary>
        /// Starts as an empty list, so Items is not null unless a caller sets it so.
        /// </summary>
        private List<int> _items = new List<int>();

        private bool _isSystemPlaylist;

        private int _isSuccess;

        public string PlaylistName
        {
            get { return _playlistName; }
            set { _playlistName = value; }
        }

        public List<int> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        public bool IsSystemPlaylist
        {
            get { return _isSystemPlaylist; }
            set { _isSystemPlaylist = value; }
        }

        /// <summary>
        /// What CreatePlaylistAndAddFiles returned: 1 new playlist, 0 existing one, -1 not made.
        /// </summary>
        public int IsSuccess
        {
            get { return _isSuccess; }
            set { _isSuccess = value; }
        }
    }
}
