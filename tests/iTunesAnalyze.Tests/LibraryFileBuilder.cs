using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace iTunesAnalyze.Tests
{
    /// <summary>
    /// Builds library files from records, big-endian, as ParseLibrary.drain reads them, and wraps
    /// them in the hdfm envelope with its own zlib and AES calls.
    /// </summary>
    internal static class LibraryFileBuilder
    {
        public const string CurrentVersion = "12.5.1.21";

        public const string TrailingPath = "C:\\Users\\me\\Music\\iTunes\\iTunes Media\\";

        public static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        public static byte[] Int(byte[] record, int offset, int value, int size = 4)
        {
            for (int i = 0; i < size; i++)
            {
                record[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
            }
            return record;
        }

        /// <summary>
        /// size bytes (length where 0): the tag, the header length and a third field.
        /// </summary>
        public static byte[] Record(string tag, int length, int third, int size = 0)
        {
            byte[] record = new byte[size == 0 ? length : size];
            Encoding.ASCII.GetBytes(tag).CopyTo(record, 0);
            Int(record, 4, length);
            return Int(record, 8, third);
        }

        public static byte[] Hdsm(int id)
        {
            return Int(Record("hdsm", 96, 0), 12, id);
        }

        public static byte[] Htlm(int count)
        {
            return Record("htlm", 92, count);
        }

        /// <summary>
        /// A track header whose fields are derived from its id; above 308 bytes it also holds the
        /// media fields and the album persistent id.
        /// </summary>
        public static byte[] Htim(int id, int length)
        {
            byte[] r = Record("htim", length, 0);
            Int(r, 16, id);
            Int(r, 32, 1000 + id);
            Int(r, 36, 5000000 + id);
            Int(r, 40, 200000 + id);
            Int(r, 54, 2000 + id, 2);
            Int(r, 58, 320, 2);
            Int(r, 60, 44100, 2);
            Int(r, 76, 10 + id);
            Int(r, 100, 2000 + id);
            r[108] = 80;
            Int(r, 120, 3000 + id);
            Encoding.ASCII.GetBytes("PID0000" + id).CopyTo(r, 128);
            if (length > 308)
            {
                r[233] = 1;
                Int(r, 264, 8);
                Encoding.ASCII.GetBytes("ALB0000" + id).CopyTo(r, 300);
            }
            return r;
        }

        /// <summary>
        /// A string record: 12 bytes with the encoding flag last, the text length, 8 zero bytes and
        /// the text (UTF-16BE for flag 1, else ASCII).
        /// </summary>
        public static byte[] Hohm(int type, string text, byte flag = 1)
        {
            byte[] t = flag == 1 ? Encoding.BigEndianUnicode.GetBytes(text) : Encoding.ASCII.GetBytes(text);
            byte[] r = Record("hohm", 24, 40 + t.Length, 40 + t.Length);
            Int(r, 12, type);
            r[27] = flag;
            Int(r, 28, t.Length);
            t.CopyTo(r, 40);
            return r;
        }

        public static byte[] HohmUrl(string url)
        {
            byte[] t = Encoding.BigEndianUnicode.GetBytes(url);
            byte[] r = Record("hohm", 24, 24 + t.Length, 24 + t.Length);
            Int(r, 12, 19);
            Int(r, 16, 1);
            t.CopyTo(r, 24);
            return r;
        }

        /// <summary>
        /// Smart criteria (101) or smart info (102): 8 zero bytes, then the data.
        /// </summary>
        public static byte[] HohmData(int type, byte[] data)
        {
            byte[] r = Record("hohm", 24, 24 + data.Length, 24 + data.Length);
            Int(r, 12, type);
            data.CopyTo(r, 24);
            return r;
        }

        /// <summary>
        /// A podcast record (103): 92 bytes, the url chunk, 60 bytes, the link chunk, a pech chunk
        /// (16 bytes, a strt header and a 12-byte chunk), then the aurl chunk.
        /// </summary>
        public static byte[] HohmPodcast(string url, string link, string aurl)
        {
            byte[] pech = Concat(Header(44, "pech"), new byte[16], Header(8, "strt"), Header(12, "data"), new byte[4]);
            byte[] payload = Concat(new byte[92], Chunk("url ", url), new byte[60], Chunk("link", link), pech, Chunk("aurl", aurl));
            byte[] r = Record("hohm", 24, 16 + payload.Length, 16 + payload.Length);
            Int(r, 12, 103);
            payload.CopyTo(r, 16);
            return r;
        }

        private static byte[] Header(int length, string tag)
        {
            return Concat(Int(new byte[4], 0, length), Encoding.ASCII.GetBytes(tag));
        }

        private static byte[] Chunk(string tag, string text)
        {
            return Concat(Header(20 + text.Length, tag), new byte[12], Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// A playlist header: master flag at 22, persistent id at 440, distinguished kind at 569.
        /// </summary>
        public static byte[] Hpim(int kind, bool master, int length = 580)
        {
            byte[] r = Record("hpim", length, 0);
            r[22] = (byte)(master ? 1 : 0);
            Encoding.ASCII.GetBytes("PLAYL" + kind.ToString("000")).CopyTo(r, 440);
            if (length > 569)
            {
                r[569] = (byte)kind;
            }
            return r;
        }

        public static byte[] Hptm(int trackId)
        {
            return Int(Record("hptm", 76, 76), 24, trackId);
        }

        public static byte[] Haim(string artworkId)
        {
            byte[] r = Record("haim", 88, 0);
            Encoding.ASCII.GetBytes(artworkId).CopyTo(r, 32);
            return r;
        }

        public static byte[] HdfmHeader(string version, int payloadLength)
        {
            byte[] r = Record("hdfm", 64, 64 + payloadLength);
            Int(r, 12, 0x20004);
            r[16] = (byte)version.Length;
            Encoding.ASCII.GetBytes(version).CopyTo(r, 17);
            return r;
        }

        /// <summary>
        /// Two tracks, the master playlist, the playlist keyed 204 (left out where with204 is
        /// false), the Music playlist and a user playlist "Mix", one podcast with its artwork, the
        /// end marker and the trailing path.
        /// </summary>
        public static byte[] SampleLibrary(bool with204 = true)
        {
            return Concat(
                HdfmHeader(CurrentVersion, 0),
                Hdsm(1),
                Htlm(2),
                Htim(1, 320),
                Hohm(2, "First Song"), Hohm(3, "First Album"), Hohm(4, "First Artist"), Hohm(5, "Rock"),
                Hohm(6, "MPEG audio file"), Hohm(13, "C:\\Music\\first.mp3"), Hohm(11, "file://localhost/C:/Music/first.mp3"),
                HohmUrl("http://example.com/first"), Hohm(37, "http://example.com/feed"), Hohm(23, "keyword"),
                Hohm(18, "subtitle"), Hohm(22, "summary", 2),
                Htim(2, 308),
                Hohm(2, "Second Song"), Hohm(3, "Second Album"), Hohm(4, "Second Artist"), Hohm(13, "C:\\Music\\second.mp3"),
                Hdsm(2),
                Record("hplm", 92, 4),
                Hpim(0, true), Hohm(100, "Library"), Hptm(1), Hptm(2),
                with204 ? Concat(Hpim(204, false), Hohm(100, "Recently Added"), Hptm(2)) : new byte[0],
                Hpim(4, false), Hohm(100, "Music"), Hptm(1), Hptm(2),
                Hpim(0, false), Hohm(100, "Mix"), HohmData(101, new byte[] { 1, 2, 3 }), HohmData(102, new byte[] { 4, 5 }),
                HohmPodcast("http://example.com/url", "http://example.com/link", "http://example.com/aurl"), Hptm(2),
                Hdsm(3),
                Haim("ARTWORK1"),
                Hohm(300, "Podcast Title"), Hohm(301, "Podcast Artist"), Hohm(305, "http://example.com/podcast"),
                Hohm(306, "App Title"), Hohm(400, "Author"),
                Hdsm(4),
                Encoding.GetEncoding("iso-8859-1").GetBytes(TrailingPath));
        }

        /// <summary>
        /// The file: the hdfm header, then the payload, compressed with zlib from version 10 on, and
        /// encrypted with AES-128 ECB over whole blocks of (from version 10 on) its first 102,400
        /// bytes.
        /// </summary>
        public static byte[] Envelope(byte[] payload, string version = CurrentVersion)
        {
            bool v10 = int.Parse(version.Split('.')[0]) >= 10;
            payload = payload.ToArray();
            if (v10)
            {
                MemoryStream zlib = new MemoryStream();
                zlib.Write(new byte[] { 0x78, 0x9C }, 0, 2);
                using (DeflateStream deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                {
                    deflate.Write(payload, 0, payload.Length);
                }
                int a = 1, b = 0;
                foreach (byte d in payload)
                {
                    a = (a + d) % 65521;
                    b = (b + a) % 65521;
                }
                zlib.Write(Int(new byte[4], 0, (b << 16) | a), 0, 4);
                payload = zlib.ToArray();
            }
            int n = v10 ? Math.Min(payload.Length, 102400) : payload.Length;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = Encoding.ASCII.GetBytes("BHUILuilfghuila3");
                aes.CreateEncryptor().TransformFinalBlock(payload, 0, n - n % 16).CopyTo(payload, 0);
            }
            return Concat(HdfmHeader(version, payload.Length), payload);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "itunesanalyze-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
