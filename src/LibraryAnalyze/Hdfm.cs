using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace iTunesAnalyze.LibraryAnalyze
{
    /// <summary>
    /// The library file's envelope: a big-endian hdfm header, then the payload, encrypted with
    /// AES-128 in ECB mode and, from version 10 on, compressed with zlib. fileData is the plain
    /// payload that ParseLibrary.drain walks.
    /// </summary>
    public class Hdfm
    {
        private static readonly byte[] KEY = Encoding.ASCII.GetBytes("BHUILuilfghuila3");

        // From version 10 on, only this many bytes at the start of the payload are encrypted.
        private const int MAX_CRYPT_SIZE = 102400;

        public byte[] fileData;

        private int headerLength;

        private int unknown;

        private string version;

        // The rest of the header after the version.
        private byte[] rest;

        public static Hdfm read(BinaryReader reader, long fileLength)
        {
            Util.assertEquals("hdfm", Util.toString(Util.GetInt32(reader)));

            Hdfm hdfm = readInline(reader, Util.GetInt32(reader), 8);

            byte[] payload = reader.ReadBytes((int)(fileLength - hdfm.headerLength));

            hdfm.fileData = hdfm.crypt(payload, false);

            if (hdfm.isCompressed())
            {
                using (DeflateStream inflater = new DeflateStream(new MemoryStream(hdfm.fileData, 2, hdfm.fileData.Length - 2), CompressionMode.Decompress))
                {
                    MemoryStream inflated = new MemoryStream();
                    inflater.CopyTo(inflated);
                    hdfm.fileData = inflated.ToArray();
                }
            }

            return hdfm;
        }

        /// <summary>
        /// Reads the fields that follow the tag and header length, leaving the reader length -
        /// consumed bytes further on.
        /// </summary>
        public static Hdfm readInline(BinaryReader reader, int length, int consumed)
        {
            long end = reader.BaseStream.Position + length - consumed;

            Hdfm hdfm = new Hdfm();
            hdfm.headerLength = length;

            Util.GetInt32(reader); // file length
            hdfm.unknown = Util.GetInt32(reader);
            hdfm.version = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
            hdfm.rest = reader.ReadBytes((int)(end - reader.BaseStream.Position));

            return hdfm;
        }

        /// <summary>
        /// Writes the header, with its file length brought up to date, then data, compressed and
        /// encrypted as read.
        /// </summary>
        public void write(BinaryWriter bw, byte[] data)
        {
            if (isCompressed())
            {
                MemoryStream compressed = new MemoryStream();
                compressed.WriteByte(0x78);
                compressed.WriteByte(0x9C);
                using (DeflateStream deflater = new DeflateStream(compressed, CompressionMode.Compress, true))
                {
                    deflater.Write(data, 0, data.Length);
                }
                compressed.Write(Util.GetBytes(adler32(data), 4), 0, 4);
                data = compressed.ToArray();
            }

            data = crypt(data, true);

            byte[] versionBytes = Encoding.ASCII.GetBytes(version);

            bw.Write(Encoding.ASCII.GetBytes("hdfm"));
            bw.Write(Util.GetBytes(headerLength, 4));
            bw.Write(Util.GetBytes(headerLength + data.Length, 4));
            bw.Write(Util.GetBytes(unknown, 4));
            bw.Write((byte)versionBytes.Length);
            bw.Write(versionBytes);
            bw.Write(rest);
            bw.Write(data);
        }

        private bool isCompressed()
        {
            return int.Parse(version.Split('.')[0]) >= 10;
        }

        private byte[] crypt(byte[] data, bool encrypt)
        {
            int length = isCompressed() ? Math.Min(data.Length, MAX_CRYPT_SIZE) : data.Length;
            length -= length % 16;

            using (Aes aes = Aes.Create())
            {
                aes.Key = KEY;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;

                ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                byte[] result = (byte[])data.Clone();
                transform.TransformBlock(data, 0, length, result, 0);
                return result;
            }
        }

        private static int adler32(byte[] data)
        {
            int a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
