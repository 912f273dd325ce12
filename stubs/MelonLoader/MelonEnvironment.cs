// Stand-in for MelonLoader.Utils.MelonEnvironment: the UserData folder (a setting; default UserData beside the host).
using System;
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory = Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
