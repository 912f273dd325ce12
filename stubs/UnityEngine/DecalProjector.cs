// Stand-in for URP's UnityEngine.Rendering.Universal.DecalProjector (settings kept, nothing projected).
namespace UnityEngine.Rendering.Universal
{
    public partial class DecalProjector : Behaviour
    {
        // A private field in URP that Il2CppInterop exposes; the mod mirrors the decal through its x.
        public Vector2 m_UVScale = new Vector2(1f, 1f);

        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public float fadeFactor { get; set; } = 1f;
        public float startAngleFade { get; set; }
        public float endAngleFade { get; set; }
        public float drawDistance { get; set; }
        public float fadeScale { get; set; }
    }
}
