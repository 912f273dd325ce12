// Stand-in for the game's Il2CppScheduleOne.Persistence: ISaveable subfiles, Loader, PlayerData, LoadManager, SaveInfo.
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    public interface ISaveable
    {
        string SaveFolderName { get; }

        /// <summary>
        /// Writes parentPath/SaveFolderName/localPath_NoExtensions.json and returns its path.
        /// </summary>
        string WriteSubfile(string parentPath, string localPath_NoExtensions, string contents)
        {
            string folder = Path.Combine(parentPath, SaveFolderName);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, localPath_NoExtensions + ".json");
            File.WriteAllText(path, contents);
            return path;
        }
    }

    public class SaveInfo
    {
        public string SavePath;

        public SaveInfo(string savePath)
        {
            SavePath = savePath;
        }
    }

    public class LoadManager
    {
        public static LoadManager Instance = new LoadManager();

        public SaveInfo ActiveSaveInfo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSaveBackup = true)
        {
            ActiveSaveInfo = info;
            Debug.Log("Starting game: " + info.SavePath);
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public class Loader
    {
        /// <summary>
        /// Reads parentPath/fileName.json; false when it is missing.
        /// </summary>
        public bool TryLoadFile(string parentPath, string fileName, out string contents)
        {
            string path = Path.Combine(parentPath, fileName + ".json");
            if (!File.Exists(path))
            {
                contents = null;
                return false;
            }
            contents = File.ReadAllText(path);
            return true;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class PlayerData
    {
        public Vector3 Position;

        public string ToJson()
        {
            return string.Format(CultureInfo.InvariantCulture, "{{\"Position\":[{0},{1},{2}]}}", Position.x, Position.y, Position.z);
        }

        /// <summary>
        /// Reads what ToJson writes; anything else gives the default.
        /// </summary>
        public static PlayerData FromJson(string json)
        {
            var data = new PlayerData();
            try
            {
                int start = json.IndexOf('[') + 1;
                string[] parts = json.Substring(start, json.IndexOf(']') - start).Split(',');
                data.Position = new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
            }
            catch { }
            return data;
        }
    }
}
