// Stand-in for the game's Il2CppScheduleOne.GameInput: back input (Escape, right click) goes to Exit and its listeners.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public class GameInput : MonoBehaviour
    {
        public static GameInput Instance;

        public List<Action<ExitType>> exitListeners = new List<Action<ExitType>>();

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Exit(ExitType.Escape);
            }
            if (Input.GetMouseButtonDown(1))
            {
                Exit(ExitType.RightClick);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit(ExitType type)
        {
            Debug.Log("GameInput.Exit(" + type + ")");
            foreach (var listener in exitListeners.ToArray())
            {
                listener(type);
            }
        }
    }
}
