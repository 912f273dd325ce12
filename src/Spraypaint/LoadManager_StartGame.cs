using HarmonyLib;
using MelonLoader;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


namespace Spraypaint
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.LoadManager))]
    class LoadManager_StartGame
    {
        [HarmonyPatch("StartGame"), HarmonyPostfix]
        private static void StartGame(Il2CppScheduleOne.Persistence.SaveInfo info, bool allowLoadStacking, Il2CppScheduleOne.Persistence.LoadManager __instance)
        {

            // Runs after StartGame as a postfix, so the path points at the save being started;
            // loading only happens later, once SprayApp counts deferredLoadCountdown down.
            SprayApp.loadPath = System.IO.Path.Combine(info.SavePath, "sprays.dat");
            SprayApp.deferredLoadCountdown = 10;

            if (!System.IO.File.Exists(SprayApp.loadPath))
            {
                SprayApp.loadPath = "";//Perhaps the save has been bought from the distribution centre. Don't load anything to prevent info leaking between saves.
                // -1 switches the deferred load off, so a missing file loads nothing.
                SprayApp.deferredLoadCountdown = -1;
                return;
            }


        }
    }
}
