/*
 * Appends log entries to one file per day, named yyyyMMdd.log, in a Log folder under the
 * application's base directory. Each entry is a timestamp and title line, then the text, then a
 * blank line. Both SaveLog overloads go through Write, which serialises all writes with one static
 * lock.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 日志: 按天写入程序目录下 Log 文件夹里的文件
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private static readonly object locker = new object();

        private readonly string logDirectory = Path.Combine(AppContext.BaseDirectory, "Log");

        public void SaveLog(string title, Exception ex, string sql)
        {
            Write(title, ex + Environment.NewLine + "SQL: " + sql);
        }

        public void SaveLog(string title, string message)
        {
            Write(title, message);
        }

        private void Write(string title, string text)
        {
            lock (locker)
            {
                // Called on every write so the folder is made again if it was removed;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(Path.Combine(logDirectory, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + title + Environment.NewLine + text + Environment.NewLine + Environment.NewLine);
            }
        }
    }
}
