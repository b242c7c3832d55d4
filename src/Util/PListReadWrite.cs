using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace iTunesAnalyze.Util
{
    public class PListReadWrite
    {
        /// <summary>
        /// Reads a property list whose root is a dictionary into plain .NET values.
        /// </summary>
        public static Dictionary<string, object> readPlist(string path)
        {
            return (Dictionary<string, object>)PropertyListParser.Parse(new FileInfo(path)).ToObject();
        }
    }
}
