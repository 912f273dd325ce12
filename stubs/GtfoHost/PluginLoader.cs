// Does BepInEx's part for the host: installs the plugin into <game>/BepInEx/plugins, loads it by path, creates the [BepInPlugin] class and calls Load().
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace GtfoHost
{
    internal static class PluginLoader
    {
        private static readonly string[] s_nativeExtensions = { ".so", ".dll", ".dylib" };

        /// <summary>
        /// Copies the plugin's assembly (and its .pdb) and every native library beside it from the build
        /// folder into the plugin's folder, as a user installs the mod. Returns the installed assembly.
        /// </summary>
        internal static string Install(HostSettings settings)
        {
            string target = Path.Combine(Paths.PluginPath, settings.PluginFolderName);
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(Paths.ConfigPath);
            string assembly = Path.Combine(settings.PluginBuildFolder, "SprayPaint.dll");
            if (!File.Exists(assembly)) throw new FileNotFoundException("the plugin is not built: " + assembly);
            foreach (string file in Directory.GetFiles(settings.PluginBuildFolder))
            {
                string name = Path.GetFileName(file);
                bool plugin = name == "SprayPaint.dll" || name == "SprayPaint.pdb";
                if (!plugin && !IsNativeLibrary(file)) continue;
                File.Copy(file, Path.Combine(target, name), true);
            }
            return Path.Combine(target, "SprayPaint.dll");
        }

        private static bool IsNativeLibrary(string file)
        {
            string name = Path.GetFileName(file);
            bool ext = false;
            foreach (string e in s_nativeExtensions) if (name.EndsWith(e, StringComparison.OrdinalIgnoreCase) || name.Contains(e + ".")) ext = true;
            if (!ext) return false;
            try
            {
                AssemblyName.GetAssemblyName(file);
                return false;
            }
            catch (BadImageFormatException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Loads the assembly, finds the plugin class by its [BepInPlugin] attribute, creates it and calls Load().</summary>
        internal static BasePlugin Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "] from " + assemblyPath);
                BasePlugin plugin = (BasePlugin)Activator.CreateInstance(type);
                try
                {
                    plugin.Load();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Error  :   BepInEx] Error loading [" + meta.Name + "]: " + ex);
                }
                return plugin;
            }
            throw new InvalidOperationException("no [BepInPlugin] class in " + assemblyPath);
        }
    }
}
