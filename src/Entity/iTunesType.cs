namespace iTunesAnalyze.Entity
{
    /// <summary>
    /// The playlist that ParseLibrary.WriteData adds new tracks to; each value is the distinguished
    /// kind that readHpim stores for that playlist.
    /// </summary>
    public enum iTunesType
    {
        Movies = 2,
        TVShows = 3,
        Music = 4,
        Audiobooks = 5,
        Podcasts = 10
    }
}
