using System.Collections.Generic;

namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// A track that also carries the podcast's title; parsing fills Podcasttitle and the inherited
    /// Podcasturl.
    /// </summary>
    public class Podcast : Track
    {
        private string _podcasttitle;

        private List<string> authors = new List<string>();

        public string Podcasttitle
        {
            get { return _podcasttitle; }
            set { _podcasttitle = value; }
        }

        /// <summary>
        /// Duplicates are kept, in the order they were added.
        /// </summary>
        public void addPodcastAuthor(string author)
        {
            authors.Add(author);
        }
    }
}
