/*
 * Decodes standard Base64 text using the alphabet in CHARS and '=' padding. Whitespace is removed,
 * the length must be a multiple of 4, and each group of four characters yields one to three bytes
 * depending on where padding starts.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace iTunesAnalyze.Util
{
    public class Base64Decode
    {
        public static string CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        public static char PAD = '=';
        /// <summary>
        /// Maps a character to its 6-bit value, which is its index in CHARS (0 to 63). Any other
        /// character throws, including '=' in a data position.
        /// </summary>
        static int val(char c)
        {
            int result = CHARS.IndexOf(c);
            if (result < 0)
            {
                throw new Exception("Bad Base64 character: " + c);
            }
            return result;
        }


        public static byte[] decode(string s)
        {
            s = Regex.Replace(s, "\\s+", "");
            char[] chars = s.ToCharArray();

            // A length not divisible by 4 throws an Exception with no message.
            if (chars.Length % 4 != 0)
            {
                throw new Exception();
            }
            MemoryStream os = new
            MemoryStream((chars.Length * 3 + 3) / 4);

            for (int i = 0; i < chars.Length; i += 4)
            {
                // '=' in the third slot yields one byte, '=' in the fourth slot yields two, and
                // otherwise three bytes are produced.
                if (chars[i + 2] == PAD)
                {
                    int b0 = val(chars[i]);
                    int b1 = val(chars[i + 1]);
                    byte xx = (byte)((b0 << 2) | ((b1 >> 4) & 0x3));

                    os.WriteByte(xx);
                }
                else if (chars[i + 3] == PAD)
                {
                    int b0 = val(chars[i]);
                    int b1 = val(chars[i + 1]);
                    int b2 = val(chars[i + 2]);
                    byte xx = (byte)((b0 << 2) | ((b1 >> 4) & 0x3));
                    byte yy = (byte)(((b1 << 4) & 0xf0) | ((b2 >> 2) & 0xf));


                    os.WriteByte(xx);
                    os.WriteByte(yy);
                }
                else
                {
                    // Four 6-bit values pack into 24 bits. For example, "////" gives 63 four times
                    // and the bytes 0xFF 0xFF 0xFF.
                    int b0 = val(chars[i]);
                    int b1 = val(chars[i + 1]);
                    int b2 = val(chars[i + 2]);
                    int b3 = val(chars[i + 3]);
                    byte xx = (byte)((b0 << 2) | ((b1 >> 4) & 0x3));
                    byte yy = (byte)(((b1 << 4) & 0xf0) | ((b2 >> 2) & 0xf));
                    byte zz = (byte)(((b2 << 6) & 0xc0) | b3);


                    os.WriteByte(xx);
                    os.WriteByte(yy);
                    os.WriteByte(zz);
                }
            }

            return os.ToArray();

        }
    }

}
