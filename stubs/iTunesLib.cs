// Stand-in for iTunesLib, the COM automation library of iTunes. iTunes is a host program and is not
// rebuilt: this holds only the members src/ calls, plus IITPlaylist.Tracks so that tests can read
// what a job added. It keeps one library for the whole process, as iTunes keeps its library across
// restarts of the automation link. Adding a file that exists makes a file track whose Location is
// its full path and puts it in the library playlist and in the playlist it was added to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace iTunesLib
{
    public enum ITTrackKind
    {
        ITTrackKindUnknown,
        ITTrackKindFile
    }

    public interface IITTrack
    {
        ITTrackKind Kind { get; }
        int PlayedCount { get; set; }
        int Rating { get; set; }
        DateTime PlayedDate { get; set; }
    }

    public interface IITFileOrCDTrack : IITTrack
    {
        string Location { get; }
    }

    public interface IITTrackCollection : IEnumerable
    {
        int Count { get; }
    }

    public interface IITOperationStatus
    {
        bool InProgress { get; }
        IITTrackCollection Tracks { get; }
    }

    public interface IITPlaylist
    {
        string Name { get; }
        int playlistID { get; }
        IITTrackCollection Tracks { get; }
    }

    public interface IITLibraryPlaylist : IITPlaylist
    {
        void AddFile(string filePath);
        IITOperationStatus AddFiles(ref object filePaths);
    }

    public interface IITUserPlaylist : IITPlaylist
    {
        void AddFile(string filePath);
        IITOperationStatus AddFiles(ref object filePaths);
    }

    public interface IITPlaylistCollection : IEnumerable
    {
    }

    public interface IITSource
    {
        IITPlaylistCollection Playlists { get; }
    }

    public class iTunesApp
    {
        private static readonly PlaylistList playlists = new PlaylistList();
        private static readonly StubPlaylist library = new StubPlaylist("Library", playlists, null);

        public IITLibraryPlaylist LibraryPlaylist { get { return library; } }

        public IITSource LibrarySource { get { return playlists; } }

        public IITPlaylist CreatePlaylist(string playlistName)
        {
            return new StubPlaylist(playlistName, playlists, library);
        }

        public void Quit()
        {
        }
    }

    class TrackList : List<IITTrack>, IITTrackCollection, IITOperationStatus
    {
        // AddFiles has added every file before it returns.
        public bool InProgress { get { return false; } }
        public IITTrackCollection Tracks { get { return this; } }
    }

    class PlaylistList : List<IITPlaylist>, IITPlaylistCollection, IITSource
    {
        public IITPlaylistCollection Playlists { get { return this; } }
    }

    class StubTrack : IITFileOrCDTrack
    {
        public StubTrack(string location)
        {
            Location = location;
        }

        public string Location { get; private set; }
        public ITTrackKind Kind { get { return ITTrackKind.ITTrackKindFile; } }
        public int PlayedCount { get; set; }
        public int Rating { get; set; }
        public DateTime PlayedDate { get; set; }
    }

    class StubPlaylist : IITLibraryPlaylist, IITUserPlaylist
    {
        private readonly TrackList tracks = new TrackList();
        private readonly StubPlaylist library;

        // library is null for the library playlist itself.
        public StubPlaylist(string name, PlaylistList playlists, StubPlaylist library)
        {
            Name = name;
            playlistID = playlists.Count + 1;
            this.library = library;
            playlists.Add(this);
        }

        public string Name { get; private set; }
        public int playlistID { get; private set; }
        public IITTrackCollection Tracks { get { return tracks; } }

        public void AddFile(string filePath)
        {
            object filePaths = new[] { filePath };
            AddFiles(ref filePaths);
        }

        public IITOperationStatus AddFiles(ref object filePaths)
        {
            TrackList added = new TrackList();
            StubPlaylist all = library ?? this;
            foreach (string path in ((IEnumerable)filePaths).Cast<string>().Where(File.Exists))
            {
                string location = Path.GetFullPath(path);
                IITTrack track = all.tracks.FirstOrDefault(t => ((StubTrack)t).Location == location);
                if (track == null)
                {
                    track = new StubTrack(location);
                    all.tracks.Add(track);
                }
                if (all != this)
                {
                    tracks.Add(track);
                }
                added.Add(track);
            }
            return added;
        }
    }
}
