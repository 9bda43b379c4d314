/*
 * Appends each message with a millisecond timestamp to a file named by today's date under the
 * Personal folder's BELROREN.FENREREN.Book.Winform\Logs, creating the folder when needed.
 */
using System;
using System.IO;

namespace BELROREN.FENREREN.Book.Winform.Utils
{
    /// <summary>
    /// 运行日志，每天一个文件
    /// </summary>
    public static class Logger
    {
        static readonly object locker = new object();

        public static void WriteRunningLog(string message)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BELROREN.FENREREN.Book.Winform", "Logs");

            // Serialises writers within this process so appends do not collide.
            lock (locker)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
