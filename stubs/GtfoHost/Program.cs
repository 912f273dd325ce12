// Stand-in host for the BepInEx plugin: loads it as BepInEx does, plays the game's part and runs frames at about 60 a second, driven by typed commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using GTFO.API;
using SNetwork;
using UnityEngine;

namespace GtfoHost
{
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;
        private static readonly BlockingCollection<string> s_commands = new BlockingCollection<string>();
        private static int s_waitFrames;

        private static int Main(string[] args)
        {
            HostSettings settings;
            try
            {
                settings = HostSettings.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(HostSettings.Usage);
                return 2;
            }
            Console.Out.Flush();
            EngineHost.Log += line => Console.WriteLine("[Unity] " + line);
            Paths.SetGameRoot(settings.GameFolder);
            Console.WriteLine("[Host] game folder: " + Paths.GameRootPath);
            SNet.Setup(settings.Lookup, settings.Name, settings.Master);
            Console.WriteLine("[Host] local player: " + settings.Name + " (" + settings.Lookup + ")" + (settings.Master ? " master" : ""));

            string installed = PluginLoader.Install(settings);
            PluginLoader.Load(installed);
            GameLevel.Build();
            if (settings.Port > 0)
            {
                NetworkAPI.StartLoopback(settings.Port, settings.Peers);
                Console.WriteLine("[Host] listening on loopback port " + settings.Port + ", peers " + settings.Peers.Count);
            }
            Console.WriteLine("[Host] state " + GameStateManager.CurrentStateName);
            Console.WriteLine("[Host] ready");

            Thread reader = new Thread(ReadCommands) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Run();
            NetworkAPI.StopLoopback();
            Console.WriteLine("[Host] quit");
            Console.Out.Flush();
            return 0;
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) s_commands.Add(line);
            s_commands.Add("quit");
        }

        /// <summary>
        /// Unlike a Unity player, whose frame rate follows vsync or Application.targetFrameRate,
        /// frames here run on this one thread at a fixed 60 a second, with typed commands only
        /// between frames; a late frame resets the schedule instead of running extra frames to
        /// catch up.
        /// </summary>
        private static void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double next = 0;
            while (true)
            {
                string command;
                while (s_waitFrames == 0 && s_commands.TryTake(out command))
                {
                    if (!Execute(command.Trim())) return;
                }
                EngineHost.Frame(NetworkAPI.ReceivePending);
                if (s_waitFrames > 0) s_waitFrames--;
                next += FrameSeconds;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else next = clock.Elapsed.TotalSeconds;
            }
        }

        /// <summary>Runs one typed command; false ends the host.</summary>
        private static bool Execute(string line)
        {
            if (line.Length == 0) return true;
            Console.WriteLine("> " + line);
            string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit":
                        return false;
                    case "wait":
                        s_waitFrames = int.Parse(words[1]);
                        return true;
                    case "hold":
                        EngineHost.HoldKey(Key(words[1]), int.Parse(words[2]));
                        return true;
                    case "look":
                        GameLevel.Look(Number(words[1]), Number(words[2]));
                        return true;
                    case "door":
                        GameLevel.Door(words[1]);
                        return true;
                    case "state":
                        if (words.Length < 2)
                        {
                            Console.WriteLine("state " + GameStateManager.CurrentStateName);
                            return true;
                        }
                        // The change lands before the next frame, whose end also destroys what it let go.
                        eGameStateName old = GameStateManager.CurrentStateName;
                        GameStateManager.ChangeState((eGameStateName)Enum.Parse(typeof(eGameStateName), words[1], true));
                        Console.WriteLine("state " + old + " -> " + GameStateManager.CurrentStateName);
                        s_waitFrames = 1;
                        return true;
                    case "screen":
                        PrintScreen();
                        return true;
                    case "scene":
                        PrintScene();
                        return true;
                }
                // A key name is down for one frame and up in the next, so the same key typed twice is
                // two presses; the next command runs after both frames.
                EngineHost.PressKey(Key(words[0]));
                s_waitFrames = 2;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Host] bad command '" + line + "': " + ex.Message);
            }
            return true;
        }

        private static KeyCode Key(string name)
        {
            KeyCode key;
            if (!Enum.TryParse(name, true, out key) || !Enum.IsDefined(typeof(KeyCode), key)) throw new ArgumentException("unknown key " + name);
            return key;
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Vec(Vector3 v)
        {
            return "(" + v.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0.00", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0.00", CultureInfo.InvariantCulture) + ")";
        }

        private static void PrintScreen()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("--- screen (frame " + Time.frameCount + ", " + EngineHost.LastGui.Count + " items) ---");
            foreach (string item in EngineHost.LastGui) sb.AppendLine(item);
            sb.Append("--- end screen ---");
            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Lists the sprays: root objects named SprayDecal*, with their front renderer (on the root), the
        /// optional child renderer "Back", the front material's texture and, for GIFs, the animator's frame.
        /// </summary>
        private static void PrintScene()
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            foreach (GameObject root in EngineHost.Roots())
            {
                if (root == null || root.name == null || !root.name.StartsWith("SprayDecal", StringComparison.Ordinal)) continue;
                count++;
                Transform t = root.transform;
                sb.Append("spray ").Append(root.name);
                sb.Append(" pos=").Append(Vec(t.position));
                sb.Append(" normal=").Append(Vec(t.forward));
                sb.Append(" size=").Append(Vec(t.localScale));
                sb.Append(root.activeInHierarchy ? " active" : " inactive");
                Renderer front = root.GetComponent<MeshRenderer>();
                Texture2D texture = null;
                if (front != null && front.sharedMaterial != null) texture = front.sharedMaterial.mainTexture as Texture2D;
                sb.Append(" texture=").Append(texture != null ? texture.width + "x" + texture.height + " " + texture.format : "none");
                sb.Append(" front=").Append(front == null ? "none" : front.enabled ? "on" : "off");
                Transform backChild = t.Find("Back");
                Renderer back = backChild != null ? backChild.GetComponent<Renderer>() : null;
                sb.Append(" back=").Append(back == null ? "none" : back.enabled && backChild.gameObject.activeInHierarchy ? "on" : "off");
                sb.Append(" gif=").Append(GifFrame(root));
                sb.AppendLine();
            }
            Console.WriteLine("--- scene (" + count + " sprays) ---");
            Console.Write(sb.ToString());
            Console.WriteLine("--- end scene ---");
        }

        // The animator is the plugin's type, which the host knows only by name; its frame index is a private field.
        private static string GifFrame(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || behaviour.GetType().Name != "SprayGifAnimator") continue;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                object index = behaviour.GetType().GetField("m_index", flags)?.GetValue(behaviour);
                Array frames = behaviour.GetType().GetField("Frames", flags)?.GetValue(behaviour) as Array;
                return (index != null ? index.ToString() : "?") + "/" + (frames != null ? frames.Length : 0) + (behaviour.enabled ? "" : " (off)");
            }
            return "none";
        }
    }
}
