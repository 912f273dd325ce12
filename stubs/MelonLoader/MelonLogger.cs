// Stand-in for MelonLoader.MelonLogger: writes each line to the console.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        private static readonly object s_lock = new object();

        public static void Msg(string txt)
        {
            Write("Msg", txt);
        }

        public static void Warning(string txt)
        {
            Write("Warning", txt);
        }

        public static void Error(string txt)
        {
            Write("Error", txt);
        }

        /// <summary>
        /// This writes only the level and the text to the console, whereas MelonLoader's logger
        /// also adds the time and mod name and writes its log file.
        /// </summary>
        private static void Write(string level, string txt)
        {
            lock (s_lock)
            {
                Console.WriteLine("[" + level + "] " + txt);
            }
        }
    }
}
