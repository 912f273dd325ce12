// Stand-in for MelonLoader.MelonMod: the base class of a mod; the loader calls these hooks.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnUpdate()
        {
        }
    }
}
