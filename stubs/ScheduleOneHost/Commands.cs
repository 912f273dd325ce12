// Stand-in for the player's hands: the typed commands of this host, and its dump of the scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace ScheduleOneHost
{
    internal static class Commands
    {
        /// <summary>
        /// Runs one typed line; returns the frames to run before the next line (an input, a tap, the
        /// phone or back, is followed by one frame), or -1 to quit.
        /// </summary>
        public static int Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return 0;
            }
            Console.WriteLine("> " + line.Trim());
            if ((words[0] == "look" || words[0] == "phone" || words[0] == "back") && PlayerSingleton<Phone>.instance == null)
            {
                Program.Log(words[0] + ": no player in scene " + Program.s_scene);
                return 0;
            }
            try
            {
                switch (words[0])
                {
                    case "quit":
                        return -1;
                    case "wait":
                        return int.Parse(words[1]);
                    case "mouse":
                        EngineHost.SetAxis("Mouse X", Number(words[1]));
                        EngineHost.SetAxis("Mouse Y", Number(words[2]));
                        return 1;
                    case "scroll":
                        EngineHost.SetAxis("Mouse ScrollWheel", Number(words[1]));
                        return 1;
                    case "hold":
                        EngineHost.HoldKey(Key(words[1]), int.Parse(words[2]));
                        return 1;
                    case "look":
                        PlayerSingleton<PlayerCamera>.instance.Look(Number(words[1]), Number(words[2]));
                        return 0;
                    case "click":
                        Click(line.Trim().Substring(6).Trim());
                        return 1;
                    case "phone":
                        GameScene.SetPhoneOpen(words[1] == "open");
                        return 1;
                    case "back":
                        GameInput.Instance.Exit(words[1] == "escape" ? ExitType.Escape : ExitType.RightClick);
                        return 1;
                    case "save":
                        Save(Path.GetFullPath(words[1]));
                        return 0;
                    case "load":
                        Load(Path.GetFullPath(words[1]));
                        return 0;
                    case "scene":
                        LoadScene(words[1]);
                        return 0;
                    case "dump":
                        Dump();
                        return 0;
                    default:
                        EngineHost.PressKey(Key(words[0]));
                        return 1;
                }
            }
            catch (Exception e)
            {
                Program.Log(words[0] + ": " + e.Message);
                return 0;
            }
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static KeyCode Key(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) || char.IsDigit(name[0]))
            {
                throw new ArgumentException("unknown command or key '" + name + "'");
            }
            return key;
        }

        /// <summary>
        /// Leaves the scene (every object not kept is destroyed), builds the new one and tells the mod.
        /// </summary>
        public static void LoadScene(string name)
        {
            EngineHost.LoadScene(name);
            if (name == "Main")
            {
                GameScene.BuildMain();
            }
            Program.s_scene = name;
            int buildIndex = name == "Menu" ? 0 : name == "Main" ? 1 : -1;
            Program.Log("scene " + name + " loaded");
            if (MelonHost.s_mod != null)
            {
                MelonHost.Call(() => MelonHost.s_mod.OnSceneWasLoaded(buildIndex, name));
            }
        }

        /// <summary>
        /// A tap: runs the onClick of the active button with that name, or with that label.
        /// </summary>
        private static void Click(string target)
        {
            var buttons = new List<Button>();
            foreach (GameObject root in EngineHost.Roots())
            {
                buttons.AddRange(root.GetComponentsInChildren<Button>());
            }
            Button button = buttons.FirstOrDefault(b => b.gameObject.name == target)
                ?? buttons.FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text == target));
            if (button == null)
            {
                Program.Log("click: no active button '" + target + "'");
                return;
            }
            button.onClick.Invoke();
        }

        private static void Save(string folder)
        {
            if (Player.Local == null)
            {
                Program.Log("save: no player in this scene");
                return;
            }
            Player.Local.WriteData(folder);
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            Program.Log("saved " + folder + ": " + string.Join(", ", files.Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))));
        }

        /// <summary>
        /// As loading a save from the main menu: LoadManager.StartGame, scene Main, then the player
        /// loads from its folder.
        /// </summary>
        private static void Load(string folder)
        {
            if (Program.s_scene != "Menu")
            {
                LoadScene("Menu");
            }
            LoadManager.Instance.StartGame(new SaveInfo(folder), false, true);
            LoadScene("Main");
            var player = Player.Local;
            string containerPath = Path.Combine(folder, player.SaveFolderName);
            var data = player.Loader.TryLoadFile(containerPath, "Player", out string json) ? PlayerData.FromJson(json) : new PlayerData();
            player.Load(data, containerPath);
        }

        private static void Dump()
        {
            var sb = new StringBuilder();
            sb.AppendLine("[host] dump (scene " + Program.s_scene + ")");
            foreach (GameObject root in EngineHost.Roots())
            {
                Dump(root, 1, sb);
            }
            sb.Append("[host] end of dump");
            Console.WriteLine(sb.ToString());
        }

        private static void Dump(GameObject go, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(go.name);
            if (!go.activeSelf)
            {
                sb.Append(" (inactive)");
            }
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null)
            {
                sb.Append(canvas.enabled ? " canvas=on" : " canvas=off");
            }
            if (go.GetComponent<Button>() != null)
            {
                sb.Append(" button");
            }
            var text = go.GetComponent<Text>();
            if (text != null)
            {
                sb.Append(" text=\"").Append(text.text).Append('"');
            }
            var player = go.GetComponent<Player>();
            if (player != null)
            {
                sb.Append(" extraFiles=[").Append(string.Join(",", player.LocalExtraFiles)).Append(']');
            }
            var camera = go.GetComponent<PlayerCamera>();
            if (camera != null)
            {
                sb.Append(" look=(").Append(F(camera.yaw)).Append(", ").Append(F(camera.pitch)).Append(") canLook=").Append(camera.canLook)
                    .Append(camera.mouseLocked ? " mouse=locked" : " mouse=free");
            }
            var movement = go.GetComponent<PlayerMovement>();
            if (movement != null)
            {
                sb.Append(" canMove=").Append(movement.CanMove);
            }
            var phone = go.GetComponent<Phone>();
            if (phone != null)
            {
                sb.Append(" open=").Append(phone.IsOpen);
            }
            var decal = go.GetComponent<DecalProjector>();
            if (decal != null)
            {
                Transform t = go.transform;
                sb.Append(" decal material=").Append(decal.material == null ? "null" : decal.material.name)
                    .Append(" pos=").Append(V(t.position.x, t.position.y, t.position.z))
                    .Append(" rot=").Append(V(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w))
                    .Append(" size=").Append(V(decal.size.x, decal.size.y, decal.size.z))
                    .Append(" uv=").Append(V(decal.m_UVScale.x, decal.m_UVScale.y));
            }
            sb.AppendLine();
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Dump(go.transform.GetChild(i).gameObject, depth + 1, sb);
            }
        }

        private static string F(float value)
        {
            string text = value.ToString("0.000", CultureInfo.InvariantCulture);
            return text == "-0.000" ? "0.000" : text;
        }

        private static string V(params float[] values)
        {
            return "(" + string.Join(", ", values.Select(F)) + ")";
        }
    }
}
