// Stand-in for BepInEx.Logging.ManualLogSource: a named log source written to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        /// <summary>
        /// Writes straight to the console, while BepInEx passes log events to registered listeners.
        /// </summary>
        private void Write(string level, object data)
        {
            lock (s_lock)
            {
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
                Console.Out.Flush();
            }
        }
    }
}
