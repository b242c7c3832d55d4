/*
 * Drives the iTunes application through its COM interface (iTunesLib) as a lazily created
 * singleton whose application, library playlist and playlist collection handles are static and
 * shared. Files are copied into Artist\Album folders under the iTunes music folder, then added to
 * the library or to named playlists, with progress and completion reported through events.
 * Playlist import first parses the on-disk library file so files already in a same-named playlist
 * are not queued again. ImportFileToLibaray, ImportPlaylistToLibaray, ReleaseCom and CloseItunes
 * end by releasing and nulling every handle, so later calls need getInstence or the reconnect
 * inside the import methods first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using iTunesLib;
using System.IO;
using ToolsHelper.SysLog;
using iTunesAnalyze.Entity;
using iTunesAnalyze.Util;
using Microsoft.Win32;
using System.Diagnostics;

namespace iTunesAnalyze.LibraryWriteData
{
    public class iTunesAppClass
    {
        /// <summary>
        /// Shared by every caller. ClearAllMemoryObject releases these and sets them to null, and
        /// InitApp refills them only while itunesapp is null.
        /// </summary>
        private static iTunesAppClass _instence = null;
        private static iTunesApp itunesapp;
        private static IITLibraryPlaylist mainLibrary;
        private static IITPlaylistCollection Playlists;
        private iTunesAppClass()
        {
        }

        /// <summary>
        /// Creates the single instance on the first call but calls InitApp every time, so a call
        /// made after the handles were released reconnects to iTunes.
        /// </summary>
        public static iTunesAppClass getInstence()
        {
            if (_instence == null)
            {
                _instence = new iTunesAppClass();

                InitApp();
                return _instence;
            }
            else
            {
                InitApp();
                return _instence;
            }
        }
        /// <summary>
        /// 拷贝文件到指定目录
        /// </summary>
        public List<String> CopyFileToDest(string[] Files)
        {
            // Copies each file, in input order, to the path built by GetDistFilePath and returns
            // the destination paths. CopyFilePrssagerEvent is raised with a 1-based counter before
            // each copy. Throws when the music folder cannot be resolved, and an existing file at
            // a destination is overwritten.
            int TotalFileCount = 0;
            int CurrCount = 0;

            TotalFileCount = Files.Count();


            string iTunesMusicFolder = iTunesAppClass.GetiTunesMusicFolder();
            if (string.IsNullOrEmpty(iTunesMusicFolder))
            {
                throw new Exception("iTunes Music Folder is not found!");
            }
            string destFiles = "";
            List<string> filesChange = new List<string>();
            foreach (var sourceFilePath in Files)
            {
                #region Get Album And Artist
                destFiles = GetDistFilePath(iTunesMusicFolder, sourceFilePath);
                #endregion
                CurrCount = CurrCount + 1;
                CopyFilePrssagerEvent(sourceFilePath, TotalFileCount, CurrCount);

                File.Copy(sourceFilePath, destFiles, true);
                filesChange.Add(destFiles);

            }


            return filesChange;
        }

        /// <summary>
        /// Reads the first performer and album tags with TagLib, maps them to folder names and
        /// creates the folder if needed. For example, performer "A/B" with no album gives
        /// BaseFolder\A_B\Unknown Album\ plus the file name, since '/' is an invalid file name
        /// character.
        /// </summary>
        private string GetDistFilePath(string BaseFolder, string filepath)
        {
            string resultfilepath = "";
            TagLib.File tagFile = TagLib.File.Create(filepath);
            string artist = ToFolderName(tagFile.Tag.FirstPerformer, "Unknown Artist");
            string album = ToFolderName(tagFile.Tag.Album, "Unknown Album");

            string artistFolder = System.IO.Path.Combine(BaseFolder, artist);

            artistFolder = System.IO.Path.Combine(artistFolder, album);

            if (!System.IO.Directory.Exists(artistFolder))
            {
                System.IO.Directory.CreateDirectory(artistFolder);
            }

            resultfilepath = System.IO.Path.Combine(artistFolder, new FileInfo(filepath).Name);

            return resultfilepath;

        }

        /// <summary>
        /// Returns fallback for null or empty input and replaces every invalid file name character
        /// with '_'. It also falls back when only dots and spaces remain, as with "..." or " . ";
        /// otherwise it returns the replaced name untrimmed.
        /// </summary>
        private static string ToFolderName(string name, string fallback)
        {
            if (string.IsNullOrEmpty(name))
            {
                return fallback;
            }
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            if (name.Trim().Trim('.').Trim().Length == 0)
            {
                return fallback;
            }
            return name;
        }

        /// <summary>
        /// With an empty plname each path is added to the main library; otherwise each goes to the
        /// highest-ID playlist of that name, which is created if absent. ProssgerMessageEvent fires
        /// before each file with a 1-based counter. Afterwards the playlist object and all shared
        /// handles are released and FinshEvent is raised, so the instance must reconnect before
        /// further use.
        /// </summary>
        public void ImportFileToLibaray(List<string> filepath, string plname)
        {
            string fileloaction = "";
            int TotalFileCount = 0;
            int CurrCount = 0;
            TotalFileCount = filepath.Count();

            if (string.IsNullOrEmpty(plname))
            {
                #region Import File Only

                #region Add to Library

                if (filepath != null)
                {
                    foreach (var itme in filepath)
                    {
                        CurrCount = CurrCount + 1;
                        fileloaction = itme;
                        ProssgerMessageEvent(fileloaction, TotalFileCount, CurrCount);
                        mainLibrary.AddFile(fileloaction);
                    }
                }
                UpdatePlaylists();
                #endregion
                #endregion
            }
            else
            {
                #region Add Playlist

                if (filepath != null)
                {
                    IITPlaylist playlist = GetPlayListByName(plname);
                    if (playlist == null)
                    {
                        playlist = CreatePlaylist(plname);
                    }
                    foreach (var itme in filepath)
                    {
                        CurrCount = CurrCount + 1;
                        fileloaction = itme;
                        ProssgerMessageEvent(fileloaction, TotalFileCount, CurrCount);
                        ((IITUserPlaylist)playlist).AddFile(fileloaction);
                    }
                    ClearMemoryObject(playlist);
                }
                UpdatePlaylists();
                #endregion
            }
            ClearAllMemoryObject();
            FinshEvent();
        }

        /// <summary>
        /// Connects only when itunesapp is null: it creates the application object, then takes the
        /// library playlist, then the library source's playlists. A failure at any step releases
        /// and nulls all three handles, so the later steps are skipped and callers may find the
        /// handles null.
        /// </summary>
        private static void InitApp()
        {
            if (itunesapp == null)
            {
                try
                {
                    itunesapp = new iTunesApp();
                }
                catch
                {
                    ClearAllMemoryObject();
                }

                #region
                if (itunesapp != null)
                {
                    try
                    {
                        mainLibrary = itunesapp.LibraryPlaylist;
                    }
                    catch
                    {
                        ClearAllMemoryObject();
                    }
                }
                if (itunesapp != null)
                {
                    try
                    {
                        Playlists = itunesapp.LibrarySource.Playlists;
                    }
                    catch
                    {
                        ClearAllMemoryObject();
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Re-reads the playlist collection so name lookups see playlists created since the last
        /// read. itunesapp must be non-null here.
        /// </summary>
        private void UpdatePlaylists()
        {
            Playlists = itunesapp.LibrarySource.Playlists;
        }

        /// <summary>
        /// Used when a handle exists but no iTunes process is running. It drops the handles, kills
        /// any iTunes process, waits 5 seconds and then reconnects.
        /// </summary>
        private void ReStartCom()
        {
            ReleaseCom();
            UtilTool.KillProc("iTunes");
            System.Threading.Thread.Sleep(5000);
            InitApp();
        }

        /// <summary>
        /// Releases only when connected; the instance itself stays usable through getInstence.
        /// </summary>
        public void ReleaseCom()
        {
            if (itunesapp != null)
            {
                ClearAllMemoryObject();
            }
        }

        /// <summary>
        /// Asks iTunes to quit and then releases the handles. Any exception from either step is
        /// swallowed, and a GC runs regardless.
        /// </summary>
        public void CloseItunes()
        {
            if (itunesapp != null)
            {
                try
                {
                    itunesapp.Quit();
                    ClearAllMemoryObject();
                }
                catch
                { }
            }
            GC.Collect();
        }

        /// <summary>
        /// Message carries the file path; CurrCount is 1-based and reaches TotalCount on the last
        /// file.
        /// </summary>
        public delegate void ProssgerMessageHandler(string Message, int TotalCount, int CurrCount);

        public delegate void CopyFileProssgerHandler(string Message, int TotalCount, int CurrCount);

        public delegate void FinshHandler();

        public event ProssgerMessageHandler ProssgerMessageEvent;

        public event CopyFileProssgerHandler CopyFilePrssagerEvent;

        public event FinshHandler FinshEvent;

        #region Import files To library

        /// <summary>
        /// Ensures a connection: InitApp when unconnected, ReStartCom when the process is gone. All
        /// paths go to iTunes in one AddFiles call, and the method blocks, polling every 100 ms,
        /// until iTunes finishes. Each returned file track whose Location exactly equals an
        /// entity's FileaPth adds that entity to SuccessFileList. With containRatingAndPlayCount,
        /// its play count, rating and played date are also written to the track. successcount is
        /// increased, not reset, so it can total across calls; an empty list does nothing.
        /// </summary>
        public void ImportFilesToLibrary(List<UnitFileEntity> files, bool containRatingAndPlayCount, ref int successcount, out List<UnitFileEntity> SuccessFileList)
        {

            SuccessFileList = new List<UnitFileEntity>();
            if (files.Count > 0)
            {

                if (itunesapp == null)
                {
                    InitApp();
                }
                else
                {
                    if (!UtilTool.ProcExsit("iTunes"))
                    {
                        ReStartCom();
                    }
                }
                string[] filesPath = files.Select(f => f.FileaPth).ToArray();


                
                IITOperationStatus opStatus;
                // AddFiles takes a ref object, so the path array is passed boxed as an object.
                object filesObject = filesPath;
                opStatus = mainLibrary.AddFiles(ref filesObject);
                while (opStatus != null && opStatus.InProgress)
                {
                    System.Threading.Thread.Sleep(100);
                }
                
                
                UpdatePlaylists();
                if (opStatus != null)
                {
                    IITTrackCollection trackCollect = opStatus.Tracks;
                    IITFileOrCDTrack file;
                    UnitFileEntity UnitFileEntityValue = null;

                    #region
                    if (containRatingAndPlayCount)
                    {
                        if (trackCollect != null && trackCollect.Count > 0)
                        {
                            foreach (IITTrack track in trackCollect)
                            {
                                // Reset for each track so a track with no matching entity does not
                                // receive the previous match's values.
                                UnitFileEntityValue = null;

                                if (track.Kind == ITTrackKind.ITTrackKindFile)
                                {
                                    file = (IITFileOrCDTrack)track;
                                    if (file.Location != null)
                                    {
                                        // string.Equals is an exact, case-sensitive match, so a
                                        // Location that differs only in case or separators is not
                                        // counted. When paths are duplicated, the first entity
                                        // wins.
                                        var matchedFiles = files.Where(f => f.FileaPth.Equals(file.Location));
                                        if (matchedFiles != null && matchedFiles.ToList().Count > 0)
                                        {
                                            UnitFileEntityValue = matchedFiles.First();
                                            SuccessFileList.Add(UnitFileEntityValue);

                                        }
                                    }
                                }

                                if (UnitFileEntityValue != null)
                                {
                                    track.PlayedCount = UnitFileEntityValue.PlayedCount;
                                    track.Rating = UnitFileEntityValue.Rating;
                                    track.PlayedDate = UnitFileEntityValue.PlayedDate;
                                }
                            }


                        }
                    }
                    else
                    {
                        if (trackCollect != null && trackCollect.Count > 0)
                        {
                            foreach (IITTrack track in trackCollect)
                            {

                                if (track.Kind == ITTrackKind.ITTrackKindFile)
                                {
                                    file = (IITFileOrCDTrack)track;
                                    if (file.Location != null)
                                    {
                                        var matchedFiles = files.Where(f => f.FileaPth.Equals(file.Location));
                                        if (matchedFiles != null && matchedFiles.ToList().Count > 0)
                                        {
                                            UnitFileEntityValue = matchedFiles.First();
                                            SuccessFileList.Add(UnitFileEntityValue);

                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion

                    successcount = successcount + SuccessFileList.Count;
                   
                }


            }
        }
        #endregion

        #region Playlist
        /// <summary>
        /// For each playlist descriptor, picks the CopyFileList entries whose TrackID is in its
        /// Items. If the parsed library already has a playlist of that name with Distinguishedkind
        /// 0, only entries whose TrackID is not in that playlist's Items are queued; otherwise all
        /// are queued. The result of CreatePlaylistAndAddFiles is stored in IsSuccess. At the end
        /// the handles are released, FinshEvent is raised and true is returned, even for null
        /// arguments or an unreadable library.
        /// </summary>
        public bool ImportPlaylistToLibaray(System.Collections.IList ExportPlaylist, List<ImportFileDiscrible> CopyFileList, ref int playlistcount)
        {
            if (ExportPlaylist != null && CopyFileList != null)
            {

                #region 初始化iTunes
                if (itunesapp == null)
                {
                    InitApp();
                }
                else
                {
                    if (!UtilTool.ProcExsit("iTunes"))
                    {
                        ReStartCom();
                    }
                }

                #endregion
                LibraryAnalyze.Library library = LoadiTunesLib();
                Playlist itensPlaylist = null;
                var ImportFileDiscribleList = new List<ImportFileDiscrible>();
                var toimport_paths = new List<String>();
                if (library != null)
                {
                    // This local list shadows the static Playlists field inside this block;
                    // UpdatePlaylists still refreshes the static one.
                    List<Playlist> Playlists = library.Playlists;
                    var tracks = library.Tracks;
                    bool exsitfile = false;
                    foreach (PlaylistDiscrible pd in ExportPlaylist)
                    {
                        if (ImportFileDiscribleList != null && ImportFileDiscribleList.Count() > 0)
                        {
                            ImportFileDiscribleList.Clear();
                        }

                        // Cleared for each playlist because the no-match branch below does not
                        // reassign it. With nothing queued, CreatePlaylistAndAddFiles still runs
                        // and can create an empty playlist.
                        if (toimport_paths != null && toimport_paths.Count() > 0)
                        {
                            toimport_paths.Clear();
                        }
                        //遍历本地进行添加
                        ImportFileDiscribleList = CopyFileList.Where(fi => pd.Items.Contains(fi.TrackID)).ToList();
                        if (ImportFileDiscribleList != null && ImportFileDiscribleList.Count() > 0)
                        {

                            // Only the first same-named match is used for the comparison.
                            var plfind = Playlists.Where(p => p.Name == pd.PlaylistName && p.Distinguishedkind == 0).ToList();


                            if (plfind.Count() > 0)//local have this playlist
                            {

                                #region Init file which need add to playlist
                                itensPlaylist = plfind.First();
                                LogMessager.WriteDebug(string.Format("{0} is exsit in iTunes", itensPlaylist.Name));
                                foreach (var ifd in ImportFileDiscribleList)
                                {
                                    exsitfile = itensPlaylist.Items.Where(p => p == ifd.TrackID).Count() > 0;
                                    if (!exsitfile)
                                    {
                                        toimport_paths.Add(ifd.DestFilePath);
                                    }
                                }
                                #endregion
                            }
                            else//local isn't exsit
                            {
                                toimport_paths = ImportFileDiscribleList.Select(fi => fi.DestFilePath).ToList();
                            }
                            LogMessager.WriteDebug(string.Format("Add Playlist file; playlist name is {0},search file count is {1}", pd.PlaylistName, toimport_paths.Count));
                        }
                        else
                        {
                            LogMessager.WriteDebug(string.Format("{0} isn't contain files", pd.PlaylistName));
                        }

                        pd.IsSuccess = CreatePlaylistAndAddFiles(pd.PlaylistName, toimport_paths, pd.IsSystemPlaylist, ref playlistcount);

                        UpdatePlaylists();
                    }
                }


            }

            ClearAllMemoryObject();
            if (FinshEvent != null)
            {
                FinshEvent();
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Returns -1 for an empty name, for the literal "####!####" or for a failed creation. It
        /// returns 1 after creating the playlist and 0 when CheckPlaylist finds it existing, in
        /// which case the highest-ID playlist of that name is used. playlistcount grows only when
        /// creation returns an object. Files are added in one AddFiles call, and the playlist COM
        /// object is released at the end. For example, with IsDefaultPlaylist true and exactly one
        /// playlist named X, CheckPlaylist returns false, so a second X is created.
        /// </summary>
        public int CreatePlaylistAndAddFiles(string plname, List<string> files, bool IsDefaultPlaylist, ref int playlistcount)
        {
            int result = -1;
            if (!String.IsNullOrEmpty(plname) && !plname.Equals("####!####"))
            {
                IITPlaylist pre = null;

                if (!CheckPlaylist(plname, IsDefaultPlaylist))
                {

                    try
                    {
                        pre = CreatePlaylist(plname);
                        if (pre != null)
                        {
                            playlistcount = playlistcount + 1;
                        }
                        result = 1;
                    }
                    catch (Exception e)
                    {
                        result = -1;
                        LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message));
                    }

                }
                else
                {
                    pre = GetPlayListByName(plname);
                    result = 0;

                }
                if (pre != null)
                {
                    #region Add Files To Playlist
                    if (files != null && files.Count() > 0)
                    {
                        LogMessager.WriteDebug(string.Format("Playlist {0} add files, files count is {1}", pre.Name, files.Count));
                        object o = files.ToArray();
                        ((IITUserPlaylist)pre).AddFiles(ref o);
                    }
                    #endregion
                }
                else
                {
                    LogMessager.WriteDebug(string.Format("Playlist {0} not found", plname));
                }

                ClearMemoryObject(pre);

            }

            return result;
        }

        private IITPlaylist CreatePlaylist(string plname)
        {
            return itunesapp.CreatePlaylist(plname);
        }
        /// <summary>
        /// 建立播放列表之前的检查
        /// 避免建立重复的播放列表,如果已存在,
        /// 则不进行建立
        /// </summary>
        /// <param name="pn">播放列表名</param>
        private bool CheckPlaylist(string pn, bool IsDefaultPlaylist)
        {
            // Counts same-named playlists in the shared collection. With IsDefaultPlaylist at
            // least two must exist for true, otherwise at least one. For example, a single match
            // gives false when the flag is true and true when it is false.
            List<int> playlistall = GetAllPlayList(pn);

            if (playlistall == null)
                return false;
            if (IsDefaultPlaylist)
            {
                if (playlistall.Count() > 1)
                {
                    return true;
                }
                else
                    return false;
            }
            if (playlistall.Count() > 0)
            {
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// 获得播放列表 如果有多个则返回id最大的一个。
        /// </summary>
        /// <param name="plname">播放列表名</param>
        /// <returns>IITPlaylist</returns>
        private IITPlaylist GetPlayListByName(string plname)
        {
            // Depends on the shared Playlists collection being current, so call UpdatePlaylists
            // after creating a playlist.
            List<int> playlistall = GetAllPlayList(plname);
            if (playlistall.Count == 0)
            {
                return null;
            }
            int Maxplaylistid = playlistall.Max();
            foreach (IITPlaylist pl in Playlists)
            {
                if (pl.playlistID == Maxplaylistid)
                {
                    return pl;
                }
            }
            return null;

        }

        /// <summary>
        /// 获得播放列表
        /// </summary>
        /// <param name="pn">播放列表名</param>
        /// <returns>List 对应的所有播放列表的playlistid，如果未找到则返回空列表</returns>
        public List<int> GetAllPlayList(string pn)
        {
            // Compares names exactly (case-sensitive) against the static Playlists collection,
            // which InitApp or UpdatePlaylists must have set.
            List<int> playlist = new List<int>();

            foreach (IITPlaylist pl in Playlists)
            {
                if (pl.Name == pn)
                {
                    playlist.Add(pl.playlistID);
                }
            }
            return playlist;

        }

        /// <summary>
        /// Builds the library file path from UtilTool.ReadiTunesMuiscFolder plus iTunes\iTunes
        /// Library.itl. If the file is missing, getInstence is called (connecting to iTunes) and
        /// the file is checked up to 10 times with 2-second sleeps, about 20 seconds at most.
        /// Returns null if it still does not exist, and otherwise the result of ParseLibrary.
        /// </summary>
        private static LibraryAnalyze.Library LoadiTunesLib()
        {
            LibraryAnalyze.Library result = null;
            int tryReadNum = 0;
            string iTunesLibPath = UtilTool.ReadiTunesMuiscFolder();
            iTunesLibPath = iTunesLibPath + "\\iTunes\\iTunes Library.itl";
            if (!File.Exists(iTunesLibPath))
            {
                #region Wait Create
                _instence = iTunesAppClass.getInstence();
                while (true)
                {
                    if (tryReadNum < 10)
                    {
                        tryReadNum++;
                        if (File.Exists(iTunesLibPath))
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(2000);
                    }
                    else
                    {
                        break;
                    }
                }
                #endregion
            }

            if (!File.Exists(iTunesLibPath))
            {
                return null;
            }

            FileInfo libraryFile = new FileInfo(iTunesLibPath);

            LibraryAnalyze.ParseLibrary parseLibrary = new LibraryAnalyze.ParseLibrary();
            result = parseLibrary.parse(libraryFile);
            return result;
        }

        public static string GetiTunesMusicFolder()
        {
            string result = "";
            RegistryKey CurrReg;
            string iTunesXmlFile = "";
            CurrReg = OpenRegistryPath(Registry.CurrentUser, @"\software\microsoft\windows\currentversion\explorer\shell folders");
            string personalpath = CurrReg.GetValue("My Music").ToString();
            CurrReg.Close();
            if (!Directory.Exists(personalpath)) return "";
            iTunesXmlFile = Path.Combine(personalpath, "iTunes\\iTunes Music Library.xml");


            if (File.Exists(iTunesXmlFile))
            {
                Dictionary<string, object> resultDic = PListReadWrite.readPlist(iTunesXmlFile);
                result = resultDic["Music Folder"].ToString().Replace("%20", " ").Remove(0, "file://localhost/".Length).Replace("/", "\\");
            }
            else
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Opens a registry path one segment at a time, dropping the leading character and adding a
        /// trailing backslash. For example, \a\b becomes a\b\ and opens a, then b. Intermediate
        /// keys are closed but the passed root is not, and the caller must close the returned key.
        /// </summary>
        private static RegistryKey OpenRegistryPath(RegistryKey root, string s)
        {
            RegistryKey start = root;
            s = s.Remove(0, 1) + "\\";
            while (s.IndexOf("\\") != -1)
            {
                RegistryKey parent = root;
                root = root.OpenSubKey(s.Substring(0, s.IndexOf("\\")));
                if (parent != start)
                    parent.Close();
                s = s.Remove(0, s.IndexOf("\\") + 1);
            }
            return root;
        }

        /// <summary>
        /// Runs a collection and waits for finalizers, then fully releases the playlists, library
        /// and application objects in that order. It nulls them so that InitApp reconnects.
        /// FinalReleaseComObject leaves every other reference to the same wrapper unusable.
        /// </summary>
        private static void ClearAllMemoryObject()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Playlists != null && Marshal.IsComObject(Playlists))
                Marshal.FinalReleaseComObject(Playlists);
            if (mainLibrary != null && Marshal.IsComObject(mainLibrary))
                Marshal.FinalReleaseComObject(mainLibrary);
            if (itunesapp != null && Marshal.IsComObject(itunesapp))
                Marshal.FinalReleaseComObject(itunesapp);
            Playlists = null;
            mainLibrary = null;
            itunesapp = null;
        }

        /// <summary>
        /// Performs the same full release for a single object; the caller must not use obj
        /// afterwards.
        /// </summary>
        private static void ClearMemoryObject(object obj)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (obj != null && Marshal.IsComObject(obj))
                Marshal.FinalReleaseComObject(obj);
        }
    }
}
