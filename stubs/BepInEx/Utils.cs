// Stand-in for the namespace BepInEx.Unity.IL2CPP.Utils, which the plugin names only in a using.
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
    }
}
