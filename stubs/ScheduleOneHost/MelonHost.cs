// Stand-in for MelonLoader's loading of a mod: MelonInfo, Harmony PatchAll with [HarmonyWrapSafe], the MelonMod hooks.
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader;

namespace ScheduleOneHost
{
    internal static class MelonHost
    {
        public static MelonMod s_mod;

        /// <summary>
        /// Loads the mod assembly, applies its patches and creates the MelonMod that MelonInfo names;
        /// false when the assembly has no MelonInfo.
        /// </summary>
        public static bool Load(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                MelonLogger.Error("No MelonInfo attribute in " + Path.GetFileName(path) + "; not loaded.");
                return false;
            }
            MelonLogger.Msg("Loading melon " + info.Name + " v" + info.Version + " by " + info.Author);

            var harmony = new Harmony(info.Name);
            var finalizer = new HarmonyMethod(typeof(MelonHost).GetMethod(nameof(WrapSafeFinalizer), BindingFlags.Static | BindingFlags.NonPublic));
            // Wrapped first, so the patched methods call the wrapped patch.
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                foreach (MethodInfo method in type.GetMethods(AccessTools.allDeclared))
                {
                    if (method.GetCustomAttribute<HarmonyWrapSafe>() != null)
                    {
                        harmony.Patch(method, finalizer: finalizer);
                    }
                }
            }
            harmony.PatchAll(assembly);
            foreach (MethodBase method in harmony.GetPatchedMethods())
            {
                Patches patches = Harmony.GetPatchInfo(method);
                string kinds = (patches.Prefixes.Count > 0 ? " prefix" : "") + (patches.Postfixes.Count > 0 ? " postfix" : "") + (patches.Finalizers.Count > 0 ? " wrap-safe" : "");
                MelonLogger.Msg("Patched " + method.DeclaringType.FullName + "." + method.Name + ":" + kinds);
            }

            s_mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Call(() => s_mod.OnInitializeMelon());
            return true;
        }

        /// <summary>
        /// Runs a mod hook; an exception is logged, as MelonLoader does, and the game goes on.
        /// </summary>
        public static void Call(Action hook)
        {
            try
            {
                hook();
            }
            catch (Exception e)
            {
                MelonLogger.Error(e.ToString());
            }
        }

        private static Exception WrapSafeFinalizer(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null)
            {
                MelonLogger.Error("Exception in wrap-safe patch " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name + ": " + __exception);
            }
            return null;
        }
    }
}
