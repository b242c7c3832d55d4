namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// One library track as read from or written to the library file; fields left unset stay null,
    /// zero or false.
    /// </summary>
    public class Track
    {
        private int _trackid;
        private string _name;
        private string _album;
        private string _artist;
        private string _genre;
        private string _kind;
        private string _location;
        private string _localurl;
        private string _url;
        private string _podcasturl;
        private string _ituneskeywords;
        private string _itunessubtitle;
        private string _summary;
        /// <summary>
        /// Dates stay as text as read, for example "1001" in the sample, and are not parsed.
        /// </summary>
        private string _datemodified;
        private string _dateadded;
        private int _size;
        private long _totaltime;
        private short _year;
        private int _bitrate;
        private int _samplerate;
        private int _playcount;
        private long _lastplaydate;
        private int _rating;
        private string _persistentid;
        /// <summary>
        /// WriteData accepts null here but throws for any length other than 8, before the file is
        /// touched; parse leaves it null where a track has none.
        /// </summary>
        private byte[] _albumPersistentid;
        private bool _isVideo;

        /// <summary>
        /// A public field, unlike the rest; parse sets it and the tests read it directly, for
        /// example 8 for the sample's first track.
        /// </summary>
        public int _mediaTypeInt;

        /// <summary>
        /// WriteData numbers new tracks after the highest id present: with 1 and 2 in the file, two
        /// new tracks get 3 and 4, and the next gets 5.
        /// </summary>
        public int Trackid
        {
            get { return _trackid; }
            set { _trackid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Album
        {
            get { return _album; }
            set { _album = value; }
        }

        public string Artist
        {
            get { return _artist; }
            set { _artist = value; }
        }

        public string Genre
        {
            get { return _genre; }
            set { _genre = value; }
        }

        public string Kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public string Localurl
        {
            get { return _localurl; }
            set { _localurl = value; }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string Podcasturl
        {
            get { return _podcasturl; }
            set { _podcasturl = value; }
        }

        public string Ituneskeywords
        {
            get { return _ituneskeywords; }
            set { _ituneskeywords = value; }
        }

        public string Itunessubtitle
        {
            get { return _itunessubtitle; }
            set { _itunessubtitle = value; }
        }

        public string Summary
        {
            get { return _summary; }
            set { _summary = value; }
        }

        public string Datemodified
        {
            get { return _datemodified; }
            set { _datemodified = value; }
        }

        public string Dateadded
        {
            get { return _dateadded; }
            set { _dateadded = value; }
        }

        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public long Totaltime
        {
            get { return _totaltime; }
            set { _totaltime = value; }
        }

        public short Year
        {
            get { return _year; }
            set { _year = value; }
        }

        public int Bitrate
        {
            get { return _bitrate; }
            set { _bitrate = value; }
        }

        public int Samplerate
        {
            get { return _samplerate; }
            set { _samplerate = value; }
        }

        public int Playcount
        {
            get { return _playcount; }
            set { _playcount = value; }
        }

        public long Lastplaydate
        {
            get { return _lastplaydate; }
            set { _lastplaydate = value; }
        }

        public int Rating
        {
            get { return _rating; }
            set { _rating = value; }
        }

        public string Persistentid
        {
            get { return _persistentid; }
            set { _persistentid = value; }
        }

        public byte[] AlbumPersistentid
        {
            get { return _albumPersistentid; }
            set { _albumPersistentid = value; }
        }

        public bool IsVideo
        {
            get { return _isVideo; }
            set { _isVideo = value; }
        }
    }
}
