using System;
using System.IO;
using System.Text;

namespace iTunesAnalyze.LibraryAnalyze
{
    /// <summary>
    /// Big-endian reading and writing of the library file's fields, and its tag helpers.
    /// </summary>
    public static class Util
    {
        public static int GetInt32(BinaryReader reader)
        {
            return GetInt32(reader.ReadBytes(4));
        }

        /// <summary>
        /// One to four bytes, most significant first.
        /// </summary>
        public static int GetInt32(byte[] bytes)
        {
            int value = 0;
            foreach (byte b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// Two bytes read as an unsigned number.
        /// </summary>
        public static int GetShort(BinaryReader reader)
        {
            return GetInt32(reader.ReadBytes(2));
        }

        /// <summary>
        /// The lowest count bytes of value, most significant first.
        /// </summary>
        public static byte[] GetBytes(int value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--)
            {
                bytes[i] = (byte)value;
                value >>= 8;
            }
            return bytes;
        }

        /// <summary>
        /// The four-letter tag that a record starts with.
        /// </summary>
        public static string toString(int tag)
        {
            return Encoding.GetEncoding("iso-8859-1").GetString(GetBytes(tag, 4));
        }

        public static void assertEquals(string expected, string actual)
        {
            if (expected != actual)
            {
                throw new IOException(string.Format("Expected {0}, was {1}", expected, actual));
            }
        }

        public static string ByteToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        /// <summary>
        /// Whether a tag is four lower-case letters.
        /// </summary>
        public static bool isIdentifier(string tag)
        {
            if (tag.Length != 4)
            {
                return false;
            }
            foreach (char c in tag)
            {
                if (c < 'a' || c > 'z')
                {
                    return false;
                }
            }
            return true;
        }

        public static string pidToString(byte[] pid)
        {
            return ByteToHexString(pid);
        }
    }
}
