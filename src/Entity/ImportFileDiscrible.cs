namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// Links a track id, as listed in PlaylistDiscrible.Items, to the path of the file imported for
    /// it.
    /// </summary>
    public class ImportFileDiscrible
    {
        private int _trackID;

        private string _destFilePath = "";

        public int TrackID
        {
            get { return _trackID; }
            set { _trackID = value; }
        }

        public string DestFilePath
        {
            get { return _destFilePath; }
            set { _destFilePath = value; }
        }
    }
}
