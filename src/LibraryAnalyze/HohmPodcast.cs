/*
 * Extracts three strings from a binary block read through a BinaryReader. Each string comes from a
 * chunk made of a length, a four-character tag (url , link, aurl), 12 skipped bytes and the text.
 * parse skips fixed gaps before the first two chunks, then passes over other chunks until it
 * reaches aurl, handing pech chunks to dump. The reader must start at the block and ends just past
 * the aurl text.
 */
using System;
using System.Text;
using System.IO;

namespace iTunesAnalyze.LibraryAnalyze
{
    public class HohmPodcast
    {
        private string _url = "";
        private string _link = "";
        private string _aurl = "";

        public HohmPodcast(string url, string link, string aurl)
        {
            _url = url;
            _link = link;
            _aurl = aurl;
        }


        /// <summary>
        /// Decodes with Encoding.Default, so the same bytes may give different text on machines
        /// whose default encoding differs.
        /// </summary>
        public static  string ToString(byte[] data)
        {
            return Encoding.Default.GetString(data);
        }

        public static HohmPodcast parse(BinaryReader reader, int length)
        {
            // The 92 bytes are skipped before the length check, so even when null is returned the
            // reader has already moved.
            reader.BaseStream.Seek(92, SeekOrigin.Current);
            length -= 92;
            if (length <= 0)
            {
                return null;
            }
            string url;
            string link;
            string aurl;
            // This length counts the chunk's own 8-byte length-and-tag header plus the 12 bytes
            // skipped below. For example, a length of 40 leaves 40 - 8 - 12 = 20 bytes of text.
            int prechunkLen = Util.GetInt32(reader);


            string type = Util.toString(Util.GetInt32(reader));
            prechunkLen -= 8;
            Util.assertEquals("url ", type);

            reader.BaseStream.Seek(4 + 8, SeekOrigin.Current);

            prechunkLen -= 12;

            byte[] buf = new byte[prechunkLen];

            buf = reader.ReadBytes(prechunkLen);
            url = ToString(buf);


            // Skips the 60 fixed bytes between the url text and the link chunk.
            reader.BaseStream.Seek(12 + 4 + 4 + 16 + 24, SeekOrigin.Current);

            // link
            prechunkLen = Util.GetInt32(reader);
            type = Util.toString(Util.GetInt32(reader));
            prechunkLen -= 8;
            Util.assertEquals("link", type);

            reader.BaseStream.Seek(4 + 8, SeekOrigin.Current);

            prechunkLen -= 12;

            buf = new byte[prechunkLen];

            buf = reader.ReadBytes(prechunkLen);
            link = ToString(buf);


            prechunkLen = Util.GetInt32(reader);
            type = Util.toString(Util.GetInt32(reader));

            prechunkLen -= 8;

            // Any chunk before aurl is consumed. A non-pech chunk is read past using its remaining
            // payload length; a pech chunk goes to dump with its length already reduced by 8.
            while(!"aurl".Equals(type)) 
            {
                if (type.Equals("pech"))
                {
                    dump(reader, prechunkLen);
                    
                }
                else
                {
                    buf = new byte[prechunkLen];

                    buf = reader.ReadBytes(prechunkLen);
                }

                prechunkLen = Util.GetInt32(reader);
                type = Util.toString(Util.GetInt32(reader));

                prechunkLen -= 8;

            }

            Util.assertEquals("aurl", type);

            reader.BaseStream.Seek(4 + 8, SeekOrigin.Current);
            prechunkLen -= 12;

            buf = new byte[prechunkLen];
            buf = reader.ReadBytes(prechunkLen);
            aurl = ToString(buf);
            return new HohmPodcast(url, link, aurl);
        }

        /// <summary>
        /// Skips 12 bytes and reads a 4-byte tag, taking 16 off length, then reads sub-chunks until
        /// length reaches zero. A pech sub-chunk passes the rest to ParseLibrary.HexDumpBytes and
        /// ends the loop. For example, length 100 becomes 84; a 30-byte sub-chunk then takes 8 for
        /// its header and 22 for its payload, leaving 54.
        /// </summary>
        public static void dump(BinaryReader reader, int length)
        {
            #region dump

            reader.BaseStream.Seek(4 + 4 + 4, SeekOrigin.Current);

            String type = Util.toString(Util.GetInt32(reader));
            length -= 16;
            while (length > 0)
            {
                int prechunkLen = Util.GetInt32(reader);
                type = Util.toString(Util.GetInt32(reader));
                length -= 8;

                if ("strt".Equals(type))
                {
                    // A strt sub-chunk consumes only its 8-byte header.
                    continue;
                }

                if (type.Equals("pech"))
                {
                    ParseLibrary.HexDumpBytes(reader, length);
                    length = 0;
                    
                }
                else
                {
                    prechunkLen -= 8;
                    reader.ReadBytes(prechunkLen);

                    length -= prechunkLen;
                }
            }

            #endregion
        }
    }
}
