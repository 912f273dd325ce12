/*
 * Adds a spray-paint app to the game. Loading "Main" sets sprayAppShouldExist, and loading any
 * other scene clears it. While the flag is set, OnUpdate builds the shared SprayApp.instance once
 * an "AppIcons" object exists and runs its Update every frame; when the flag is clear, it cleans
 * the app up. Player patches list a "Spraypaint" extra file, write SprayApp.sprayList to it as
 * JSON on save, and pass the parsed list to SprayApp.LoadSaveData on load. A GameInput.Exit prefix
 * lets a live app decide whether an exit goes through.
 */
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(Spraypaint.SpraypaintMod), "Spraypaint", "1.0.0", "TalnoLio")]

namespace Spraypaint
{
    public class SpraypaintMod : MelonMod
    {
        /// <summary>
        /// Counts the updates left before the next creation attempt; 0 makes the first update after
        /// a reset try at once. Trace: 0 is decremented to -1, the attempt runs and the counter
        /// becomes 60, so later attempts fall on every 60th update while AppIcons is missing.
        /// </summary>
        public static int retryAppCreateDelay = 0;
        public static bool sprayAppShouldExist = false;

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("TalnoLio's Spraypaint initializing.");
            Harmony harmony = new Harmony("com.talnolio.spraypaint");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Any scene other than "Main" tears the app down and zeroes the countdown, so the next
            // "Main" load tries to create the app on its first update.
            if (sceneName != "Main")
            {
                SprayApp.Cleanup();
                retryAppCreateDelay = 0;
                sprayAppShouldExist = false;
            }
            else
            {
                sprayAppShouldExist = true;
            }
        }

        public override void OnUpdate()
        {
            if(sprayAppShouldExist)
            {
                if(SprayApp.instance == null)
                {
                    if (--retryAppCreateDelay <= 0)
                    {
                        retryAppCreateDelay = 60;
                        if(GameObject.Find("AppIcons") != null)
                        {
                            CreateApp();
                        }
                    }
                }
                // This is a separate check rather than an else, so an app created just above gets
                // its first Update in the same frame.
                if(SprayApp.instance != null)
                {
                    SprayApp.instance.Update();
                }
            }
            else
            {
                if(SprayApp.instance != null)
                {
                    SprayApp.Cleanup();
                }
            }
        }

        private static void CreateApp()
        {
            SprayApp.instance = new SprayApp();
            SprayApp.instance.Create();
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.Player))]
    static class PlayerPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPrefix]
        public static void Awake(Il2CppScheduleOne.PlayerScripts.Player __instance)
        {
            // The check keeps "Spraypaint" in LocalExtraFiles only once, however often this prefix
            // runs for the same player.
            if(__instance.LocalExtraFiles.Contains("Spraypaint"))
            {
                return;
            }
            __instance.LocalExtraFiles.Add("Spraypaint");
        }

        /// <summary>
        /// Runs after the game's own WriteData and adds a "Spraypaint" subfile in the same parent
        /// folder; HarmonyWrapSafe makes Harmony catch and log an exception here instead of letting
        /// it reach the game's save.
        /// </summary>
        [HarmonyPatch("WriteData")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        public static void WriteData(Il2CppScheduleOne.PlayerScripts.Player __instance,  string parentFolderPath)
        {
            MelonLoader.MelonLogger.Msg("Saving spraypaints.");
            String output = SaveLoad.GetSaveString();
            __instance.Cast<Il2CppScheduleOne.Persistence.ISaveable>().WriteSubfile(parentFolderPath, "Spraypaint", output);
        }

        [HarmonyPatch("Load", new Type[] { typeof(Il2CppScheduleOne.Persistence.Datas.PlayerData), typeof(string) })]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        public static void Load(Il2CppScheduleOne.PlayerScripts.Player __instance, Il2CppScheduleOne.Persistence.Datas.PlayerData data,  string containerPath)
        {
            MelonLoader.MelonLogger.Msg("Loading sprays.");
            string content;
            // When the container has no "Spraypaint" file, LoadSaveData is never called and the
            // sprays already in SprayApp stay as they are.
            if(!__instance.Loader.TryLoadFile(containerPath, "Spraypaint", out content))
            {
                MelonLoader.MelonLogger.Msg("  No sprays found.");
                return;
            }
            try
            {
                SaveLoad.LoadString(content);
            }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Error("Exception loading spraypaint data: " + e.ToString());
            }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.GameInput))]
    class GameInput_Exit
    {
        /// <summary>
        /// Returning false skips the game's Exit, so while the app exists its handleBackButton
        /// decides whether the exit goes ahead; with no app the game's Exit runs as usual.
        /// </summary>
        [HarmonyPatch(nameof(Il2CppScheduleOne.GameInput.Exit))]
        [HarmonyPrefix]
        static bool Exit(Il2CppScheduleOne.DevUtilities.ExitType type, Il2CppScheduleOne.GameInput __instance)
        {
            if(SprayApp.instance != null)
                return SprayApp.instance.handleBackButton();
            return true;
        }
    }

    public class SpraySaveData
    {
        public string sprayName;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public bool mirror;
    }

    class SaveLoad
    {
        public static void LoadString(string contents)
        {
            SprayApp.LoadSaveData(SimpleJson.FromJson<List<SpraySaveData>>(contents));
        }

        public static string GetSaveString()
        {
            MelonLoader.MelonLogger.Msg("Saving spraypaints.");
            var writeData = new List<SpraySaveData>();
            foreach (GameObject spray in SprayApp.sprayList)
            {
                DecalProjector projector = spray.GetComponent<DecalProjector>();

                SpraySaveData data = new SpraySaveData();
                data.position = spray.transform.position;
                data.rotation = spray.transform.rotation;
                data.scale = projector.size;
                // Mirroring is stored as a negative horizontal UV scale, so an m_UVScale of (-1,
                // 1) saves mirror = true and (1, 1) saves false; scale above is the projector's
                // size, not the transform's scale.
                data.mirror = projector.m_UVScale.x < 0;
                data.sprayName = projector.material.name;

                writeData.Add(data);
            }
            return SimpleJson.ToJson(writeData);
        }
    }
}
