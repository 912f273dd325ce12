// Stand-in for the game's Il2CppScheduleOne.PlayerScripts: Player (save/load), PlayerCamera, PlayerMovement.
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour, ISaveable
    {
        public static Player Local;

        /// <summary>
        /// Files the player's save folder keeps besides its own.
        /// </summary>
        public Il2CppSystem.Collections.Generic.List<string> LocalExtraFiles { get; set; } = new Il2CppSystem.Collections.Generic.List<string>();

        public Loader Loader { get; } = new Loader();

        public string SaveFolderName { get; set; } = "Player_0";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            Local = this;
        }

        /// <summary>
        /// Writes Player.json into parentFolderPath/SaveFolderName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteData(string parentFolderPath)
        {
            var data = new PlayerData();
            data.Position = transform.position;
            ((ISaveable)this).WriteSubfile(parentFolderPath, "Player", data.ToJson());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(PlayerData data, string containerPath)
        {
            transform.position = data.Position;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public bool canLook = true;
        public bool mouseLocked = true;
        public bool DoFActive;
        public float yaw;
        public float pitch;

        public void SetDoFActive(bool active, float lerpTime)
        {
            DoFActive = active;
        }

        public void SetCanLook(bool c)
        {
            canLook = c;
        }

        public void LockMouse()
        {
            mouseLocked = true;
        }

        public void FreeMouse()
        {
            mouseLocked = false;
        }

        /// <summary>
        /// Turns the camera (degrees, pitch down positive) and keeps it there.
        /// </summary>
        public void Look(float newYaw, float newPitch)
        {
            yaw = newYaw;
            pitch = Mathf.Clamp(newPitch, -89f, 89f);
            transform.localRotation = Quaternion.Euler(pitch, yaw, 0);
        }

        private void Update()
        {
            // Mouse look: one axis unit turns one degree.
            if (canLook)
            {
                float x = Input.GetAxis("Mouse X");
                float y = Input.GetAxis("Mouse Y");
                if (x != 0 || y != 0)
                {
                    Look(yaw + x, pitch - y);
                }
            }
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove { get; set; } = true;
    }
}
