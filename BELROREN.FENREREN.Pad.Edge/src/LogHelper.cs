using System;
using System.IO;

namespace BELROREN.FENREREN.Pad.Edge {
    /// <summary>
    /// Appends timestamped lines to a daily log file in the Pad.Edge folder under Personal.
    /// </summary>
    public static class LogHelper {
        private static readonly object gate = new object();
        public static void Log(string message) {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BELROREN.FENREREN.Pad.Edge", "Logs");
            lock (gate) { Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine); }
        }
    }
}
