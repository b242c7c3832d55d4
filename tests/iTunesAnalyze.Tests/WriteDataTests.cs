/*
 * Checks ParseLibrary.WriteData against a library file built by LibraryFileBuilder. New tracks get
 * fresh ids, are inserted ahead of the existing ones and are added to the library playlist and to
 * the playlists that take new tracks. The htlm track count and the trailing path stay correct.
 * Each test writes a sample to its own folder, calls WriteData through a ParseLibrary bound to
 * that path, then reparses the file with a separate instance. A rejected write must leave the file
 * byte-for-byte unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTunesAnalyze.Entity;
using iTunesAnalyze.LibraryAnalyze;
using Xunit;
using static iTunesAnalyze.Tests.LibraryFileBuilder;

namespace iTunesAnalyze.Tests
{
    public class WriteDataTests
    {
        private static string WriteSample(bool with204)
        {
            // TEMP points at a fresh folder for each sample, so anything written under the temp
            // path stays apart from other tests.
            Environment.SetEnvironmentVariable("TEMP", NewFolder());
            string path = Path.Combine(NewFolder(), "iTunes Library.itl");
            File.WriteAllBytes(path, Envelope(SampleLibrary(with204)));
            return path;
        }

        private static List<Track> NewTracks()
        {
            return new List<Track>
            {
                new Track { Name = "New One", Artist = "New Artist", Album = "New Album", Location = "C:\\Music\\one.mp3", Url = "" },
                new Track { Name = "New Two", Artist = "New Artist", Album = "New Album", Location = "C:\\Music\\two.mp3", Url = "" },
            };
        }

        private static int HtlmCount(byte[] data)
        {
            // Finds the first "htlm" tag by scanning byte by byte. The track count is the 32-bit
            // value that starts eight bytes after the tag. Two sample tracks plus two written ones
            // read as 4.
            int at = Enumerable.Range(0, data.Length).First(i => data[i] == 'h' && data[i + 1] == 't' && data[i + 2] == 'l' && data[i + 3] == 'm');
            return LibraryAnalyze.Util.GetInt32(data.Skip(at + 8).Take(4).ToArray());
        }

        [Fact]
        public void WritesNewTracksIntoTheLibraryFileAndItsPlaylists()
        {
            string path = WriteSample(true);
            ParseLibrary parseLibrary = new ParseLibrary(path);

            parseLibrary.WriteData(NewTracks(), iTunesType.Music);

            Library library = new ParseLibrary().parse(new FileInfo(path));
            // New htim records go in right after the track list header.
            Assert.Equal(new[] { 3, 4, 1, 2 }, library.Tracks.Select(t => t.Trackid));
            Assert.Equal(new[] { "New One", "New Two", "First Song", "Second Song" }, library.Tracks.Select(t => t.Name));
            Track added = library.Tracks[1];
            Assert.Equal(new[] { "New Artist", "New Album", "C:\\Music\\two.mp3", "" }, new[] { added.Artist, added.Album, added.Location, added.Url });
            Assert.Equal(new[] { 1, 2, 3, 4 }, library.Playlists[0].Items);
            // Recently Added, the playlist keyed 204, gains the new ids 3 and 4.
            Assert.Equal(new[] { 2, 3, 4 }, library.Playlists[1].Items);
            Assert.Equal(new[] { 1, 2, 3, 4 }, library.Playlists[2].Items);
            // Mix, a smart playlist, keeps its single item and receives none of the new tracks.
            Assert.Equal(new[] { 2 }, library.Playlists[3].Items);
            Assert.Equal(4, HtlmCount(library.hdr.fileData));
            Assert.Equal(TrailingPath, library.Path);

            // A second call through the same instance writes on top of the first.
            parseLibrary.WriteData(new List<Track> { new Track { Name = "New Three" } }, iTunesType.Music);

            library = new ParseLibrary().parse(new FileInfo(path));
            // Ids continue from the highest so far, so the next track is 5, and it again goes
            // ahead of all the others.
            Assert.Equal(new[] { 5, 3, 4, 1, 2 }, library.Tracks.Select(t => t.Trackid));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, library.Playlists[0].Items);
            Assert.Equal(5, HtlmCount(library.hdr.fileData));
        }

        [Fact]
        public void WritesTheOtherPlaylistsWhereNoneIsKeyed204()
        {
            string path = WriteSample(false);

            new ParseLibrary(path).WriteData(NewTracks(), iTunesType.Music);

            Library library = new ParseLibrary().parse(new FileInfo(path));
            // Without the 204 playlist the sample has three playlists, and the Music playlist
            // still gains the new ids.
            Assert.Equal(new[] { "Library", "Music", "Mix" }, library.Playlists.Select(p => p.Name));
            Assert.Equal(new[] { 1, 2, 3, 4 }, library.Playlists[0].Items);
            Assert.Equal(new[] { 1, 2, 3, 4 }, library.Playlists[1].Items);
            Assert.Equal(new[] { 2 }, library.Playlists[2].Items);
        }

        [Fact]
        public void AnAlbumPersistentIdThatIsNotEightBytesThrows()
        {
            string path = WriteSample(true);
            byte[] before = File.ReadAllBytes(path);
            List<Track> tracks = NewTracks();
            // Only the second track is bad, so the length check must stop the whole write and not
            // just that track.
            tracks[1].AlbumPersistentid = new byte[7];

            Exception ex = Assert.Throws<Exception>(() => new ParseLibrary(path).WriteData(tracks, iTunesType.Music));

            Assert.Equal("Length of albumpersistentid is not 8!", ex.Message);
            // The file matches its earlier bytes, so nothing reaches disk when the album id length
            // check fails.
            Assert.Equal(before, File.ReadAllBytes(path));
        }
    }
}
