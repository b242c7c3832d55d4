/*
 * Carries one file's path, name, play count, rating and last-played date. ImportFilesToLibrary
 * matches FileaPth to the Location of tracks iTunes adds and can copy the other values onto them.
 */
using System;

namespace iTunesAnalyze.LibraryWriteData
{
    public class UnitFileEntity
    {
        private string _fileaPth = "";
        private string _fileName = "";
        private int _playedCount = 0;
        private int _rating = 0;

        /// <summary>
        /// Defaults to DateTime.MinValue, which ImportFilesToLibrary writes to the track when
        /// rating and play count are included and no date was set.
        /// </summary>
        private DateTime _playedDate = new DateTime();

        public string FileaPth
        {
            get { return _fileaPth; }
            set { _fileaPth = value; }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public int PlayedCount
        {
            get { return _playedCount; }
            set { _playedCount = value; }
        }

        public int Rating
        {
            get { return _rating; }
            set { _rating = value; }
        }

        public DateTime PlayedDate
        {
            get { return _playedDate; }
            set { _playedDate = value; }
        }
    }
}
