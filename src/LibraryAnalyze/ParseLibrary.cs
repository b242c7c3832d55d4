/*
 * Reads an iTunes library database into playlists, tracks, podcasts and artwork, and writes new
 * tracks back into the same file. parse takes the decoded body from Hdfm.read and hands it to
 * drain, which walks the tagged records in order. hpim, htim and haim records create the current
 * playlist, track or podcast, and the hohm string records after them fill that current object, so
 * record order drives the result. Each record's offset, tag, length and key go into diagnostics,
 * which WriteData uses to splice new htim and hptm records into the body before saving the file
 * and clearing lib.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ToolsHelper.SysLog;
using iTunesAnalyze.Entity;
using iTunesAnalyze.Diagnostics;
using iTunesLib;

namespace iTunesAnalyze.LibraryAnalyze
{
    /// <summary>
    /// Keeps all parse state in instance fields: drain's record handlers talk to each other only
    /// through the current-object fields and the result lists below.
    /// </summary>
    public class ParseLibrary
    {
        /// <summary>
        /// Playlist made by the most recent hpim record; hptm items and hohm types 100 to 103
        /// attach to it.
        /// </summary>
        private Playlist currentPlaylist;

        /// <summary>
        /// Track made by the most recent htim record, or the Podcast made by the most recent haim
        /// record; hohm string records set its fields, and types 305, 400 and 300 cast it to
        /// Podcast.
        /// </summary>
        private Track currentTrack;
        
        /// <summary>
        /// Artwork made by the most recent haim record; hohm types 300, 301 and 306 set its fields.
        /// </summary>
        private Artwork currentArtwork;

        /// <summary>
        /// Result of the last parse. WriteData slices its hdr.fileData and sets it back to null
        /// after writing, which forces a reparse on the next call.
        /// </summary>
        private Library lib;
        /// <summary>
        /// Static, so it holds the trailing string from the most recent parse by any instance.
        /// </summary>
        private static String path = "";
        /// <summary>
        /// Eight-byte comparison value for readPersistentId; an id equal to it is read as null.
        /// </summary>
        private static byte[] BLANK_ID = new byte[8];

       
        /// <summary>
        /// Result lists, replaced at the start of each parse and passed to the Library constructor;
        /// WriteData uses tracks for the highest id and the track count.
        /// </summary>
        private List<Playlist> playlists = new List<Playlist>();
        private List<Podcast> podcasts = new List<Podcast>();
        private List<Track> tracks = new List<Track>();
        private List<Artwork> resourcesWithArtwork = new List<Artwork>();
        /// <summary>
        /// One entry per record read by drain, holding its origin in fileData, tag, length and key.
        /// WriteData uses these origins as byte offsets into lib.hdr.fileData, so they hold only
        /// for the data this instance parsed last. Each parse starts these lists anew.
        /// </summary>
        private List<InputRange> diagnostics = new List<InputRange>();
        /// <summary>
        /// File this instance reads and rewrites; set by the path constructor and by
        /// parse(FileInfo).
        /// </summary>
        private FileInfo file;

        /// <summary>
        /// create a ParseLibrary entity,if you call  method  parse(),it will be return a Library object.
        /// </summary>
        public ParseLibrary()
        {
        }                                                                                                       

        /// <summary>
        /// create a entity which has a property is library of itunes
        /// </summary>
        /// <param name="libpath">iTunes Library's path</param>
        public ParseLibrary(string libpath)
        {
            // A missing file is logged and raised as a plain Exception. An existing one is parsed
            // at once, so lib, the lists and diagnostics are filled before the constructor
            // returns.
            if (!File.Exists(libpath))
            {
                LogMessager.WriteInfo(string.Format("{0} file is not exist!", libpath));
                throw new Exception(string.Format("{0} file is not exist!", libpath));
            }
            else
            {
                LogMessager.WriteInfo(string.Format("{0} file is exist!", libpath));
                file = new FileInfo(libpath);
                this.lib = this.parse(this.file);
            }
        } 

        /// <summary>
        /// Hands each path to the iTunes application through its COM LibraryPlaylist.AddFile; this
        /// instance's parsed data and lib are not touched.
        /// </summary>
        public void WriteData(List<String> pathlst)
        {
            iTunesApp app = new iTunesLib.iTunesApp();
            IITLibraryPlaylist wplaylist = app.LibraryPlaylist;
            foreach (String path in pathlst)
            {
                wplaylist.AddFile(path);
            }
        }

        /// <summary>
        /// Appends tls as new htim records after the track list header and adds an hptm item for
        /// each to three playlists: the hpim keyed "0", the one keyed 204 and the one keyed by itt.
        /// The result is written to a copy under TEMP, which then overwrites the original. The
        /// Trackid of every track in tls is overwritten. The next call parses the written file again.
        /// </summary>
        internal void WriteData(List<Track> tls, iTunesType itt)
        {
            // Stays null when the file no longer exists, in which case the method writes nothing
            // and returns without error.
            FileStream writeFileStream = null;

            // lib is null after the parameterless constructor or after a previous write; reparsing
            // refreshes diagnostics so their offsets match lib.hdr.fileData.
            if (lib == null)
            {
                if (this.file != null)
                {
                    lib = this.parse(this.file);
                }
                else
                {
                    throw new Exception("Was not written to the object file information!");
                }
            }

            string extPath = this.file.FullName;

            string pathTemp = "";

            // The new bytes go first to a same-named file in the TEMP directory; any copy left
            // there is deleted so Create starts from an empty file.
            if (this.file.Exists)
            {
                pathTemp = System.Environment.GetEnvironmentVariable("TEMP") +
                           "\\" + this.file.Name;

                FileInfo tempFile = new FileInfo(pathTemp);

                if (tempFile.Exists)
                {
                    tempFile.Delete();
                }

                writeFileStream = tempFile.Create();
            }

            if (writeFileStream != null)
            {
                using BinaryWriter bw = new BinaryWriter(writeFileStream);

                // Copy of the parsed body, used only as a source to cut into consecutive slices by
                // offset.
                MemoryStream writeMemoryStream = new MemoryStream();

                writeMemoryStream.Write(lib.hdr.fileData, 0, lib.hdr.fileData.Length);

                // Offsets into fileData: the first htlm record, and for each target playlist (key
                // "0", 204 and itt) its hpim record and the next hpim after it. A zero means that
                // playlist was not found.
                long firstPreHptimPos = 0;

                long totalNextHpimPos = 0;

                long categoryNextHpimPos = 0;

                long recentlyNextHpimPos = 0;

                long totalPreHpimPos = 0;

                long categoryPreHpimPos = 0;

                long recentlyPreHpimPos = 0;

                if (this.diagnostics != null)
                {
                    // First throws if no htlm record was parsed; this lookup has no catch.
                    firstPreHptimPos = (from ir in this.diagnostics
                                                  where ir.Type == "htlm"
                                                  select ir).First().Origin;


                    // A missing "0" playlist, or one with no later hpim, makes First throw; the
                    // catch zeroes both offsets so its slice is empty.
                    try
                    {
                        totalPreHpimPos = (from ir in diagnostics
                                             where ir.Type == "hpim" && ir.Key == "0"
                                             select ir).First().Origin;

                        // The next hpim by offset ends this playlist's slice, so the new hptm
                        // items appended to the slice land just before that record.
                        totalNextHpimPos = (from ir in diagnostics
                                             where ir.Type == "hpim" && ir.Origin > totalPreHpimPos
                                             select ir).First().Origin;
                    }
                    catch
                    {
                        totalPreHpimPos = 0;
                        totalNextHpimPos = 0;
                    }
                    try
                    {
                        // Keyed by the numeric value of itt, matching the Distinguishedkind text
                        // that drain stores as each hpim entry's key.
                        categoryPreHpimPos = (from ir in diagnostics
                                              where ir.Type == "hpim" && ir.Key == ((int)itt).ToString()
                                              select ir).First().Origin;

                        categoryNextHpimPos = (from ir in diagnostics
                                              where ir.Type == "hpim" && ir.Origin > categoryPreHpimPos
                                              select ir).First().Origin;
                    }
                    catch
                    {
                        categoryPreHpimPos = 0;
                        categoryNextHpimPos = 0;
                    }
                    try
                    {
                        recentlyPreHpimPos = (from ir in diagnostics
                                              where ir.Type == "hpim" && ir.Key == "204"
                                              select ir).First().Origin;

                        recentlyNextHpimPos = (from ir in diagnostics
                                              where ir.Type == "hpim" && ir.Origin > recentlyPreHpimPos
                                              select ir).First().Origin;
                    }
                    catch
                    {
                        recentlyPreHpimPos = 0;
                        recentlyNextHpimPos = 0;
                    }


                }

                // Below, the body is cut into five consecutive slices: prefix, total, recently,
                // category and other, each new block going at the end of one slice.
                if (firstPreHptimPos != 0)
                {
                    // The prefix runs to 92 bytes past the htlm origin, and the new htim records
                    // are inserted right after it. Example: htlm at offset 1000 gives a 1092-byte
                    // prefix.
                    byte[] preFileDataBytes = new byte[firstPreHptimPos + 92];

                    byte[] categoryBytes;

                    byte[] recentlyBytes;

                    byte[] totalBytes;

                    if(totalPreHpimPos == 0)
                    {
                        totalBytes = new byte[0];
                    }else{
                        // Each slice starts where the previous one ended and stops at its
                        // playlist's next hpim, so the "0", 204 and itt playlists must lie in that
                        // order after the prefix; otherwise a size comes out negative and the
                        // allocation throws.
                        totalBytes = new byte[totalNextHpimPos - preFileDataBytes.Length];
                    }

                    if(recentlyPreHpimPos == 0)
                    {
                        recentlyBytes = new byte[0];
                    }else
                    {
                        recentlyBytes = new byte[recentlyNextHpimPos - preFileDataBytes.Length - totalBytes.Length];
                    }

                    if(categoryPreHpimPos == 0)
                    {
                        categoryBytes = new byte[0];
                    }else
                    {
                        categoryBytes = new byte[categoryNextHpimPos - preFileDataBytes.Length - totalBytes.Length - recentlyBytes.Length];
                    }

                    // The tail takes whatever is left, so the five slice lengths always add up to
                    // fileData.Length.
                    byte[] otherBytes = new byte[lib.hdr.fileData.Length - preFileDataBytes.Length - totalBytes.Length - recentlyBytes.Length - categoryBytes.Length];

                    writeMemoryStream.Seek(0, SeekOrigin.Begin);

                    writeMemoryStream.Read(preFileDataBytes, 0, preFileDataBytes.Length);

                    // New track total: parsed tracks plus the ones being added, e.g. 500 + 3 =
                    // 503.
                    int trackIdCounts = tracks.Count() + tls.Count();

                    byte[] trackIdCountsBtyes = Util.GetBytes(trackIdCounts, 4);

                    // pre.Length - 84 is the htlm origin + 8, the four bytes right after the htlm
                    // tag and length. With htlm at 1000 that is bytes 1008 to 1011, overwritten
                    // with the new total.
                    int trackIdCountsStartPos = preFileDataBytes.Length - 12 - 16 - 56;

                    for (int i = 0; i < 4; ++i)
                    {
                        preFileDataBytes[trackIdCountsStartPos + i] = trackIdCountsBtyes[i];
                    }

                    // Each Seek/Read pair copies the next slice; every seek target is the sum of
                    // the slice lengths before it.
                    writeMemoryStream.Seek(preFileDataBytes.Length, SeekOrigin.Begin);

                    writeMemoryStream.Read(totalBytes, 0, totalBytes.Length);

                    writeMemoryStream.Seek(preFileDataBytes.Length + totalBytes.Length,SeekOrigin.Begin);

                    writeMemoryStream.Read(recentlyBytes, 0, recentlyBytes.Length);

                    writeMemoryStream.Seek(preFileDataBytes.Length + totalBytes.Length + recentlyBytes.Length, SeekOrigin.Begin);

                    writeMemoryStream.Read(categoryBytes, 0, categoryBytes.Length);

                    writeMemoryStream.Seek(preFileDataBytes.Length + totalBytes.Length + recentlyBytes.Length + categoryBytes.Length, SeekOrigin.Begin);

                    writeMemoryStream.Read(otherBytes, 0, otherBytes.Length);

                    MemoryStream trackBytesAll = new MemoryStream();

                    // New ids continue after the highest parsed id: with maxId 500 and two new
                    // tracks they become 501 and 502. With no parsed tracks numbering starts at 1.
                    int maxId = 0;

                    if (tracks != null && tracks.Count > 0)
                    {
                        maxId = tracks.Select<Track, int>(track => { return track.Trackid; }).Max();
                    }

                    List<MemoryStream> trackBytes = new List<MemoryStream>();

                    for (int i = 0; i < tls.Count(); ++i)
                    {
                        Track track  = tls[i];

                        track.Trackid = maxId  + i + 1;

                        // All htim records go into one shared stream; each hptm item gets its own
                        // stream, concatenated below.
                        WriteHtim(ref trackBytesAll, track);

                        MemoryStream pidMs = new MemoryStream();

                        WriteHptm(ref pidMs, track.Trackid);

                        trackBytes.Add(pidMs);
                    }

                    MemoryStream playlistTrackBytesAll = new MemoryStream();

                    foreach (MemoryStream playlist in trackBytes)
                    {
                        playlistTrackBytesAll.Write(playlist.ToArray(), 0, (int)playlist.Length);
                    }

                    // Each target playlist gains the same bytes and the same item count. Three new
                    // tracks add 3 × 76 = 228 bytes and 3 items.
                    int playlistTrackBytesAllLengt = (int) playlistTrackBytesAll.Length;

                    int trackBytesCounts = trackBytes.Count;

                    // Running totals per playlist: curt and curs for the "0" playlist, curts and
                    // curss for 204, cult and culs for itt. Each starts at the added bytes or
                    // items and then gets the stored value added.
                    int curt = playlistTrackBytesAllLengt, curs = trackBytesCounts,
                        curts = playlistTrackBytesAllLengt,
                        curss = trackBytesCounts,
                        cult = playlistTrackBytesAllLengt,
                        culs = trackBytesCounts;

                    // Reads the 4-byte fields at offsets 8 and 16 of the "0" hpim record, found
                    // inside totalBytes by subtracting the prefix length from its file offset.
                    // readHpim reads these two ints without keeping them. There is no catch, so an
                    // empty total slice makes this index throw.
                    byte[] storedLengthBytes = new byte[4];

                    for (int j = 0; j < 4; j++)
                    {
                        storedLengthBytes[j] = totalBytes[totalPreHpimPos - preFileDataBytes.Length + 8 + j];
                    }

                    byte[] storedCountBytes = new byte[4];

                    for (int j = 0; j < 4; ++j)
                    {
                        storedCountBytes[j] = totalBytes[totalPreHpimPos - preFileDataBytes.Length + 16 + j];
                    }

                    // Example: stored values of 1000 bytes and 40 items, with three new tracks,
                    // become 1228 and 43.
                    curt += Util.GetInt32(storedLengthBytes);

                    curs += Util.GetInt32(storedCountBytes);

                    // Empty catch: with no 204 playlist recentlyBytes is empty, the index throws,
                    // and curts and curss keep only the added amounts.
                    try
                    {
                        storedLengthBytes = new byte[4];

                        for (int j = 0; j < 4; j++)
                        {
                            storedLengthBytes[j] =
                                recentlyBytes[
                                    recentlyPreHpimPos - preFileDataBytes.Length - totalBytes.Length + 8 + j];
                        }

                        storedCountBytes = new byte[4];

                        for (int j = 0; j < 4; ++j)
                        {
                            storedCountBytes[j] =
                                recentlyBytes[
                                    recentlyPreHpimPos - preFileDataBytes.Length - totalBytes.Length + 16 + j];
                        }

                        curts += Util.GetInt32(storedLengthBytes);

                        curss += Util.GetInt32(storedCountBytes);
                    }
                    catch
                    {
                    }

                    // No catch here: when the itt playlist was not found, categoryBytes is empty
                    // and this index throws out of the method.
                    storedLengthBytes = new byte[4];

                    for (int j = 0; j < 4; j++)
                    {
                        storedLengthBytes[j] =
                            categoryBytes[
                                categoryPreHpimPos - preFileDataBytes.Length - totalBytes.Length -
                                recentlyBytes.Length + 8 + j];
                    }

                    storedCountBytes = new byte[4];

                    for (int j = 0; j < 4; ++j)
                    {
                        storedCountBytes[j] =
                            categoryBytes[
                                categoryPreHpimPos - preFileDataBytes.Length - totalBytes.Length -
                                recentlyBytes.Length + 16 + j];
                    }

                    cult += Util.GetInt32(storedLengthBytes);

                    culs += Util.GetInt32(storedCountBytes);

                    // The updated totals are written back over the same offsets in each slice; the
                    // recently block again passes over a missing playlist.
                    byte[] newLengthBytes = Util.GetBytes(curt, 4);

                    byte[] newCountBytes = Util.GetBytes(curs, 4);

                    for (int j = 0; j < newLengthBytes.Length; j++)
                    {
                        totalBytes[totalPreHpimPos - preFileDataBytes.Length + 8 + j] = newLengthBytes[j];
                    }

                    for (int j = 0; j < newCountBytes.Length; j++)
                    {
                        totalBytes[totalPreHpimPos - preFileDataBytes.Length + 16 + j] = newCountBytes[j];
                    }

                    try
                    {
                        newLengthBytes = Util.GetBytes(curts, 4);

                        newCountBytes = Util.GetBytes(curss, 4);

                        for (int j = 0; j < newLengthBytes.Length; j++)
                        {
                            recentlyBytes[
                                recentlyPreHpimPos - preFileDataBytes.Length - totalBytes.Length + 8 + j] =
                                newLengthBytes[j];
                        }

                        for (int j = 0; j < newCountBytes.Length; j++)
                        {
                            recentlyBytes[
                                recentlyPreHpimPos - preFileDataBytes.Length - totalBytes.Length + 16 + j] =
                                newCountBytes[j];
                        }
                    }
                    catch
                    {
                    }

                    newLengthBytes = Util.GetBytes(cult, 4);

                    newCountBytes = Util.GetBytes(culs, 4);

                    for (int j = 0; j < newLengthBytes.Length; j++)
                    {
                        categoryBytes[
                            categoryPreHpimPos - preFileDataBytes.Length - totalBytes.Length -
                            recentlyBytes.Length + 8 + j] = newLengthBytes[j];
                    }

                    for (int j = 0; j < newCountBytes.Length; j++)
                    {
                        categoryBytes[
                            categoryPreHpimPos - preFileDataBytes.Length - totalBytes.Length -
                            recentlyBytes.Length + 16 + j] = newCountBytes[j];
                    }

                    // Reassembles the body: prefix then the new htims, then each playlist slice
                    // followed by the same new hptm items, then the tail.
                    MemoryStream all = new MemoryStream();

                    if (preFileDataBytes.Length != 0)
                    {
                        all.Write(preFileDataBytes, 0, preFileDataBytes.Length);

                        all.Write(trackBytesAll.ToArray(), 0, (int) trackBytesAll.Length);
                    }

                    if (totalBytes.Length != 0)
                    {
                        all.Write(totalBytes, 0, totalBytes.Length);

                        all.Write(playlistTrackBytesAll.ToArray(), 0, (int) playlistTrackBytesAll.Length);
                    }

                    if (recentlyBytes.Length != 0)
                    {
                        all.Write(recentlyBytes, 0, recentlyBytes.Length);

                        all.Write(playlistTrackBytesAll.ToArray(), 0, (int) playlistTrackBytesAll.Length);
                    }

                    if (categoryBytes.Length != 0)
                    {
                        all.Write(categoryBytes, 0, categoryBytes.Length);

                        all.Write(playlistTrackBytesAll.ToArray(), 0, (int) playlistTrackBytesAll.Length);
                    }

                    // Only with a non-empty tail is the rebuilt body passed to lib.hdr.write,
                    // which writes through bw into the temp file.
                    if (otherBytes.Length != 0)
                    {
                        all.Write(otherBytes, 0, otherBytes.Length);

                        lib.hdr.write(bw, all.ToArray());
                    }

                    // Overwrites the original library with the temp copy; the next call parses it
                    // again.
                    bw.Close();
                    File.Copy(pathTemp,extPath,true);
                    this.file.Refresh();
                    lib = null;
                }
                else
                {
                    throw new Exception("File has been damaged!");
                }

                GC.Collect();
            }
        }

        /// <summary>
        /// Builds one htim record: a fixed-layout header of len bytes followed by its hohm string
        /// records. len comes from the first diagnostics entry typed "htim", otherwise 660.
        /// </summary>
        private void WriteHtim(ref MemoryStream ms, Track track)
        {
            int len;

            try
            {
                len = (from ir in this.diagnostics where ir.Type == "htim" select ir).First().Length;
            }
            catch
            {
                len = 660;
            }

            long totallen = 0;
            
            // Twelve string records in a fixed order; each WriteHohmField call also adds its byte
            // count to totallen.
            List<MemoryStream> hohmBytesList = new List<MemoryStream>(); 

            // name
            hohmBytesList.Add(WriteHohmField(track, 2, ref totallen));

            // album
            hohmBytesList.Add(WriteHohmField(track, 3, ref totallen));

            // artist
            hohmBytesList.Add(WriteHohmField(track, 4, ref totallen));

            // genre
            hohmBytesList.Add(WriteHohmField(track, 5, ref totallen));
            
            // kind
            hohmBytesList.Add(WriteHohmField(track, 6, ref totallen));

            // location
            hohmBytesList.Add(WriteHohmField(track, 13, ref totallen));

            // local url
            hohmBytesList.Add(WriteHohmField(track, 11, ref totallen));

            // url
            hohmBytesList.Add(WriteHohmField(track, 19, ref totallen));
            
            // podcast url
            hohmBytesList.Add(WriteHohmField(track, 37, ref totallen));
            
            // keywords
            hohmBytesList.Add(WriteHohmField(track, 23, ref totallen));

            // subtitle
            hohmBytesList.Add(WriteHohmField(track, 18, ref totallen));

            // summary
            hohmBytesList.Add(WriteHohmField(track, 22, ref totallen));

            MemoryStream hohmBytes = new MemoryStream();
            
            foreach(MemoryStream item in hohmBytesList)
            {
                hohmBytes.Write(item.ToArray(),0,(int)item.Length);

                item.Close();

                item.Dispose();
            }

            // totallen ends as the header plus all hohm bytes. With every string empty, eleven
            // generic records of 40 bytes and a 24-byte URL record give 464, so len 660 yields
            // 1124.
            totallen += len;

            // Always 12, one for each WriteHohmField call above.
            int hohmCounts = hohmBytesList.Count;

            GC.Collect();

            MemoryStream htimBytes = new MemoryStream();

            // The header mirrors readHtim offset for offset: tag, len, total length, hohm count,
            // track id, a 1, then the fields readHtim picks out, with zero fill wherever it seeks.
            string type = "htim";

            char[] htimRecordChars = type.ToCharArray();

            byte[] htimRecordBytes = new byte[4];

            for(int i=0; i < htimRecordChars.Length ; ++i)
            {
                htimRecordBytes[i] = (byte)htimRecordChars[i];
            }

            htimBytes.Write(htimRecordBytes, 0, htimRecordBytes.Length);

            byte[] htimLengthByte = Util.GetBytes(len, 4);

            htimBytes.Write(htimLengthByte, 0, htimLengthByte.Length);

            // The total-length and hohm-count fields sit where readHtim reads two ints without
            // keeping them.
            byte[] htimSubLenByte = Util.GetBytes((int)totallen, 4);

            byte[] htimSubCountsByte = Util.GetBytes(hohmCounts, 4);

            htimBytes.Write(htimSubLenByte, 0, htimSubLenByte.Length);

            htimBytes.Write(htimSubCountsByte, 0, htimSubCountsByte.Length);

            int trackId = track.Trackid;
            byte[] trackIdBytes = Util.GetBytes(trackId, 4);

            htimBytes.Write(trackIdBytes, 0, trackIdBytes.Length);

            int four = 1;

            byte[] fourByte = Util.GetBytes(four, 4);

            htimBytes.Write(fourByte, 0, fourByte.Length);

            byte[] zeroBytes = new byte[8];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            // Datemodified holds the decimal text readHtim produced. Empty becomes 0, and
            // non-numeric text makes Convert.ToInt32 throw FormatException.
            int dateModified = string.IsNullOrEmpty(track.Datemodified) ? 0 : Convert.ToInt32(track.Datemodified);
            byte[] dateModifiedBytes = Util.GetBytes(dateModified, 4);

            htimBytes.Write(dateModifiedBytes, 0, dateModifiedBytes.Length);

            int size = track.Size;

            byte[] sizeByte = Util.GetBytes(size, 4);

            htimBytes.Write(sizeByte, 0, sizeByte.Length);

            int totalTime = (int)track.Totaltime;

            byte[] totalTimeByte = Util.GetBytes(totalTime, 4);
            htimBytes.Write(totalTimeByte, 0, totalTimeByte.Length);

            zeroBytes = new byte[10];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            // Year, bitrate and sample rate take two bytes each and rating one, matching
            // readHtim's GetShort and ReadByte reads.
            int year = track.Year;

            byte[] yearBytes = Util.GetBytes(year, 2);

            htimBytes.Write(yearBytes, 0, yearBytes.Length);

            zeroBytes = new byte[2];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);
            
            int bitrate = track.Bitrate;
            
            byte[] bitrateBytes = Util.GetBytes(bitrate, 2);

            htimBytes.Write(bitrateBytes, 0, bitrateBytes.Length);

            int sampleRate = track.Samplerate;

            byte[] sampleRateByte = Util.GetBytes(sampleRate, 2);

            htimBytes.Write(sampleRateByte, 0, sampleRateByte.Length);

            zeroBytes = new byte[14];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            int playCount = track.Playcount;
            byte[] playCountBytes = Util.GetBytes(playCount, 4);

            htimBytes.Write(playCountBytes, 0, playCountBytes.Length);

            zeroBytes = new byte[20];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            int lastPlayDate = (int)track.Lastplaydate;

            byte[] lastPlayDateBytes = Util.GetBytes(lastPlayDate, 4);

            htimBytes.Write(lastPlayDateBytes, 0, lastPlayDateBytes.Length);

            zeroBytes = new byte[4];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            int rating = track.Rating;

            byte[] ratingBytes = Util.GetBytes(rating, 1);

            htimBytes.Write(ratingBytes, 0, ratingBytes.Length);

            zeroBytes = new byte[11];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            int dateAdded = string.IsNullOrEmpty(track.Dateadded) ? 0 : Convert.ToInt32(track.Dateadded);

            byte[] dateAddedBytes = Util.GetBytes(dateAdded, 4);

            htimBytes.Write(dateAddedBytes, 0, dateAddedBytes.Length);

            zeroBytes = new byte[4];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            // The id is written only when its ISO-8859-1 bytes number exactly 8, matching how
            // readHtim decoded it; anything else leaves the field zero.
            string persistentId = track.Persistentid ?? "";

            byte[] persBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(persistentId);

            if (persBytes.Length == 8)
            {
                htimBytes.Write(persBytes, 0, persBytes.Length);
            }
            else
            {
                zeroBytes = new byte[8];

                for (int i = 0; i < zeroBytes.Length; i++)
                {
                    zeroBytes[i] = 0;
                }

                htimBytes.Write(zeroBytes, 0, zeroBytes.Length);
            }

            // These 20 zeros end the first 156 bytes; the 144 zeros and the 8-byte album id fill
            // the next 152, the block that readHtim reads only when a record is longer than 308
            // bytes.
            zeroBytes = new byte[20];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            zeroBytes = new byte[144];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            htimBytes.Write(zeroBytes, 0, zeroBytes.Length);

            if (track.AlbumPersistentid != null)
            {
                byte[] albumPersistenid = track.AlbumPersistentid;

                if (albumPersistenid.Length == 8)
                {
                    htimBytes.Write(albumPersistenid, 0, albumPersistenid.Length);
                }
                else
                {
                    throw new Exception("Length of albumpersistentid is not 8!");
                }
            }
            else
            {
                zeroBytes = new byte[8];

                for (int i = 0; i < zeroBytes.Length; i++)
                {
                    zeroBytes[i] = 0;
                }

                htimBytes.Write(zeroBytes, 0, zeroBytes.Length);
            }

            // Pads the header to exactly len. The fixed part written above is 156 + 152 = 308
            // bytes, so len 660 adds 352 zero bytes; a len under 308 gives a negative size and the
            // allocation throws.
            byte[] lastByte = new byte[len - 156 - 152];

            for (int i = 0; i < lastByte.Length; i++)
            {
                lastByte[i] = 0;
            }

            htimBytes.Write(lastByte, 0, lastByte.Length);
          
            // The header goes first and its hohm records follow, the order in which drain reads
            // them back as separate records after the htim.
            ms.Write(htimBytes.ToArray(), 0 , (int)htimBytes.Length);

            ms.Write(hohmBytes.ToArray(), 0, (int)hohmBytes.Length);
        }

        /// <summary>
        /// Builds one hohm record in a new stream and adds its byte length to the caller's running
        /// total.
        /// </summary>
        private MemoryStream WriteHohmField(Track track, int hohmType, ref long totallen)
        {
            MemoryStream ms = new MemoryStream();

            WriteHOHM(ref ms, track, hohmType);

            totallen += ms.Length;

            return ms;
        }

        /// <summary>
        /// source must be the type its case casts to: a Track for the track cases, a Playlist for
        /// 100 to 102, a Podcast for 300 and 305, an Artwork for 301 and 306, and a string for 400.
        /// Type 1 throws; unlisted types, and 101 or 102 with no data, write nothing.
        /// </summary>
        private void WriteHOHM(ref MemoryStream hohm, Object source, int hohmType)
        {

            String type = "hohm";

            char[] tagChars = type.ToCharArray();

            byte[] tagBytes = new byte[4];

            for (int i = 0; i < tagChars.Length; ++i)
            {
                tagBytes[i] = (byte)tagChars[i];
            }

            // The second field is always 24 while recLength carries the record's true size; drain
            // checks both against the remaining data and reads the body up to recLength.
            int length = 24;

            byte[] lengthBytes = Util.GetBytes(length, 4);

            int recLength = 0;

            byte[] typeBytes = Util.GetBytes(hohmType, 4);

            switch (hohmType)
            {
                case 1:
                    {
                        throw new IOException("Looks complicated...");
                    }
                case 2:
                    {
                        string name = ((Track)source).Name ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, name);

                        break;
                    }
                case 3:
                    {

                        string album = ((Track)source).Album ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, album);

                        break;
                    }
                case 4:
                    {
                        string artist = ((Track)source).Artist ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, artist);

                        break;
                    }
                case 5:
                    {
                        string genre = ((Track)source).Genre ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, genre);

                        break;
                    }
                case 6:
                    {
                        string kind = ((Track)source).Kind ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, kind);

                        break;
                    }
                case 11:
                    {
                        string localurl = ((Track)source).Localurl ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, localurl);

                        break;
                    }
                case 13:
                    {
                        string location = ((Track)source).Location ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, location);

                        break;
                    }
                case 19:
                    {
                        string url = ((Track)source).Url ?? "";

                        // URL records have no generic body header: a 4-byte 1 and four zero bytes
                        // come before the raw UTF-16BE text, so recLength is the text + 24.
                        // drain's case 19 reads them back and picks the decoding with
                        // guessEncoding.
                        byte[] urlB = Encoding.GetEncoding("utf-16be").GetBytes(url);

                        recLength = urlB.Length + 24;

                        byte[] recLengthBytes = Util.GetBytes(recLength, 4);

                        byte[] urlBytes = Util.GetBytes(1, 4);

                        byte[] zeroBytes = new byte[4];

                        for (int i = 0; i < zeroBytes.Length; i++)
                        {
                            zeroBytes[i] = 0;
                        }

                        hohm.Write(tagBytes, 0, tagBytes.Length);
                        hohm.Write(lengthBytes, 0, lengthBytes.Length);
                        hohm.Write(recLengthBytes, 0, recLengthBytes.Length);
                        hohm.Write(typeBytes, 0, typeBytes.Length);
                        hohm.Write(urlBytes, 0, urlBytes.Length);
                        hohm.Write(zeroBytes, 0, zeroBytes.Length);
                        hohm.Write(urlB, 0, urlB.Length);

                        break;
                    }
                case 37:
                    {
                        string podcasturl = ((Track)source).Podcasturl ?? "";
                        
                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, podcasturl);

                        break;
                    }
                case 100:
                    {
                        string name = ((Playlist)source).Name ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, name);

                        break;
                    }
                case 23:
                    {
                        string keywords = ((Track)source).Ituneskeywords ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, keywords);

                        break;
                    }
                case 18:
                    {
                        string subtitle = ((Track)source).Itunessubtitle ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, subtitle);

                        break;
                    }
                case 22:
                    {
                        string summary = ((Track)source).Summary ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, summary);

                        break;
                    }
                case 101:
                    {
                        if (((Playlist)source).Smartcriteria == null) break;

                        // Smart data records carry 8 zero bytes before the raw bytes, which drain
                        // checks with expectZeroBytes; recLength is the data + 24.
                        byte[] sc = new byte[8];

                        for (int i = 0; i < sc.Length; i++)
                        {
                            sc[i] = 0;
                        }

                        byte[] smartcriteria = ((Playlist)source).Smartcriteria;

                        recLength = smartcriteria.Length + 24;

                        byte[] recLengthBytes = Util.GetBytes(recLength, 4);

                        hohm.Write(tagBytes, 0, tagBytes.Length);
                        hohm.Write(lengthBytes, 0, lengthBytes.Length);
                        hohm.Write(recLengthBytes, 0, recLengthBytes.Length);
                        hohm.Write(typeBytes, 0, typeBytes.Length);
                        hohm.Write(sc, 0, sc.Length);
                        hohm.Write(smartcriteria, 0, smartcriteria.Length);

                        break;
                    }
                case 102:
                    {
                        if (((Playlist)source).Smartinfo == null) break;

                        byte[] si = new byte[8];
                        for (int i = 0; i < si.Length; i++)
                        {
                            si[i] = 0;
                        }
                        byte[] smartinfo = ((Playlist)source).Smartinfo;

                        recLength = smartinfo.Length + 24;
                        byte[] recLengthBytes = Util.GetBytes(recLength, 4);

                        hohm.Write(tagBytes, 0, tagBytes.Length);
                        hohm.Write(lengthBytes, 0, lengthBytes.Length);
                        hohm.Write(recLengthBytes, 0, recLengthBytes.Length);
                        hohm.Write(typeBytes, 0, typeBytes.Length);
                        hohm.Write(si, 0, si.Length);
                        hohm.Write(smartinfo, 0, smartinfo.Length);

                        break;
                    }
                case 305:
                    {
                        string podcastUrl = ((Podcast)source).Podcasturl;

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, podcastUrl);

                        break;
                    }
                case 400:
                    {
                        string str = (string)source;

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, str);

                        break;
                    }
                case 300:
                    {
                        string podcastTitle = ((Podcast)source).Podcasttitle ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, podcastTitle);

                        break;
                    }
                case 301:
                    {
                        string artworkArtist = ((Artwork)source).Artist ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, artworkArtist);

                        break;
                    }
                case 306:
                    {
                        string artworkTitle = ((Artwork)source).Apptitle ?? "";

                        GetHOHMData(ref hohm, tagBytes, lengthBytes, recLength, typeBytes, artworkTitle);

                        break;
                    }
                default: break;
            }
        }
    
    
        /// <summary>
        /// The recLength argument is replaced by the computed total.
        /// </summary>
        private void GetHOHMData(ref MemoryStream hohm, byte[] tagBytes, byte[] lengthbyte, int recLength, byte[] typeBytes, string name)
        {
            // recLength is the body + 16. The body from WriteGenericHohm is the text + 24, so the
            // 16 header bytes and the body total the text + 40 and recLength equals the record's
            // full size. Example: "AB" encodes to 4 bytes, giving a 28-byte body and recLength 44.
            byte[] nameByte = WriteGenericHohm(name);

            recLength = nameByte.Length + 16;

            byte[] recLengthBytes = Util.GetBytes(recLength, 4);
            
            hohm.Write(tagBytes, 0, tagBytes.Length);
            hohm.Write(lengthbyte, 0, lengthbyte.Length);
            hohm.Write(recLengthBytes, 0, recLengthBytes.Length);
            hohm.Write(typeBytes, 0, typeBytes.Length);
            hohm.Write(nameByte, 0, nameByte.Length);
        }


        /// <summary>
        /// Produces the body readGenericHohm expects: 12 flag bytes whose last byte, 1, selects
        /// UTF-16BE in ToString, a 4-byte text length, 8 zero bytes, then the text.
        /// Encoding.GetBytes throws on a null string.
        /// </summary>
        public byte[] WriteGenericHohm(string str)
        {
            byte[] re = null;
            byte[] flagBytes = new byte[12];
            for (int i = 0; i < flagBytes.Length; i++)
            {
                flagBytes[i] = 0;
            }
            flagBytes[11] = 1;
            byte[] strbytes = Encoding.GetEncoding("utf-16be").GetBytes(str);
            int length = strbytes.Length;

            byte[] lengthbytes = Util.GetBytes(length, 4);

            byte[] zeroBytes = new byte[8];

            for (int i = 0; i < zeroBytes.Length; i++)
            {
                zeroBytes[i] = 0;
            }

            int totalLen = flagBytes.Length + lengthbytes.Length + zeroBytes.Length + strbytes.Length;
            re = new byte[totalLen];
            System.Array.Copy(flagBytes, 0, re, 0, flagBytes.Length);
            System.Array.Copy(lengthbytes, 0, re, flagBytes.Length, lengthbytes.Length);
            System.Array.Copy(zeroBytes, 0, re, flagBytes.Length + lengthbytes.Length, zeroBytes.Length);
            System.Array.Copy(strbytes, 0, re, flagBytes.Length + lengthbytes.Length + zeroBytes.Length, strbytes.Length);

            return re;
        }

        

        /// <summary>
        /// Writes a 76-byte hptm item: tag, 76 twice, 12 zeros, the track id at offset 24, then
        /// zero fill. The fill is len minus ms.Length, so ms must be empty on entry, as the new
        /// stream WriteData passes each time is. readHptm reads the id from the same offset.
        /// </summary>
        private void WriteHptm(ref MemoryStream ms, int trackid)
        {
            String type = "hptm";
    
            char[] hptmRecordChars = type.ToCharArray();

            byte[] hptmRecordBytes = new byte[4];

            for(int i=0; i < hptmRecordChars.Length ; i++)
            {
                hptmRecordBytes[i] = (byte) hptmRecordChars[i];
            }

            ms.Write(hptmRecordBytes, 0, hptmRecordBytes.Length);
            
            int len = 76;
            byte[] lenByte = Util.GetBytes(len, 4);

            ms.Write(lenByte, 0, lenByte.Length);

            ms.Write(lenByte, 0, lenByte.Length);

            byte[] tmp = new byte[12];
            for (int i = 0; i < tmp.Length; i++)
            {
                tmp[i] = 0;
            }

            ms.Write(tmp, 0, tmp.Length);

            byte[] trackIdBytes = Util.GetBytes(trackid, 4);

            ms.Write(trackIdBytes, 0, trackIdBytes.Length);

            tmp = new byte[len - (int)ms.Length];

            for (int i = 0; i < tmp.Length; i++)
            {
                tmp[i] = 0;
            }

            ms.Write(tmp, 0, tmp.Length);
        }


        /// <summary>
        /// at first read the iTunes Library file routine
        /// </summary>
        /// <param name="finfo">a fileInfo entity about the path of file</param>
        /// <returns>a iTunes entity which has been parsed</returns>
        public Library parse(FileInfo finfo)
        {
            // Also replaces file, so later WriteData calls target this file.
            this.file = finfo;

            long fileLength = finfo.Length;

            BinaryReader reader = null;

            try
            {
                // FileShare.ReadWrite lets other handles read and write the file while it is open
                // here.
                FileStream fileStream = finfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                reader = new BinaryReader(fileStream);

                return this.parse(reader, fileLength);
            }
            catch (IOException ioe)
            {

                // Only an IOException is converted; it is logged and replaced by a plain Exception
                // that does not carry it as an inner exception.
                LogMessager.Write(ioe.StackTrace, LogMessager.LogMessageType.Trace);

                throw new Exception("File Can't Open!");
            }
            finally
            {
                // Closing the BinaryReader also closes the FileStream under it.
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        public Library parse(BinaryReader reader, long fileLength)
        {
            // Hdfm.read returns the header object holding fileData, the body drain walks; this
            // same Hdfm is what WriteData later slices and rewrites.
            Hdfm fileMan = Hdfm.read(reader, fileLength);

            MemoryStream ms = new MemoryStream(fileMan.fileData);

            BinaryReader bReader = new BinaryReader(ms);

            // Fresh lists and diagnostics for each parse, so every offset recorded in diagnostics
            // refers to this fileData.
            playlists = new List<Playlist>();
            podcasts = new List<Podcast>();
            tracks = new List<Track>();
            resourcesWithArtwork = new List<Artwork>();
            diagnostics = new List<InputRange>();

            // drain's return value, the bytes left after the hdsm that stops it, is kept in the
            // static path field and passed to Library.
            path =  drain(bReader, fileMan.fileData.Length);
            
            lib = new Library(fileMan, path, playlists, podcasts, tracks, resourcesWithArtwork);

            return lib;
        }

        /// <summary>
        /// Reads records until an hdsm whose id is 4. start counts the bytes of the current record
        /// and is subtracted from currentTotalLength; the count left at the end is read as an
        /// ISO-8859-1 string and returned.
        /// </summary>
        public string drain(BinaryReader reader, int totalLength)
        {
            int start = 0;

            int currentTotalLength = totalLength;

            bool keepGoing = true;
            
            while (keepGoing)
            {
                // Origin is the position within fileData, so it doubles as a byte offset for
                // WriteData.
                InputRange ir = new InputRange(reader.BaseStream.Position);
                diagnostics.Add(ir);

                //initialize the count at  0; 
                start = 0;

                string type = Util.toString(Util.GetInt32(reader));

                start += 4;

                int length = Util.GetInt32(reader);

                start += 4;

                // Rejects a record whose stated length, less the 8 bytes just read, is negative or
                // runs past the data.
                checkLength(reader, (long)length - start);

                ir.Length = length;
                ir.Type = type;

                int recordLength = 0;

                // hohm records carry a second length: recordLength is the full record size and
                // hohmType selects the field. Each branch below reads the body up to recordLength.
                if (type.Equals("hohm"))
                {
                    recordLength = Util.GetInt32(reader);

                    start += 4;

                    int hohmType = Util.GetInt32(reader);

                    start += 4;

                    ir.More = hohmType;

                    checkLength(reader, (long)recordLength - start);

                    switch (hohmType)
                    {
                        case 1:
                            {
                                LogMessager.Write("Looks complicated...", LogMessager.LogMessageType.Trace);

                                throw new IOException("Looks complicated...");
                            }
                        case 2:
                            {
                                // Track string records attach to the track or podcast from the
                                // last htim or haim; one arriving before any track raises an
                                // exception.
                                String trackName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    LogMessager.Write("Track name with no track defined", LogMessager.LogMessageType.Trace);

                                    throw new Exception("Track name with no track defined");
                                }

                                this.currentTrack.Name = trackName;

                                start = recordLength;

                                break;
                            }
                        case 3:
                            {
                                //album name
                                String albumName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    LogMessager.Write("Album name with no track defined", LogMessager.LogMessageType.Trace);

                                    throw new Exception("Album name with no track defined");
                                }
                                currentTrack.Album = albumName;

                                start = recordLength;

                                break;
                            }
                        case 4:
                            {
                                //artist
                                String artistName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Artist with no track defined");
                                }

                                this.currentTrack.Artist = artistName;

                                start = recordLength;

                                break;
                            }
                        case 5:
                            {
                                //genre
                                String genreName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Genre with no track defined");
                                }

                                this.currentTrack.Genre = genreName;

                                start = recordLength;

                                break;
                            }
                        case 6:
                            {
                                //kind
                                String kindName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Kind with no track defined");
                                }

                                this.currentTrack.Kind = kindName;

                                start = recordLength;

                                break;
                            }
                        case 11:
                            {
                                //localURL
                                String localurl = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Podcast URL with no track defined");
                                }
                                this.currentTrack.Localurl = localurl;

                                start = recordLength;

                                break;
                            }
                        case 13:
                            {
                                //location
                                String locationName = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Location with no track defined");
                                }

                                this.currentTrack.Location = locationName;

                                start = recordLength;

                                break;
                            }
                        case 19:
                            {
                                //URL
                                Util.GetInt32(reader);
                                // A 4-byte value and four zero bytes, then raw text up to
                                // recordLength, decoded with the encoding guessEncoding picks.
                                expectZeroBytes(reader, 4);

                                start = start + 8;

                                byte[] urlBytes = new byte[recordLength - start];
                                urlBytes = reader.ReadBytes(urlBytes.Length);

                                String urlname = ToString(urlBytes);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("URL with no track defined");
                                }

                                this.currentTrack.Url = urlname;

                                start = recordLength;

                                break;
                            }
                        case 37:
                            {
                                String podCasturl = readGenericHohm(reader);

                                if (this.currentTrack == null)
                                {
                                    throw new Exception("Podcast URL with no track defined");
                                }

                                this.currentTrack.Podcasturl = podCasturl;

                                start = recordLength;

                                break;
                            }
                        case 100:
                            {
                                //playlist's name
                                String name = readGenericHohm(reader);

                                // A playlist may be named only once. The name also becomes the Key
                                // of this hohm's diagnostics entry, while hpim entries are keyed
                                // by kind.
                                if (this.currentPlaylist != null)
                                {
                                    if (!String.IsNullOrEmpty(currentPlaylist.Name))
                                    {
                                        throw new Exception("Playlist name defined twice");
                                    }
                                    currentPlaylist.Name = name;

                                }
                                else
                                {
                                    throw new Exception("Playlist title without defined playlist");
                                }

                                ir.Key = name;

                                start = recordLength;

                                break;

                            }
                        case 23:
                            {
                                String ituneskeywords = readGenericHohm(reader);

                                this.currentTrack.Ituneskeywords = ituneskeywords;

                                start = recordLength;

                                break;
                            }
                        case 18:
                            {
                                String subtitle = readGenericHohm(reader);
                                this.currentTrack.Itunessubtitle = subtitle;

                                start = recordLength;

                                break;
                            }
                        // These types are read through the generic header and their text is
                        // dropped.
                        case 24:
                        case 25:
                        case 26:
                        case 28:
                        case 29:
                        case 35:
                        case 43:
                        case 304:
                            {
                                readGenericHohm(reader);

                                start = recordLength;

                                break;
                            }
                        case 22:
                            {
                                String summaryname = readGenericHohm(reader);

                                this.currentTrack.Summary = summaryname;

                                start = recordLength;

                                break;
                            }
                        case 21:
                        case 36:
                            {
                                // The body bytes are consumed without decoding.
                                HexDumpBytes(reader, recordLength - start);

                                start = recordLength;

                                break;
                            }
                        case 48:
                        case 50:
                            {
                                // After 8 zero bytes the rest of the body is read and dropped.
                                expectZeroBytes(reader, 8);

                                start += 8;

                                reader.ReadBytes(recordLength - start);

                                start = recordLength;

                                break;
                            }
                        case 101:
                            {
                                // Smart data is whatever remains after the 16 header bytes and 8
                                // zero bytes. A second one for the same playlist throws, and with
                                // no playlist open it is read and dropped.
                                expectZeroBytes(reader, 8);
                                byte[] smartcriteria = new byte[recordLength - start - 8];
                                smartcriteria = reader.ReadBytes(smartcriteria.Length);

                                if (this.currentPlaylist != null && this.currentPlaylist.Smartcriteria != null)
                                {
                                    throw new Exception("Unexpected duplicate smart criteria");
                                }

                                if (this.currentPlaylist != null)
                                {
                                    this.currentPlaylist.Smartcriteria = smartcriteria;
                                }

                                start = recordLength;

                                break;
                            }
                        case 102:
                            {
                                expectZeroBytes(reader, 8);
                                byte[] smartinfo = new byte[recordLength - start - 8];
                                smartinfo = reader.ReadBytes(smartinfo.Length);

                                if (this.currentPlaylist != null && this.currentPlaylist.Smartinfo != null)
                                {
                                    throw new Exception("Unexpected duplicate smart info");
                                }

                                if (this.currentPlaylist != null)
                                {
                                    this.currentPlaylist.Smartinfo = smartinfo;
                                }

                                start = recordLength;

                                break;
                            }
                        case 103:
                            {
                                // A failure to parse the podcast block is only logged; its bytes
                                // are already consumed, so drain continues at the next record.
                                byte[] podcastBytes = reader.ReadBytes(recordLength - start);

                                try
                                {
                                    MemoryStream podcastStream = new MemoryStream(podcastBytes);

                                    this.currentPlaylist.Hohmpodcast = HohmPodcast.parse(new BinaryReader(podcastStream), podcastBytes.Length);
                                }
                                catch (Exception ex)
                                {
                                    LogMessager.Write(ex.StackTrace, LogMessager.LogMessageType.Trace);
                                }

                                start = recordLength;

                                break;
                            }
                        //Don't know the meaning of the following types
                        case 8:
                        case 9:
                        case 12:
                        case 14:
                        case 20:
                        case 27:
                        case 30:
                        case 31:
                        case 32:
                        case 33:
                        case 34:
                        case 45:
                        case 46:
                        case 47:
                        case 200:
                        case 201:
                        case 401:
                        case 504:
                        case 505:
                        case 506:
                            {
                                // The decoded text is kept only in the diagnostics entry's More.
                                string ignored = readGenericHohm(reader);

                                start = recordLength;

                                ir.More = hohmType + " [ignored]" + ignored;

                                break;
                            }
                        case 104:
                        case 105:
                        case 106:
                        case 107:
                        case 500:
                        case 503:
                            {
                                // Skipped by seeking past the body without reading it.
                                reader.BaseStream.Seek(recordLength - start, SeekOrigin.Current);
                                start = recordLength;

                                ir.More = hohmType + " [skipped]";

                                break;

                            }
                        case 305:
                            {
                                // Types 305, 400 and 300 cast currentTrack to Podcast, so they
                                // expect a preceding haim; after an htim the cast throws
                                // InvalidCastException.
                                string podcastUrl = readGenericHohm(reader);

                                ((Podcast)this.currentTrack).Podcasturl = podcastUrl;

                                start = recordLength;

                                break;
                            }
                        case 400:
                            {
                                string author = readGenericHohm(reader);

                                ((Podcast)this.currentTrack).addPodcastAuthor(author);

                                start = recordLength;

                                break;
                            }
                        case 300:
                            {
                                // The title goes to both the current artwork and the podcast from
                                // the same haim, and into the diagnostics Details.
                                string artworkTitle = readGenericHohm(reader);

                                currentArtwork.Title = artworkTitle;

                                ((Podcast)this.currentTrack).Podcasttitle = artworkTitle;

                                start = recordLength;
                                ir.Details = artworkTitle;
                                break;
                            }
                        case 301:
                            {
                                string artist = readGenericHohm(reader);

                                currentArtwork.Artist = artist;

                                start = recordLength;
                                ir.Details = artist;
                                break;
                            }
                        case 302:
                            {
                                ir.Details = readGenericHohm(reader);

                                start = recordLength;

                                break;
                            }
                        case 306:
                            {
                                string apptitle = readGenericHohm(reader);

                                currentArtwork.Apptitle = apptitle;

                                start = recordLength;
                                ir.Details = apptitle;
                                break;
                            }
                        default:
                            {
                                // Unlisted types are read past up to recordLength.
                                reader.ReadBytes(recordLength - start);

                                break;
                            }
                    }
                }
                else if (type.Equals("hdsm"))
                {
                    // readHdsm returns true for id 4, which ends the loop after this record.
                    keepGoing = (!readHdsm(reader, length));
                    start = length;
                }
                else if (type.Equals("hpim"))
                {
                    readHpim(reader, length);
                    // The hpim entry is keyed by the playlist's Distinguishedkind, the key
                    // WriteData searches for.
                    ir.Key = this.currentPlaylist.Distinguishedkind.ToString();
                    start = length;
                }
                else if (type.Equals("hptm"))
                {
                    readHptm(reader, length);

                    start = length;
                }
                else if (type.Equals("htim"))
                {
                    // htim counts only its own header; its hohm strings follow as records of their
                    // own.
                    int htimRead = readHtim(reader, length);

                    start = length;

                    start += htimRead;
                }
                else if (type.Equals("haim"))
                {
                    // readHaim gets the length after the tag and length fields, so its required 80
                    // means an 88-byte record.
                    ir.Details = readHaim(reader, length - start);

                    start = length;
                }
                else if (type.Equals("hdfm"))
                {
                    Hdfm.readInline(reader, length, start);
                    start = length;
                }
                else if (type.Equals("hghm") || type.Equals("halm") || type.Equals("hilm") || type.Equals("htlm")
                      || type.Equals("hplm") || type.Equals("hiim"))
                {
                    // Header-only list and container records: the rest of the header is skipped
                    // and their children are read as the records that follow.
                    byte[] readByte = new byte[length - start];

                    reader.Read(readByte, 0, readByte.Length);

                    start = length;
                }
                else
                {
                    // Any other tag only goes to Util.isIdentifier, and start stays at 8.
                    Util.isIdentifier(type);
                }

                currentTotalLength -= start;
            }

            // The bytes left after the loop are decoded as ISO-8859-1, so each byte maps to one
            // character.
            byte[] nullEndBytes = new byte[currentTotalLength];

            nullEndBytes = reader.ReadBytes(nullEndBytes.Length);

            string lastPath = Encoding.GetEncoding("iso-8859-1").GetString(nullEndBytes);

            return lastPath;
        }

        /// <summary>
        /// Reads two ints after the tag and length, keeps the second, and seeks to the record end:
        /// 8 + 8 + (length - 16) = length.
        /// </summary>
        private bool readHdsm(BinaryReader reader, int length)
        {
            Util.GetInt32(reader);
            int id = Util.GetInt32(reader);
            reader.BaseStream.Seek(length - 16, SeekOrigin.Current);
            return id == 4;
        }

        /// <summary>
        /// Skips three ints (bytes 8 to 20), then needs at least 551 more bytes. Byte 2 of that
        /// block sets Master, bytes 420 to 427 are the persistent id, and bytes 549 then 550 give
        /// Distinguishedkind, the second used only when the first is zero. The new playlist becomes
        /// currentPlaylist.
        /// </summary>
        private void readHpim(BinaryReader reader, int length)
        {
            Util.GetInt32(reader);
            Util.GetInt32(reader);
            Util.GetInt32(reader);
            byte[] hpimByte = new byte[length - 20];

            hpimByte = reader.ReadBytes(hpimByte.Length);

            if (hpimByte.Length < 551)
            {
                throw new IOException("Unexpected HPIM length " + length);
            }

            byte masterchar = hpimByte[2];

            byte[] pos1 = new byte[1];

            byte[] pos2 = new byte[1];

            pos1[0] = hpimByte[549];

            pos2[0] = hpimByte[550];

            byte[] ptypeBytes = new byte[4];

            for (int i = 0; i < ptypeBytes.Length; ++i)
            {
                ptypeBytes[i] = hpimByte[546 + i];
            }

            byte[] plid = new byte[8];

            Array.Copy(hpimByte,420,plid,0,plid.Length);

            currentPlaylist = new Playlist();

            currentPlaylist.Ppid = plid;

            currentPlaylist.Playlistpersistentid = Util.ByteToHexString(plid);
            currentPlaylist.Distinguishedkind = Util.GetInt32(pos1);

            if (masterchar == 1)
            {
                currentPlaylist.Master = true;
            }

            if (currentPlaylist.Distinguishedkind == 0)
            {
                currentPlaylist.Distinguishedkind = Util.GetInt32(pos2);
            }

            playlists.Add(currentPlaylist);
           
        }


        /// <summary>
        /// Reads the id at record offset 24 and seeks to the record end; an item with no playlist
        /// open is logged and dropped.
        /// </summary>
        private void readHptm(BinaryReader reader, int length)
        {
            reader.ReadBytes(16);
            int trackID = Util.GetInt32(reader);	// the track id!
            if (this.currentPlaylist == null)
            {
                LogMessager.Write("Playlist item outside playlist content", LogMessager.LogMessageType.Trace);
            }
            else
            {
                this.currentPlaylist.AddItem(trackID);
            }
            reader.BaseStream.Seek(length - 28, SeekOrigin.Current);
        }

        /// <summary>
        /// Reads fields at fixed record offsets, counting the 8 bytes drain already read. The fixed
        /// part ends at 156, and only a record longer than 308 carries the 152-byte block with the
        /// media fields and album id. The track goes into tracks and becomes currentTrack for the
        /// hohm records that follow. Always returns 0.
        /// </summary>
        private int readHtim(BinaryReader reader, int length)
        {
            Util.GetInt32(reader);//length
            Util.GetInt32(reader);
            int trackId = Util.GetInt32(reader);
            Util.GetInt32(reader);
            Track track = new Track();
            track.Trackid = trackId;
            reader.BaseStream.Seek(8, SeekOrigin.Current);
            int dateModified = Util.GetInt32(reader);
            track.Datemodified = dateModified.ToString();
          
            int size = Util.GetInt32(reader);
            track.Size = size;

            int totalTime = Util.GetInt32(reader);
            track.Totaltime = totalTime;

            reader.BaseStream.Seek(10, SeekOrigin.Current);
            int year = Util.GetShort(reader);
            track.Year = (short)year;

            reader.BaseStream.Seek(2, SeekOrigin.Current); 
      
            track.Bitrate = Util.GetShort(reader);
            track.Samplerate = Util.GetShort(reader);
            Util.GetShort(reader);
            reader.BaseStream.Seek(12, SeekOrigin.Current);
            int playCount = Util.GetInt32(reader);

            track.Playcount = playCount;
          
            reader.BaseStream.Seek(16, SeekOrigin.Current);

            Util.GetInt32(reader);

            int lastPlayed = Util.GetInt32(reader);
            track.Lastplaydate = lastPlayed;
            
            reader.BaseStream.Seek(4, SeekOrigin.Current);
            
            int rating = reader.ReadByte();
            track.Rating = rating;

            reader.BaseStream.Seek(11, SeekOrigin.Current);

            int dateAdded = Util.GetInt32(reader);

            track.Dateadded = dateAdded.ToString();
            
            reader.BaseStream.Seek(4, SeekOrigin.Current);

            byte[] persistentIDBytes = readPersistentId(reader);

            // ISO-8859-1 maps each byte to one char, so the 8 id bytes round-trip through
            // WriteHtim; an id equal to BLANK_ID becomes null.
            track.Persistentid = persistentIDBytes != null ? Encoding.GetEncoding("iso-8859-1").GetString(persistentIDBytes) : null;

            reader.BaseStream.Seek(20, SeekOrigin.Current);

            long tempLen = length - 156;

            if (tempLen > 152)
            {
                byte[] tmp = reader.ReadBytes(144);

                track.IsVideo = Convert.ToBoolean(tmp[77]);

                byte[] mediaType = new byte[4];

                Array.Copy(tmp, 108, mediaType, 0, mediaType.Length);

                track._mediaTypeInt = Util.GetInt32(mediaType);

                // A blank album id comes back as null, and WriteHtim then writes eight zeros in
                // its place.
                byte[] t = readPersistentId(reader);
                tempLen -= 152;

                track.AlbumPersistentid = t;
            }

            // Seeks past what is left so the reader ends exactly at the record end. Example:
            // length 660 leaves 504 after the header and 352 after the block.
            reader.BaseStream.Seek(tempLen, SeekOrigin.Current);

            tracks.Add(track);

            this.currentTrack = track;

            return 0;
        }

        /// <summary>
        /// Builds a Podcast, added to podcasts and set as currentTrack, plus an Artwork made
        /// current for hohm types 300, 301 and 306. Its 80 bytes are 24 skipped, an 8-byte id, 8
        /// skipped and 40 that must be zero; it returns the id through Util.pidToString, or null
        /// when the id is blank.
        /// </summary>
        private string readHaim(BinaryReader reader, int length)
        {
            if (length != 80)
            {
                LogMessager.Write("Unexpected HAIM length. Expected 80, was " + length, LogMessager.LogMessageType.Trace);

                throw new IOException("Unexpected HAIM length. Expected 80, was " + length);
            }

            Podcast current = new Podcast();

            podcasts.Add(current);

            currentTrack = current;

            reader.BaseStream.Seek(24, SeekOrigin.Current);

            byte[] artworkID = readPersistentId(reader);
           
            reader.BaseStream.Seek(8, SeekOrigin.Current);

            expectZeroBytes(reader, 40);

            if (artworkID != null)
            {
                Artwork resource = new Artwork(artworkID);
                resourcesWithArtwork.Add(resource);

                currentArtwork = resource;

                return Util.pidToString(artworkID);
            }
            else
            {
                Artwork resource = new Artwork();
                resourcesWithArtwork.Add(resource);

                currentArtwork = resource;
                return null;
            }
        }


        /// <summary>
        /// Always consumes 8 bytes; returns null when they equal BLANK_ID.
        /// </summary>
        private byte[] readPersistentId(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(8);
            if (!b.SequenceEqual(BLANK_ID))
            {
                return b;
            }
            else
            {
                return null;
            }
        }

        #region global tools method
        /// <summary>
        /// Consumes count bytes one at a time and keeps none of them.
        /// </summary>
        public static void HexDumpBytes(BinaryReader reader, int count)
        {
            for (int d = 0; d < count; d++)
            {
                reader.ReadByte();
            }
        }

        private string ToString(byte[] data)
        {
            return Encoding.GetEncoding(guessEncoding(data)).GetString(data);
        }
        /// <summary>
        /// UTF-16BE when the length is even and above 1 and the first byte is 0, as with Latin text
        /// ("h" encodes to 00 68); otherwise ISO-8859-1.
        /// </summary>
        public static string guessEncoding(byte[] data)
        {
            if ((data.Length > 1) && (data.Length % 2 == 0) && (data[0] == 0))
            {
                return "utf-16be";
            }
            return "iso-8859-1";
        }

        /// <summary>
        /// Reads a 24-byte body header and then the text: byte 11 of the first 12 picks the
        /// encoding, the next 4 give the text length, and 8 must be zero. It consumes 24 + length
        /// bytes, the same layout WriteGenericHohm produces.
        /// </summary>
        public static string readGenericHohm(BinaryReader reader)
        {
            byte[] first = reader.ReadBytes(12);
            int length = Util.GetInt32(reader);
            expectZeroBytes(reader, 8, " in HOHM block");
            checkLength(reader, length);
            byte[] name = reader.ReadBytes(length);
            return ToString(name, first[11]);
        }

        public static void expectZeroBytes(BinaryReader reader, int count)
        {
            expectZeroBytes(reader, count, "");
        }

        /// <summary>
        /// Throws IOException when count is negative or exceeds the bytes left in the stream.
        /// </summary>
        private static void checkLength(BinaryReader reader, long count)
        {
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new IOException("Record length " + count + " does not fit the remaining data");
            }
        }
        
        /// <summary>
        /// Reads count bytes and throws on the first nonzero one, naming its index; at the end of
        /// the stream fewer bytes may come back, and only those are checked.
        /// </summary>
        public static void expectZeroBytes(BinaryReader reader, int count, string where)
        {
            byte[] zero = reader.ReadBytes(count);

            for (int i = 0; i < zero.Length; i++)
            {
                byte b = zero[i];

                if (b != 0)
                {
                    LogMessager.Write("Expected " + count + " zero bytes" + where + ". Was: 0x" +
                                     BitConverter.ToString(new byte[] { b }).Replace("-", string.Empty) + " at offset " + i, LogMessager.LogMessageType.Trace);

                    throw new Exception("Expected " + count + " zero bytes" + where + ". Was: 0x" +
                                     BitConverter.ToString(new byte[] { b }).Replace("-", string.Empty) + " at offset " + i);
                }
            }
        }

        /// <summary>
        /// Any flag outside 0 to 3 is logged, with the data decoded in the default encoding, and
        /// then thrown as an exception.
        /// </summary>
        public static string ToString(byte[] data, byte encodingFlag)
        {
            switch (encodingFlag)
            {
                case 0:
                    return Encoding.GetEncoding("us-ascii").GetString(data);
                case 1:
                    return Encoding.GetEncoding("utf-16be").GetString(data);
                case 2:
                    return Encoding.GetEncoding("utf-8").GetString(data);
                case 3:
                    return Encoding.GetEncoding("windows-1252").GetString(data);
                default:
                    {
                        char[] charData = Encoding.Default.GetChars(data);

                        LogMessager.Write("Unknown encoding type " + encodingFlag + " for string: " + new string(charData), LogMessager.LogMessageType.Trace);

                        throw new Exception("Unknown encoding type " + encodingFlag + " for string: " + new string(charData));
                    }
            }
        }

        #endregion

    }
}
