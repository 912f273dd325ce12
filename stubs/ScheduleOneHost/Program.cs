// Stand-in host for the game (Il2CppScheduleOne) with MelonLoader: loads the mod, builds the game's objects, runs frames and typed commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace ScheduleOneHost
{
    public static class Program
    {
        private const double FRAME_MS = 1000.0 / 60.0;

        public static string s_scene = "";

        private static readonly BlockingCollection<string> s_commands = new BlockingCollection<string>();

        public static void Log(string text)
        {
            Console.WriteLine("[host] " + text);
        }

        /// <summary>
        /// Options: --userdata DIR (the UserData folder; spray images go in DIR/Spraypaint),
        /// --scene NAME (the first scene, default Main).
        /// </summary>
        public static int Main(string[] args)
        {
            string firstScene = "Main";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--userdata")
                {
                    MelonEnvironment.UserDataDirectory = Path.GetFullPath(args[i + 1]);
                }
                else if (args[i] == "--scene")
                {
                    firstScene = args[i + 1];
                }
                else
                {
                    Console.Error.WriteLine("usage: ScheduleOneHost [--userdata DIR] [--scene NAME]");
                    return 2;
                }
            }
            EngineHost.Log += text => Console.WriteLine(text);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            Log("UserData: " + MelonEnvironment.UserDataDirectory);

            MelonHost.Load(Path.Combine(AppContext.BaseDirectory, "Spraypaint.dll"));

            // An asset of the game's UI that the mod looks up by name.
            var rounded = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            rounded.name = "Rectangle_RoundedEdges";

            Commands.LoadScene(firstScene);

            var reader = new Thread(ReadCommands) { IsBackground = true };
            reader.Start();

            var watch = Stopwatch.StartNew();
            long frames = 0;
            int pending = 0;
            while (true)
            {
                while (pending == 0 && s_commands.TryTake(out string line))
                {
                    pending = Commands.Run(line);
                    if (pending < 0)
                    {
                        return 0;
                    }
                }
                EngineHost.Frame(Update);
                if (pending > 0)
                {
                    pending--;
                }
                frames++;
                double ahead = frames * FRAME_MS - watch.Elapsed.TotalMilliseconds;
                if (ahead > 0)
                {
                    Thread.Sleep((int)ahead);
                }
            }
        }

        private static void Update()
        {
            if (MelonHost.s_mod != null)
            {
                MelonHost.Call(MelonHost.s_mod.OnUpdate);
            }
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                s_commands.Add(line);
            }
            s_commands.Add("quit");
        }
    }
}
