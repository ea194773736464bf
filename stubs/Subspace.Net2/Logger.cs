// Stand-in for the Subspace.Net2 library, written from Central's calls: named logs, each a file or a
// writer with a detail string of the level letters it takes (D debug, I information, W warning, E error).
using System;
using System.Collections.Generic;
using System.IO;

namespace Subspace.Net2.Logging
{
    /// <summary>
    /// Log writes one line (time, level letter, source and text) with a flush to each open log
    /// whose detail holds that letter, and only while LoggingEnabled is set; CloseLog disposes only
    /// writers opened from a file name.
    /// </summary>
    public static class Logger
    {
        private class OpenedLog
        {
            public TextWriter Writer;
            public string Detail;
            public bool OwnsWriter;
        }

        private static Dictionary<string, OpenedLog> logs = new Dictionary<string, OpenedLog>();

        public static bool LoggingEnabled;

        public static void OpenLog(string name, string fileName, string detail)
        {
            Open(name, new OpenedLog { Writer = new StreamWriter(fileName, true), Detail = detail, OwnsWriter = true });
        }

        public static void OpenLog(string name, TextWriter writer, string detail)
        {
            Open(name, new OpenedLog { Writer = writer, Detail = detail });
        }

        private static void Open(string name, OpenedLog log)
        {
            lock (logs)
            {
                logs[name] = log;
            }
        }

        public static void CloseLog(string name)
        {
            OpenedLog log;
            lock (logs)
            {
                if (!logs.Remove(name, out log))
                {
                    return;
                }
            }

            lock (log.Writer)
            {
                log.Writer.Flush();
                if (log.OwnsWriter)
                {
                    log.Writer.Dispose();
                }
            }
        }

        public static void Log(char level, string source, string format, params object[] args)
        {
            if (!LoggingEnabled)
            {
                return;
            }

            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, source, String.Format(format, args));

            lock (logs)
            {
                foreach (OpenedLog log in logs.Values)
                {
                    if (log.Detail.IndexOf(level) >= 0)
                    {
                        lock (log.Writer)
                        {
                            log.Writer.WriteLine(line);
                            log.Writer.Flush();
                        }
                    }
                }
            }
        }
    }
}
