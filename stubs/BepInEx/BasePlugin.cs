// Stand-in for BepInEx.Unity.IL2CPP.BasePlugin: a plugin gets its log source and its <GUID>.cfg config file when created.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta != null ? meta.GUID : GetType().Name;
            Log = new ManualLogSource(meta != null ? meta.Name : guid);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
        }

        public abstract void Load();

        public virtual bool Unload() { return false; }
    }
}
