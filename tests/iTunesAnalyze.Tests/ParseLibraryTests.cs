/*
 * Checks that ParseLibrary turns an envelope built by LibraryFileBuilder into a Library with its
 * tracks, playlists, podcasts, artwork and trailing path. A file is either written to a fresh
 * folder and read through a FileInfo, or fed from memory through the Parse helper. The theories
 * vary the envelope version. They also feed in damaged records to confirm that the parser throws
 * with a specific message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTunesAnalyze.Entity;
using iTunesAnalyze.LibraryAnalyze;
using Xunit;
using static iTunesAnalyze.Tests.LibraryFileBuilder;

namespace iTunesAnalyze.Tests
{
    public class ParseLibraryTests
    {
        private static Library Parse(byte[] file)
        {
            // The parser gets a BinaryReader over the whole envelope, and the array length as the
            // byte count it is told to read.
            return new ParseLibrary().parse(new BinaryReader(new MemoryStream(file)), file.Length);
        }

        [Fact]
        public void ParsesTracksPlaylistsPodcastsAndPathFromAFile()
        {
            string path = Path.Combine(NewFolder(), "iTunes Library.itl");
            File.WriteAllBytes(path, Envelope(SampleLibrary()));

            Library library = new ParseLibrary().parse(new FileInfo(path));

            Assert.Equal(TrailingPath, library.Path);
            Assert.Equal(new[] { 1, 2 }, library.Tracks.Select(t => t.Trackid));
            Track first = library.Tracks[0];
            Assert.Equal(new object[] { "First Song", "First Album", "First Artist", "Rock", "MPEG audio file",
                    "C:\\Music\\first.mp3", "file://localhost/C:/Music/first.mp3", "http://example.com/first",
                    "http://example.com/feed", "keyword", "subtitle", "summary" },
                new object[] { first.Name, first.Album, first.Artist, first.Genre, first.Kind, first.Location,
                    first.Localurl, first.Url, first.Podcasturl, first.Ituneskeywords, first.Itunessubtitle, first.Summary });
            // Numeric fields are compared as boxed objects, so each expected value must carry the
            // field's exact type: a boxed int 2001 does not equal a boxed short 2001, hence the
            // casts and L suffixes.
            Assert.Equal(new object[] { "1001", 5000001, 200001L, (short)2001, 320, 44100, 11, 2001L, 80, "3001", "PID00001", true, 8, "ALB00001" },
                new object[] { first.Datemodified, first.Size, first.Totaltime, first.Year, first.Bitrate, first.Samplerate,
                    first.Playcount, first.Lastplaydate, first.Rating, first.Dateadded, first.Persistentid, first.IsVideo,
                    first._mediaTypeInt, Encoding.ASCII.GetString(first.AlbumPersistentid) });
            Track second = library.Tracks[1];
            Assert.Equal(new[] { "Second Song", "Second Artist", "Second Album", "C:\\Music\\second.mp3" },
                new[] { second.Name, second.Artist, second.Album, second.Location });
            // Only the first sample track carries an album persistent id; the second reads back as
            // null, not as an empty array.
            Assert.Null(second.AlbumPersistentid);

            Assert.Equal(new[] { "Library", "Recently Added", "Music", "Mix" }, library.Playlists.Select(p => p.Name));
            Assert.Equal(new[] { true, false, false, false }, library.Playlists.Select(p => p.Master));
            Assert.Equal(new[] { 0, 204, 4, 0 }, library.Playlists.Select(p => p.Distinguishedkind));
            Assert.Equal("504C41594C323034", library.Playlists[1].Playlistpersistentid);
            Assert.Equal(new[] { 1, 2 }, library.Playlists[0].Items);
            Playlist mix = library.Playlists[3];
            Assert.Equal(new[] { 2 }, mix.Items);
            Assert.Equal(new byte[] { 1, 2, 3 }, mix.Smartcriteria);
            Assert.Equal(new byte[] { 4, 5 }, mix.Smartinfo);
            Assert.NotNull(mix.Hohmpodcast);
            // Among the playlists checked here, only Mix has a Hohmpodcast; the master Library
            // playlist has none.
            Assert.Null(library.Playlists[0].Hohmpodcast);

            Podcast podcast = library.Podcasts.Single();
            Assert.Equal(new[] { "Podcast Title", "http://example.com/podcast" }, new[] { podcast.Podcasttitle, podcast.Podcasturl });
            Artwork artwork = library.Artworks.Single();
            Assert.Equal(new[] { "Podcast Title", "Podcast Artist", "App Title" }, new[] { artwork.Title, artwork.Artist, artwork.Apptitle });
        }

        [Fact]
        public void AMissingFileThrowsFromTheConstructor()
        {
            // The constructor taking a path already rejects a missing file, so the error surfaces
            // before any parse or write call.
            Assert.Throws<Exception>(() => new ParseLibrary(Path.Combine(NewFolder(), "missing.itl")));
        }

        // Before version 10 the whole payload is encrypted and not compressed; from version 10 on
        // only the first 102,400 bytes are encrypted, which a payload that compresses badly passes.
        [Theory]
        [InlineData("9.2.1", 0)]
        [InlineData(CurrentVersion, 200000)]
        public void ReadsTheEnvelopeOfEachVersion(string version, int fillerLength)
        {
            // A fixed seed gives the same random letters on every run, so the payload compresses
            // equally badly each time.
            Random random = new Random(1);
            string filler = new string(Enumerable.Range(0, fillerLength).Select(i => (char)random.Next('a', 'z' + 1)).ToArray());
            // The filler rides in a second hohm record of the one track, so the track's name must
            // still read back as Song despite the long record after it.
            byte[] payload = Concat(Hdsm(1), Htlm(1), Htim(7, 308), Hohm(2, "Song"), Hohm(304, filler, 0), Hdsm(4));

            Library library = Parse(Envelope(payload, version));

            // Comparing fileData with the payload shows that the bytes recovered from the envelope
            // are exactly those put in, for both versions.
            Assert.Equal(payload, library.hdr.fileData);
            Assert.Equal("Song", library.Tracks.Single().Name);
        }

        /// <summary>
        /// Each row holds a record, the exception type it must raise and a piece of the message.
        /// Most rows start from a valid hohm record and use Int to rewrite the field at the given
        /// offset with a bad value. The offset-8 row writes 4000, a length beyond what remains of
        /// the payload.
        /// </summary>
        public static readonly object[][] DamagedRecords =
        {
            new object[] { Hpim(0, true, 570), typeof(IOException), "Unexpected HPIM length" },
            new object[] { Int(Hohm(2, "Song"), 32, 1), typeof(Exception), "zero bytes in HOHM block" },
            new object[] { Int(Hohm(2, "Song"), 24, 7), typeof(Exception), "Unknown encoding type 7" },
            new object[] { Int(Hohm(2, "Song"), 8, 4000), typeof(IOException), "does not fit the remaining data" },
        };

        [Theory]
        [MemberData(nameof(DamagedRecords))]
        public void DrainRejectsADamagedRecord(byte[] record, Type exceptionType, string message)
        {
            // The damaged record sits where a track's hohm would, between the htim header and the
            // closing hdsm.
            byte[] payload = Concat(Hdsm(1), Htlm(1), Htim(1, 308), record, Hdsm(4));

            // Assert.Throws matches the exact type, so an IOException does not satisfy a row
            // expecting Exception, nor the reverse.
            Exception ex = Assert.Throws(exceptionType, () => Parse(Envelope(payload)));

            Assert.Contains(message, ex.Message);
        }
    }
}
