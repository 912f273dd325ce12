// Settings of the GTFO host stand-in, read from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GtfoHost
{
    internal sealed class HostSettings
    {
        internal string GameFolder = Path.Combine(AppContext.BaseDirectory, "Game");
        internal string PluginBuildFolder = DefaultPluginBuildFolder();
        internal string PluginFolderName = "SprayPaint";
        internal ulong Lookup = 76561197960265729UL;
        internal string Name = "Player";
        internal int Port;
        internal bool Master;
        internal readonly List<KeyValuePair<ulong, int>> Peers = new List<KeyValuePair<ulong, int>>();

        internal const string Usage =
            "usage: dotnet GtfoHost.dll [--game <folder>] [--plugin <build folder>] [--plugin-folder <name>]\n" +
            "                           [--lookup <id>] [--name <nick>] [--port <port>] [--peers <id>:<port>,...] [--master]";

        internal static HostSettings Parse(string[] args)
        {
            HostSettings s = new HostSettings();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--master")
                {
                    s.Master = true;
                    continue;
                }
                if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + arg);
                string value = args[++i];
                switch (arg)
                {
                    case "--game": s.GameFolder = Path.GetFullPath(value); break;
                    case "--plugin": s.PluginBuildFolder = Path.GetFullPath(value); break;
                    case "--plugin-folder": s.PluginFolderName = value; break;
                    case "--lookup": s.Lookup = ulong.Parse(value); break;
                    case "--name": s.Name = value; break;
                    case "--port": s.Port = int.Parse(value); break;
                    case "--peers":
                        foreach (string part in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] pair = part.Split(':');
                            if (pair.Length != 2) throw new ArgumentException("a peer is <lookup>:<port>, not " + part);
                            s.Peers.Add(new KeyValuePair<ulong, int>(ulong.Parse(pair[0]), int.Parse(pair[1])));
                        }
                        break;
                    default: throw new ArgumentException("unknown setting " + arg);
                }
            }
            if (s.Peers.Count > 0 && s.Port <= 0) throw new ArgumentException("--peers needs --port");
            return s;
        }

        private static string DefaultPluginBuildFolder()
        {
            foreach (AssemblyMetadataAttribute meta in typeof(HostSettings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (meta.Key == "PluginBuildFolder") return Path.GetFullPath(meta.Value);
            }
            return AppContext.BaseDirectory;
        }
    }
}
