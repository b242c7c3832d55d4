// Stand-in for the log helper ToolsHelper.SysLog.LogMessager that src/ calls; the real helper is
// not part of this project. Each call writes one line (time, type, message) to Trace.
using System;
using System.Diagnostics;

namespace ToolsHelper.SysLog
{
    public static class LogMessager
    {
        public enum LogMessageType
        {
            Info,
            Debug,
            Trace
        }

        public static void WriteInfo(string message)
        {
            Write(message, LogMessageType.Info);
        }

        public static void WriteDebug(string message)
        {
            Write(message, LogMessageType.Debug);
        }

        public static void Write(string message, LogMessageType type)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, type, message));
        }
    }
}
