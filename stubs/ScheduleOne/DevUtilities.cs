// Stand-in for the game's Il2CppScheduleOne.DevUtilities: ExitType and PlayerSingleton<T>.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public enum ExitType
    {
        RightClick,
        Escape
    }

    /// <summary>
    /// One per local player: the last to wake is the instance.
    /// </summary>
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T instance;

        public virtual void Awake()
        {
            instance = (T)this;
        }
    }
}
