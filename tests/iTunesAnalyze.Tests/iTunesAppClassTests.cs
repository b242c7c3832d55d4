/*
 * Drives iTunesAppClass through its jobs: importing files with or without play data, importing
 * playlists, creating playlists, adding paths, and copying files into the music folder. Results
 * are read back through a new iTunesApp. Most test files are small placeholders holding their own
 * name. The copy tests use WAV files that TagLib can tag. Progress and finish events are recorded
 * to check their order, totals and counts. Every job gets its instance from getInstence just
 * before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTunesAnalyze.Entity;
using iTunesAnalyze.LibraryAnalyze;
using iTunesAnalyze.LibraryWriteData;
using iTunesLib;
using Microsoft.Win32;
using Xunit;
using static iTunesAnalyze.Tests.LibraryFileBuilder;

namespace iTunesAnalyze.Tests
{
    /// <summary>
    /// The jobs that drive iTunes, on the iTunesLib stand-in. One class, since iTunesAppClass and the
    /// stand-in's library are static and these tests set the "My Music" folder in the registry.
    /// </summary>
    public class iTunesAppClassTests
    {
        private static string NewFile(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            // The file holds only its own name as ASCII bytes, which is enough to give each test
            // path a distinct, existing file.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(name));
            return path;
        }

        private static IITFileOrCDTrack[] Tracks(IITPlaylist playlist)
        {
            return playlist.Tracks.Cast<IITFileOrCDTrack>().ToArray();
        }

        private static IITPlaylist PlaylistNamed(string name)
        {
            // Single throws if the name is missing or repeated, so tests that create playlists add
            // a folder path or a Guid to the name.
            return new iTunesApp().LibrarySource.Playlists.Cast<IITPlaylist>().Single(p => p.Name == name);
        }

        private static string SetMyMusic()
        {
            string folder = NewFolder();
            // Points the current user's My Music value at a fresh folder and creates its iTunes
            // subfolder, where the library files used by these tests are placed.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders").SetValue("My Music", folder);
            Directory.CreateDirectory(Path.Combine(folder, "iTunes"));
            return folder;
        }

        /// <summary>
        /// A WAV file that TagLib can tag: a RIFF header, a fmt chunk and a short data chunk.
        /// </summary>
        private static string NewWav(string folder, string name, string artist, string album)
        {
            string path = Path.Combine(folder, name);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts every byte after this field: 4 for WAVE, 24 for the fmt
                // chunk, 8 for the data header and 8 data bytes, so 36 + 8 = 44.
                w.Write(36 + 8);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                // The fmt chunk is 16 bytes long and describes format 1 (PCM), one channel and
                // 8000 samples per second.
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                // The byte rate is 8000 samples × 2 bytes = 16000; the block align is 2 and there
                // are 16 bits per sample.
                w.Write(16000);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(8);
                // Eight zero bytes, four 16-bit samples, matching the data length written just
                // before.
                w.Write(new byte[8]);
            }
            // Tags are written only when an artist is given. The untagged file has no artist or
            // album, which is what sends its copy to the Unknown Artist and Unknown Album folders.
            if (artist != null)
            {
                TagLib.File tagged = TagLib.File.Create(path);
                tagged.Tag.Performers = new[] { artist };
                tagged.Tag.Album = album;
                tagged.Save();
            }
            return path;
        }

        [Fact]
        public void ImportsFilesIntoTheLibraryOrIntoANamedPlaylist()
        {
            string folder = NewFolder();
            List<string> files = new List<string> { NewFile(folder, "a.mp3"), NewFile(folder, "b.mp3") };
            iTunesAppClass app = iTunesAppClass.getInstence();
            List<string> reported = new List<string>();
            int finished = 0;
            // Each report is recorded as "path current/total", so both the order and the totals of
            // each call are checked.
            app.ProssgerMessageEvent += (message, total, current) => reported.Add(message + " " + current + "/" + total);
            app.FinshEvent += () => finished++;

            app.ImportFileToLibaray(files, "");
            // An import releases the link; getInstence makes it again.
            iTunesAppClass.getInstence().ImportFileToLibaray(files.Take(1).ToList(), "Imported " + folder);

            // The first call reports 1/2 and 2/2; the second, with a single file, reports 1/1. The
            // finish event fires once per import.
            Assert.Equal(new[] { files[0] + " 1/2", files[1] + " 2/2", files[0] + " 1/1" }, reported);
            Assert.Equal(2, finished);
            // Subset is used because the shared library may already hold tracks from other tests.
            Assert.Subset(new HashSet<string>(Tracks(new iTunesApp().LibraryPlaylist).Select(t => t.Location)), new HashSet<string>(files));
            Assert.Equal(new[] { files[0] }, Tracks(PlaylistNamed("Imported " + folder)).Select(t => t.Location));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ImportsFilesWithOrWithoutTheirRatingAndPlayCount(bool containRatingAndPlayCount)
        {
            string folder = NewFolder();
            DateTime played = new DateTime(2020, 5, 6);
            // The third entry points at a file that does not exist, so it must be left out of the
            // succeeded list.
            List<UnitFileEntity> files = new[] { "a.mp3", "b.mp3" }
                .Select(name => new UnitFileEntity { FileaPth = NewFile(folder, name), PlayedCount = 7, Rating = 60, PlayedDate = played })
                .Concat(new[] { new UnitFileEntity { FileaPth = Path.Combine(folder, "missing.mp3") } }).ToList();
            // successcount starts at 1 and is passed by ref. Two imported files bring it to 3, so
            // the call adds to the value it is given.
            int successcount = 1;
            List<UnitFileEntity> succeeded;

            iTunesAppClass.getInstence().ImportFilesToLibrary(files, containRatingAndPlayCount, ref successcount, out succeeded);

            Assert.Equal(files.Take(2), succeeded);
            Assert.Equal(3, successcount);
            IITTrack track = Tracks(new iTunesApp().LibraryPlaylist).Single(t => t.Location == files[0].FileaPth);
            // Without the flag, the track keeps 0, 0 and a default date instead of 7, 60 and the
            // given date.
            Assert.Equal(containRatingAndPlayCount ? new object[] { 7, 60, played } : new object[] { 0, 0, default(DateTime) },
                new object[] { track.PlayedCount, track.Rating, track.PlayedDate });
        }

        [Fact]
        public void ImportsPlaylistsLeavingOutFilesAlreadyInThePlaylistOfTheLibraryFile()
        {
            string myMusic = SetMyMusic();
            File.WriteAllBytes(Path.Combine(myMusic, "iTunes", "iTunes Library.itl"), Envelope(SampleLibrary()));
            string folder = NewFolder();
            string one = NewFile(folder, "one.mp3"), two = NewFile(folder, "two.mp3");
            // TrackID maps track ids in the library file to copied paths: track 1 becomes one.mp3
            // and track 2 becomes two.mp3.
            List<ImportFileDiscrible> copied = new List<ImportFileDiscrible>
            {
                new ImportFileDiscrible { TrackID = 1, DestFilePath = one },
                new ImportFileDiscrible { TrackID = 2, DestFilePath = two },
            };
            // "Mix" holds track 2 in the library file; the second playlist is new.
            PlaylistDiscrible mix = new PlaylistDiscrible { PlaylistName = "Mix", Items = new List<int> { 1, 2 } };
            PlaylistDiscrible fresh = new PlaylistDiscrible { PlaylistName = "Fresh " + folder, Items = new List<int> { 2 } };
            int playlistcount = 0;
            int finished = 0;
            iTunesAppClass app = iTunesAppClass.getInstence();
            app.FinshEvent += () => finished++;

            Assert.True(app.ImportPlaylistToLibaray(new List<PlaylistDiscrible> { mix, fresh }, copied, ref playlistcount));

            // Because Mix already holds track 2, only track 1, as one.mp3, is added to it. The new
            // playlist gets two.mp3.
            Assert.Equal(new[] { one }, Tracks(PlaylistNamed("Mix")).Select(t => t.Location));
            Assert.Equal(new[] { two }, Tracks(PlaylistNamed(fresh.PlaylistName)).Select(t => t.Location));
            // Both playlists report IsSuccess 1, and the ref count rises by two. The finish event
            // fires once for the whole call, not once per playlist.
            Assert.Equal(new[] { 1, 1 }, new[] { mix.IsSuccess, fresh.IsSuccess });
            Assert.Equal(2, playlistcount);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void CreatesAPlaylistOnlyWhereItIsMissingAndNamed()
        {
            string name = "Created " + Guid.NewGuid();
            string file = NewFile(NewFolder(), "c.mp3");
            iTunesAppClass app = iTunesAppClass.getInstence();
            int playlistcount = 0;

            // The call returns 1 when it creates the playlist. It returns 0 when the name already
            // exists, yet still adds the file, so the playlist ends up with two entries. It
            // returns -1 for "####!####" and for an empty name.
            Assert.Equal(1, app.CreatePlaylistAndAddFiles(name, new List<string> { file }, false, ref playlistcount));
            Assert.Equal(0, app.CreatePlaylistAndAddFiles(name, new List<string> { file }, false, ref playlistcount));
            Assert.Equal(-1, app.CreatePlaylistAndAddFiles("####!####", new List<string> { file }, false, ref playlistcount));
            Assert.Equal(-1, app.CreatePlaylistAndAddFiles("", new List<string> { file }, false, ref playlistcount));

            // Only the call that created the playlist raised the ref count.
            Assert.Equal(1, playlistcount);
            Assert.Equal(new[] { PlaylistNamed(name).playlistID }, app.GetAllPlayList(name));
            Assert.Equal(new[] { file, file }, Tracks(PlaylistNamed(name)).Select(t => t.Location));
        }

        [Fact]
        public void WriteDataAddsPathsThroughTheAutomationInterface()
        {
            string file = NewFile(NewFolder(), "w.mp3");

            // Given plain paths, WriteData adds them through the automation interface, so the file
            // shows up in the live library playlist.
            new ParseLibrary().WriteData(new List<string> { file });

            Assert.Contains(file, Tracks(new iTunesApp().LibraryPlaylist).Select(t => t.Location));
        }

        [Fact]
        public void CopiesFilesIntoArtistAndAlbumFoldersOfTheMusicFolder()
        {
            string myMusic = SetMyMusic();
            string musicFolder = Path.Combine(myMusic, "iTunes", "iTunes Media");
            // A minimal iTunes Music Library.xml whose Music Folder is a file URL, with spaces
            // escaped as %20.
            File.WriteAllText(Path.Combine(myMusic, "iTunes", "iTunes Music Library.xml"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>Music Folder</key>" +
                "<string>file://localhost/" + musicFolder.Replace(" ", "%20") + "/</string></dict></plist>");
            string source = NewFolder();
            // The album "Live/Studio" contains a slash, which must become "_" in the album folder
            // name.
            string[] files = { NewWav(source, "tagged.wav", "Some Artist", "Live/Studio"), NewWav(source, "plain.wav", null, null) };
            List<string> copying = new List<string>();
            iTunesAppClass app = iTunesAppClass.getInstence();
            app.CopyFilePrssagerEvent += (message, total, current) => copying.Add(message + " " + current + "/" + total);

            List<string> copies = app.CopyFileToDest(files);

            Assert.Equal(new[] { files[0] + " 1/2", files[1] + " 2/2" }, copying);
            string[] expected =
            {
                Path.Combine(musicFolder, "Some Artist", "Live_Studio", "tagged.wav"),
                Path.Combine(musicFolder, "Unknown Artist", "Unknown Album", "plain.wav"),
            };
            Assert.Equal(expected, copies.Select(c => c.Replace('\\', '/')));
            // Each copy must match its source byte for byte.
            Assert.Equal(File.ReadAllBytes(files[0]), File.ReadAllBytes(expected[0]));
            Assert.Equal(File.ReadAllBytes(files[1]), File.ReadAllBytes(expected[1]));
        }

        [Fact]
        public void NoFileIsCopiedWithoutTheMusicLibraryXml()
        {
            SetMyMusic();
            string file = NewWav(NewFolder(), "lost.wav", null, null);

            // In a fresh My Music folder with no xml, the music folder resolves to an empty
            // string.
            Assert.Equal("", iTunesAppClass.GetiTunesMusicFolder());
            // Without it, nothing is copied, not even under the working folder.
            Assert.Throws<Exception>(() => iTunesAppClass.getInstence().CopyFileToDest(new[] { file }));
            Assert.False(Directory.Exists("Unknown Artist"));
        }
    }
}
