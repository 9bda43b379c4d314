/*
 * Console host for the call assist. It reads the settings once, logs the recording manager in,
 * opens its device and wires a CallAiStream to print every event. A command loop then drives the
 * stream until input ends or "quit" is typed. At exit the stream is stopped before the device is
 * closed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace BELROREN.FENREREN.Pad.Edge {
    /// <summary>
    /// Logs in from Config\Settings.json, opens the phone box and runs the call assist, printing
    /// each of its events as one JSON line. Commands: on, off, select &lt;callSessionId&gt;, stop,
    /// calls, quit.
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            // The path is built from the application's base directory, not the working directory.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\Settings.json")));
            var recordings = new RecordingManager();
            recordings.Login((string)settings["baseUrl"], (string)settings["socketUrl"], (string)settings["token"], (string)settings["storeId"], (string)settings["deviceId"]);
            recordings.OpenDevice();
            var stream = new CallAiStream(recordings, e => Console.WriteLine(e.ToString(Formatting.None)));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                // With a limit of two parts, everything after the first word stays one argument,
                // which is trimmed again below.
                string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Empty input maps to "", which matches no case, so blank lines and unknown
                // commands are ignored.
                switch (words.Length > 0 ? words[0] : "") {
                    case "on": stream.SetEnabled(true); break;
                    case "off": stream.SetEnabled(false); break;
                    case "select": if (words.Length > 1) stream.Select(words[1].Trim()); break;
                    case "stop": stream.Stop(); break;
                    case "calls": foreach (JObject call in recordings.ActiveCalls()) Console.WriteLine(call.ToString(Formatting.None)); break;
                }
            }
            // Stop publishes the end event and cancels any running attempt before the device is
            // closed.
            stream.Stop();
            recordings.CloseDevice();
        }
    }
}
