namespace iTunesAnalyze.Diagnostics
{
    /// <summary>
    /// One record read by ParseLibrary.drain: where it starts in the data, its tag and length, and
    /// what drain noted of it.
    /// </summary>
    public class InputRange
    {
        private long _origin;

        private int _length;

        private string _type;

        private string _key;

        private object _more;

        private string _details;

        public InputRange(long origin)
        {
            _origin = origin;
        }

        public long Origin
        {
            get { return _origin; }
        }

        public int Length
        {
            get { return _length; }
            set { _length = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public object More
        {
            get { return _more; }
            set { _more = value; }
        }

        public string Details
        {
            get { return _details; }
            set { _details = value; }
        }
    }
}
