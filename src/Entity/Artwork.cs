namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// Title, artist and app title of one artwork entry; the parsed sample gives the podcast's
    /// title and artist here.
    /// </summary>
    public class Artwork
    {
        private byte[] _id;

        private string _title;

        private string _artist;

        private string _apptitle;

        public Artwork()
        {
        }

        /// <summary>
        /// Keeps the reference to the caller's array, not a copy, so later changes to that array
        /// show here.
        /// </summary>
        public Artwork(byte[] id)
        {
            _id = id;
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Artist
        {
            get { return _artist; }
            set { _artist = value; }
        }

        public string Apptitle
        {
            get { return _apptitle; }
            set { _apptitle = value; }
        }
    }
}
