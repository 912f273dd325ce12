using BepInEx.Configuration;
using StbImageSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace SprayPaint;

/// <summary>
/// Builds, keeps and removes the spray decals, and owns the static image, preview, material and
/// shape caches they draw from. Every member runs on the main thread except the preview and static
/// BC7 workers it starts. Nothing here creates engine objects before first use, since some members
/// already run inside the plugin's Load.
/// </summary>
internal static class SprayDecalFactory
{
    /// <summary>
    /// Result of DetectImageFormat; Unknown covers empty paths, missing or unreadable files and any
    /// header that matches none of the three signatures.
    /// </summary>
    internal enum SprayImageFormat { Unknown, Png, Jpeg, Gif }

    /// <summary>
    /// One placed spray. Sender 0 is local; Source is the surface it was sprayed on (local only).
    /// </summary>
    private sealed class Decal
    {
        /// <summary>
        /// The quad's GameObject; DestroyDecal sets it to null, and the engine's null check also
        /// turns true once a scene load destroys it, so every loop skips such decals and
        /// UpdateLifetimes removes them.
        /// </summary>
        internal GameObject Root;
        /// <summary>
        /// The front renderer sits on Root itself; the back sits on a child turned 180 degrees.
        /// Both share Material, and ApplyRenderers decides whether the back is shown.
        /// </summary>
        internal MeshRenderer Front;
        internal MeshRenderer Back;
        /// <summary>
        /// Only GIF decals have one; it is given either the frame arrays or, while frames are
        /// pending, the image name to poll.
        /// </summary>
        internal SprayGifAnimator Animator;
        /// <summary>
        /// Shared with every other decal of the same CachedMaterial key, so setting mainTexture on
        /// it changes all of them at once.
        /// </summary>
        internal Material Material;
        /// <summary>
        /// The texture the decal currently shows; IsTextureInUse and CollectGifTextures look at it
        /// before any texture is destroyed.
        /// </summary>
        internal Texture2D Texture;
        /// <summary>
        /// The sanitized file name, or empty for a solid-colour shape; every comparison against it
        /// ignores case.
        /// </summary>
        internal string Image;
        internal bool IsGif;
        /// <summary>
        /// True while a GIF decal has no frames yet; ApplyRenderers keeps the decal hidden, and
        /// UpdateVisibility retries installing frames.
        /// </summary>
        internal bool GifPending;
        /// <summary>
        /// Set when a static decal spawns before its texture exists; PutTexture clears it and shows
        /// the decal.
        /// </summary>
        internal bool WaitingTexture;
        /// <summary>
        /// Set once at spawn from normal.y against FloorDot; only WantsBackFace reads it.
        /// </summary>
        internal bool Floor;
        internal ulong Sender;
        /// <summary>
        /// Unscaled time at spawn, so lifetimes keep running while the game is paused or slowed.
        /// </summary>
        internal float SpawnTime;
        /// <summary>
        /// The hit point before the offset along the normal; overlap tests, distance scaling,
        /// culling and the remote GIF sort all measure from it.
        /// </summary>
        internal Vector3 Position;
        internal Vector3 Normal;
        internal float Size;
        /// <summary>
        /// Width over height; stays 1 until a texture or the first GIF frame sets it, so a waiting
        /// decal is square.
        /// </summary>
        internal float Aspect = 1f;
        /// <summary>
        /// Factor from UpdateVisibility, multiplied into the quad's local scale by ApplyScale.
        /// </summary>
        internal float DistanceScale = 1f;
        internal Transform Source;
        internal bool HasSource;
        /// <summary>
        /// Snapshot of the source surface at spawn, compared by UpdateAttachments to detect
        /// movement.
        /// </summary>
        internal Vector3 SourcePosition;
        internal Quaternion SourceRotation;
        /// <summary>
        /// Set for senders whose decals are hidden; hidden decals also take no slot in the remote
        /// GIF budget.
        /// </summary>
        internal bool Hidden;
        /// <summary>
        /// Set by UpdateVisibility when the decal lies beyond the cull distance.
        /// </summary>
        internal bool Culled;
        /// <summary>
        /// Set by UpdateRemoteGifBudget; it only disables the animator, so the decal stays visible
        /// on its current frame.
        /// </summary>
        internal bool Frozen;
    }

    /// <summary>
    /// Records the full path handed to GifDecoder and an estimate of its frame textures' bytes,
    /// which TrimCaches sums against the GIF memory budget.
    /// </summary>
    private sealed class GifEntry
    {
        internal string Path;
        internal long Bytes;
    }

    /// <summary>
    /// Indices 0 to 6 are the shape codes that ShapeTexture and InShape take; the array length also
    /// bounds a shape byte received from a remote packet.
    /// </summary>
    private static readonly string[] s_shapeNames = { "Rectangle", "Circle", "Triangle", "Diamond", "Star", "Arrow", "Cross" };
    /// <summary>
    /// Side in pixels of each generated shape mask.
    /// </summary>
    private const int ShapeTextureSize = 128;
    /// <summary>
    /// Longest side in pixels of a static thumbnail, passed to Fit by QueueStaticPreview.
    /// </summary>
    private const int PreviewSize = 128;
    /// <summary>
    /// A normal whose y is at least this counts as a floor (GroundSingleSided); floors and
    /// ceilings (|y| at least this) are the surfaces OrientToView turns.
    /// </summary>
    private const float FloorDot = 0.7f;

    /// <summary>
    /// Kept in spawn order, oldest first; EnforceLimits and UndoLast walk it from the end to reach
    /// the newest decals.
    /// </summary>
    private static readonly List<Decal> s_decals = new List<Decal>();
    /// <summary>
    /// Static textures by image name, ignoring case as the async queue does; the order list is
    /// least recently used first.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> s_textureOrder = new List<string>();
    /// <summary>
    /// Textures dropped by an invalidation while sprays still show them; each is replaced and
    /// destroyed when the image has been made again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> s_retired = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are "pure|shape|RGBA", "gif|name|opacity" or "img|name|opacity"; PutTexture finds
    /// static materials by the "img|name|" prefix. Names are lowercased into the key, since this
    /// dictionary compares case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    /// <summary>
    /// Least recently used first; ReleaseUnusedMaterials removes from the front.
    /// </summary>
    private static readonly List<string> s_materialOrder = new List<string>();
    /// <summary>
    /// Static previews by full path, ignoring case like SprayPaintState.PreviewJobs.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> s_previews = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upload order, oldest first; a lookup does not move an entry, and TrimCaches drops from the
    /// front.
    /// </summary>
    private static readonly List<string> s_previewOrder = new List<string>();
    /// <summary>
    /// Full paths whose decode failed; QueueStaticPreview skips them until DropPreview or
    /// ClearImageCache clears the mark.
    /// </summary>
    private static readonly HashSet<string> s_previewFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names this factory put on the async texture queue and that have not come back yet. A name
    /// that left AsyncTextureQueued without a texture failed to load.
    /// </summary>
    private static readonly HashSet<string> s_requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Images that could not be loaded, with the file's size and time then, so a replaced file is
    /// tried again.
    /// </summary>
    private static readonly Dictionary<string, string> s_failed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// GIFs whose frames FramesFor has returned, by file name.
    /// </summary>
    private static readonly Dictionary<string, GifEntry> s_gifs = new Dictionary<string, GifEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Least recently returned by FramesFor first; TrimCaches releases from the front.
    /// </summary>
    private static readonly List<string> s_gifOrder = new List<string>();
    /// <summary>
    /// GetFrames restarts a failed bake on every call, so a GIF without frames is asked again at
    /// most twice a second.
    /// </summary>
    private static readonly Dictionary<string, float> s_gifRetryAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Made on first request, with one slot per shape name.
    /// </summary>
    private static Texture2D[] s_shapeTextures;
    private static Mesh s_quad;
    private static Shader s_shader;
    /// <summary>
    /// Bumped by ClearImageCache and InvalidateStaticImageCache and exposed as
    /// ImageCacheGeneration, so callers can tell the caches were reset.
    /// </summary>
    private static int s_imageCacheGeneration;
    /// <summary>
    /// Stamped into every BC7 job; ProcessStaticBc7Results drops any result carrying another value.
    /// </summary>
    private static int s_staticGeneration;
    /// <summary>
    /// Unscaled time before which UpdateVisibility skips its full pass.
    /// </summary>
    private static float s_nextVisibility;
    /// <summary>
    /// Unscaled time of the next waiting-decal check in UpdateLifetimes.
    /// </summary>
    private static float s_nextWaitCheck;
    /// <summary>
    /// Last viewer position given to UpdateVisibility; UpdateRemoteGifBudget sorts by distance from
    /// it only once s_hasViewer is set.
    /// </summary>
    private static Vector3 s_viewer;
    private static bool s_hasViewer;

    internal static int ImageCacheGeneration
    {
        get { return s_imageCacheGeneration; }
    }

    // ---------------------------------------------------------------------
    // Settings
    // ---------------------------------------------------------------------

    private static bool Flag(ConfigEntry<bool> entry, bool fallback)
    {
        // These readers return the fallback when the entry is not bound yet (null) or reading it
        // throws, so code running before or during config binding still gets usable values.
        try { return entry != null ? entry.Value : fallback; } catch { return fallback; }
    }

    private static float Number(ConfigEntry<float> entry, float fallback)
    {
        try { return entry != null ? entry.Value : fallback; } catch { return fallback; }
    }

    private static int Whole(ConfigEntry<int> entry, int fallback)
    {
        try { return entry != null ? entry.Value : fallback; } catch { return fallback; }
    }

    /// <summary>
    /// Read on each use, so switching the setting takes effect at once; it guards the verbose
    /// LogInfo calls.
    /// </summary>
    private static bool DebugLog
    {
        get { return Flag(SprayPaintPlugin.CfgDebugLog, false); }
    }

    /// <summary>
    /// The Static entries win; the legacy Image/Opacity entries are only the fallback when a
    /// Static entry is missing.
    /// </summary>
    private static float StaticBrightness()
    {
        // Example: StaticBrightness unbound and ImageBrightness 1.5 gives 1.5, clamped to 1; the
        // range 0.05 to 1 can only darken an image, never black it out fully.
        return Mathf.Clamp(SprayPaintPlugin.CfgStaticBrightness != null
            ? SprayPaintPlugin.CfgStaticBrightness.Value
            : Number(SprayPaintPlugin.CfgImageBrightness, 1f), 0.05f, 1f);
    }

    private static float StaticGamma()
    {
        // Clamped to 0.1..5; brightness 1 with gamma 1 makes ProcessStatic skip the curve
        // altogether.
        return Mathf.Clamp(SprayPaintPlugin.CfgStaticGamma != null
            ? SprayPaintPlugin.CfgStaticGamma.Value
            : Number(SprayPaintPlugin.CfgImageGamma, 1f), 0.1f, 5f);
    }

    private static float StaticOpacity()
    {
        // Becomes the alpha of the static material's colour; Clamp01 keeps an out-of-range setting
        // inside 0..1.
        return Mathf.Clamp01(SprayPaintPlugin.CfgStaticOpacity != null
            ? SprayPaintPlugin.CfgStaticOpacity.Value
            : Number(SprayPaintPlugin.CfgOpacity, 1f));
    }

    private static float GifOpacity()
    {
        // Part of the GIF material key, so a changed GIF opacity gives new sprays a new material
        // while placed ones keep the old one.
        return Mathf.Clamp01(SprayPaintPlugin.CfgGifOpacity != null
            ? SprayPaintPlugin.CfgGifOpacity.Value
            : Number(SprayPaintPlugin.CfgOpacity, 1f));
    }

    private static bool UseStaticBc7()
    {
        // BC7 is used only when it is requested and the encoder reports itself available;
        // otherwise static textures stay RGBA32.
        return Flag(SprayPaintPlugin.CfgStaticUseBC7, false) && Bc7fEncoder.Available;
    }

    /// <summary>
    /// Everything that changes the processed pixels of a static image, written into each disk
    /// cache so a cache made with other settings is not used.
    /// </summary>
    private static string StaticSignature(bool bc7)
    {
        // Example: max 1024, brightness 1, gamma 1 and flip on give "max=1024|b=1|g=1|flip=True";
        // the round-trip "R" format means any change to a float changes the string, and
        // ReadCacheFile then rejects the old cache.
        string sig = "max=" + Whole(SprayPaintPlugin.CfgMaxTextureSize, 0)
            + "|b=" + StaticBrightness().ToString("R", CultureInfo.InvariantCulture)
            + "|g=" + StaticGamma().ToString("R", CultureInfo.InvariantCulture)
            + "|flip=" + Flag(SprayPaintPlugin.CfgFlipStaticImages, true);
        // Only the BC7 signature carries the BC7 size, so changing that size leaves the RGBA
        // caches valid.
        if (bc7) sig += "|bc7=" + Whole(SprayPaintPlugin.CfgStaticBC7MaxSize, 512);
        return sig;
    }

    // ---------------------------------------------------------------------
    // Classification
    // ---------------------------------------------------------------------

    /// <summary>
    /// Sniffs the first bytes, so a .jfif is JPEG and a text file named .png is Unknown.
    /// </summary>
    internal static SprayImageFormat DetectImageFormat(string path)
    {
        // Reads at most eight bytes and compares them with each format's file signature; any IO
        // error falls through to Unknown.
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return SprayImageFormat.Unknown;
            byte[] head = new byte[8];
            int read;
            using (FileStream fs = File.OpenRead(path))
            {
                read = fs.Read(head, 0, head.Length);
            }
            // A PNG match needs a full eight-byte read, though only the first four bytes are
            // compared.
            if (read >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47) return SprayImageFormat.Png;
            if (read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return SprayImageFormat.Jpeg;
            // The GIF test compares four bytes but needs six read, so a shorter file stays
            // Unknown.
            if (read >= 6 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8') return SprayImageFormat.Gif;
        }
        catch { }
        return SprayImageFormat.Unknown;
    }

    /// <summary>
    /// True for a .gif whose header says GIF, or whose header cannot be read, so a text file named
    /// .gif never starts an atlas bake.
    /// </summary>
    internal static bool IsGifFile(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (!string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase)) return false;
            // Only a .gif path whose file does not exist yet returns true without a header check.
            if (!File.Exists(path)) return true;
            // An existing file must sniff as GIF; if reading it throws, DetectImageFormat returns
            // Unknown and this returns false.
            return DetectImageFormat(path) == SprayImageFormat.Gif;
        }
        catch { return false; }
    }

    /// <summary>
    /// By extension only: it runs every frame, for names whose file may not exist yet.
    /// </summary>
    internal static bool IsGifImage(string image)
    {
        try
        {
            // A case-insensitive suffix test: "clip.GIF" counts, while a bare "gif" does not.
            return !string.IsNullOrEmpty(image) && image.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------
    // Shared engine objects, made on first use
    // ---------------------------------------------------------------------

    private static Mesh QuadMesh()
    {
        // Built once and shared by both faces of every decal; the quad is 1 by 1 and centred on
        // the origin, so the local scale is the decal's width and height in world units.
        if (s_quad != null) return s_quad;
        Mesh mesh = new Mesh();
        mesh.name = "SprayDecalQuad";
        mesh.vertices = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
        };
        // UV (0,0) at the bottom-left and (1,1) at the top-right match the bottom-up pixel rows of
        // the textures built here.
        mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        // The face looks along +z, the decal's forward, which is the surface normal. Seen from the
        // front, local +x lies to the viewer's left, so images are mirrored: FlipStaticImages and
        // the GIF's negative x scale turn them back.
        mesh.normals = new Vector3[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
        // The index order makes the +z side the front face; the Back child's 180-degree turn shows
        // the same quad from the other side.
        mesh.triangles = new int[] { 3, 2, 0, 3, 0, 1 };
        mesh.RecalculateBounds();
        s_quad = mesh;
        return mesh;
    }

    private static Shader DecalShader()
    {
        // Cached after the first successful lookup; if neither shader is found the field stays
        // null and Find runs again on the next call.
        if (s_shader != null) return s_shader;
        s_shader = Shader.Find("Sprites/Default");
        if (s_shader == null) s_shader = Shader.Find("Unlit/Transparent");
        return s_shader;
    }

    /// <summary>
    /// A hit refreshes the key's place in the LRU list and may update the texture, but never the
    /// colour, so the key must encode everything the colour depends on.
    /// </summary>
    private static Material CachedMaterial(string key, Texture2D texture, Color color)
    {
        Material material;
        // A material destroyed elsewhere compares equal to null under Unity's rules and is made
        // again under the same key.
        if (s_materials.TryGetValue(key, out material) && material != null)
        {
            s_materialOrder.Remove(key);
            s_materialOrder.Add(key);
            // A null texture leaves the material's current one in place, so GIF decals and waiting
            // static decals can take the material before a texture exists.
            if (texture != null && material.mainTexture != texture) material.mainTexture = texture;
            return material;
        }
        material = new Material(DecalShader());
        material.name = "SprayDecal_" + key;
        material.color = color;
        if (texture != null) material.mainTexture = texture;
        s_materials[key] = material;
        s_materialOrder.Remove(key);
        s_materialOrder.Add(key);
        return material;
    }

    /// <summary>
    /// Example: "Tag.PNG" at opacity 0.8 gives "img|tag.png|0.8"; PutTexture matches the
    /// "img|name|" prefix, so every opacity variant of the image is updated.
    /// </summary>
    private static string StaticMaterialKey(string name, float opacity)
    {
        return "img|" + name.ToLowerInvariant() + "|" + opacity.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a white mask whose alpha is the shape's coverage, so the material colour tints it; an
    /// out-of-range shape maps to the rectangle.
    /// </summary>
    private static Texture2D ShapeTexture(int shape)
    {
        if (shape < 0 || shape >= s_shapeNames.Length) shape = 0;
        if (s_shapeTextures == null) s_shapeTextures = new Texture2D[s_shapeNames.Length];
        Texture2D texture = s_shapeTextures[shape];
        if (texture != null) return texture;
        int n = ShapeTextureSize;
        Color32[] pixels = new Color32[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // Two by two samples per pixel soften the edge; rows run bottom-up, so v grows
                // upward on the wall.
                int inside = 0;
                for (int s = 0; s < 4; s++)
                {
                    // The sample offsets are 0.25 and 0.75 of a pixel, and subtracting 0.5 centres
                    // u and v on the quad; example: x 0 with s 1 gives u = 0.75/128 - 0.5.
                    float u = (x + 0.25f + 0.5f * (s & 1)) / n - 0.5f;
                    float v = (y + 0.25f + 0.5f * (s >> 1)) / n - 0.5f;
                    if (InShape(shape, u, v)) inside++;
                }
                // A coverage of 0 to 4 samples maps to alpha 0, 63, 127, 191 or 255.
                pixels[y * n + x] = new Color32(255, 255, 255, (byte)(inside * 255 / 4));
            }
        }
        // Mipmapped and linear rather than sRGB; Apply(true, true) builds the mips and then drops
        // the CPU copy, so the mask cannot be read back.
        texture = new Texture2D(n, n, TextureFormat.RGBA32, true, false);
        texture.name = "SprayShape_" + s_shapeNames[shape];
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        s_shapeTextures[shape] = texture;
        return texture;
    }

    /// <summary>
    /// u and v run from -0.5 to 0.5 with v up; pointed shapes point up.
    /// </summary>
    private static bool InShape(int shape, float u, float v)
    {
        float au = Mathf.Abs(u);
        float av = Mathf.Abs(v);
        switch (shape)
        {
            case 1:
                // Radius 0.5, so the circle touches all four edges of the square.
                return u * u + v * v <= 0.25f;
            case 2:
                // Width shrinks linearly from the full 1 at the bottom edge, v -0.5, to 0 at the
                // apex, v 0.5.
                return au <= (0.5f - v) * 0.5f;
            case 3:
                // The diamond's corners touch the middle of each edge.
                return au + av <= 0.5f;
            case 4:
            {
                // Ten vertices 36 degrees apart, starting straight up and alternating outer radius
                // 0.5 with inner radius 0.2; it is rebuilt for each sample, and that only happens
                // while the star mask is first made.
                Vector2[] star = new Vector2[10];
                for (int i = 0; i < 10; i++)
                {
                    float angle = (90f + i * 36f) * Mathf.Deg2Rad;
                    float radius = (i & 1) == 0 ? 0.5f : 0.2f;
                    star[i] = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                }
                return InPolygon(star, u, v);
            }
            case 5:
                // Arrow head: from v 0.05 upward the half-width falls from 0.4 to 0 at v 0.5;
                // below that lies a shaft of half-width 0.15.
                if (v >= 0.05f) return au <= (0.5f - v) * (0.4f / 0.45f);
                return au <= 0.15f;
            case 6:
                // Cross: the union of a vertical and a horizontal bar, each 0.3 wide.
                return au <= 0.15f || av <= 0.15f;
            default:
                // Shape 0 and any other value fill the whole square.
                return true;
        }
    }

    /// <summary>
    /// Even-odd ray cast: each polygon edge crossed by a ray from (x, y) toward +x flips the
    /// result. The straddle test keeps horizontal edges out of the division.
    /// </summary>
    private static bool InPolygon(Vector2[] poly, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].y > y) != (poly[j].y > y) &&
                x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        }
        return inside;
    }

    // ---------------------------------------------------------------------
    // Decals
    // ---------------------------------------------------------------------

    internal static void Spawn(Vector3 position, Vector3 normal, Color color, float size, string image, Transform source, int shape, ulong sender)
    {
        try
        {
            // A zero-length normal becomes world up, and a NaN or non-positive size becomes 0.05,
            // since !(size > 0) is also true for NaN.
            normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;
            if (!(size > 0f)) size = 0.05f;
            // The incoming name is sanitized before any lookup, so a remote packet's string
            // reaches ResolveImagePath only in that form.
            string name = SprayFileTransfer.SafeFileName(image);
            string path = null;
            if (!string.IsNullOrEmpty(image))
            {
                if (!string.IsNullOrEmpty(name) && SprayFileTransfer.IsImageFile(name))
                    path = SprayPaintPlugin.ResolveImagePath(name);
                // A named image that is not here (or is no image) cannot be shown as sent; it is
                // skipped rather than drawn as something else.
                if (string.IsNullOrEmpty(path))
                {
                    if (DebugLog)
                        SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] spray skipped: image not found image=" + image);
                    return;
                }
            }

            // The overlap test checks every existing decal, local or remote.
            if (Flag(SprayPaintPlugin.CfgAvoidOverlap, true) && Overlaps(position, normal, size))
            {
                if (DebugLog)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] spray skipped: overlaps another mark");
                return;
            }

            // Image stays empty for solid sprays, so the texture and GIF caches never see them;
            // Hidden comes from the sender, so a spray from a hidden player arrives already
            // hidden.
            Decal d = new Decal
            {
                Image = path != null ? name : "",
                IsGif = path != null && IsGifImage(name),
                Sender = sender,
                SpawnTime = Time.unscaledTime,
                Position = position,
                Normal = normal,
                Size = size,
                Floor = normal.y >= FloorDot,
                Source = source,
                HasSource = source != null,
                Hidden = SprayPaintPlugin.IsRemotePlayerHidden(sender)
            };
            if (d.HasSource)
            {
                d.SourcePosition = source.position;
                d.SourceRotation = source.rotation;
            }

            // Shapes outside 0..6 (a remote packet byte) draw as the rectangle.
            int s = shape >= 0 && shape < s_shapeNames.Length ? shape : 0;
            // Used only for the GameObject's name and the log line.
            string label = path != null ? name : "solid " + s_shapeNames[s];
            if (sender != 0) label += " from " + sender;
            GameObject root = new GameObject("SprayDecal " + label);
            d.Root = root;
            // Lifted off the surface along the normal by Offset, 0.02 by default, so the quad does
            // not sit exactly in the wall's plane.
            root.transform.position = position + normal * Number(SprayPaintPlugin.CfgOffset, 0.02f);
            root.transform.rotation = DecalRotation(normal);
            MeshFilter filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = QuadMesh();
            d.Front = root.AddComponent<MeshRenderer>();
            GameObject back = new GameObject("Back");
            back.transform.SetParent(root.transform, false);
            // The back face is the same quad turned round, seen from behind the surface side.
            back.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            MeshFilter backFilter = back.AddComponent<MeshFilter>();
            backFilter.sharedMesh = QuadMesh();
            d.Back = back.AddComponent<MeshRenderer>();

            if (path == null)
            {
                // Solid sprays share one material per shape and processed colour, keyed by its
                // RGBA hex, so two sprays of the same colour and shape share it.
                Color c = PureColor(color);
                string key = "pure|" + s + "|" + ColorUtility.ToHtmlStringRGBA(c);
                d.Material = CachedMaterial(key, ShapeTexture(s), c);
                // Shape textures never enter s_textures, so trimming and invalidation leave them
                // alone.
                d.Texture = ShapeTexture(s);
            }
            else if (d.IsGif)
            {
                // GIF materials start without a texture; InstallGifFrames sets mainTexture from
                // the first frame, and a property block carries each decal's own frame texture and
                // UV.
                float opacity = GifOpacity();
                d.Material = CachedMaterial("gif|" + name.ToLowerInvariant() + "|" + opacity.ToString("0.###", CultureInfo.InvariantCulture),
                    null, new Color(1f, 1f, 1f, opacity));
                d.Animator = root.AddComponent<SprayGifAnimator>();
                // The animator is given both renderers so the front and back faces change frames
                // together.
                d.Animator.TargetRenderer = d.Front;
                d.Animator.TargetRenderer2 = d.Back;
                // Frames may already be ready from an earlier prewarm, which lets the decal show
                // at once.
                GifFrame[] frames = GetGifFramesForAnimator(name);
                if (frames != null && frames.Length > 0)
                {
                    InstallGifFrames(d, frames);
                }
                else
                {
                    // The decal stays hidden, and the animator polls GetGifFramesForAnimator by this
                    // name, until frames exist.
                    d.GifPending = true;
                    d.Animator.Image = name;
                }
            }
            else
            {
                // The key and the colour both use StaticOpacity as read now; a later opacity
                // change gives a new key rather than altering this material.
                d.Material = CachedMaterial(StaticMaterialKey(name, StaticOpacity()), null, new Color(1f, 1f, 1f, StaticOpacity()));
                // CurrentTexture also returns a retired texture, so a spray made during an
                // invalidation shows the old image until PutTexture replaces it.
                Texture2D texture = CurrentTexture(name);
                if (texture != null)
                {
                    // Moves the name to the recent end of the texture LRU list.
                    Touch(name);
                    if (d.Material.mainTexture != texture) d.Material.mainTexture = texture;
                    d.Texture = texture;
                    // Example: a 512x256 texture gives Aspect 2, which ApplyScale turns into Size
                    // wide and Size/2 tall.
                    d.Aspect = (float)texture.width / Mathf.Max(1, texture.height);
                }
                else
                {
                    // Remote sprays can arrive before their texture: the decal stays hidden until
                    // StoreAsyncTexture hands it over.
                    d.WaitingTexture = true;
                    Prewarm(name);
                }
            }

            d.Front.sharedMaterial = d.Material;
            d.Back.sharedMaterial = d.Material;
            SetupRenderer(d.Front);
            SetupRenderer(d.Back);
            // Added before EnforceLimits so it counts toward its sender's cap; EnforceLimits
            // counts from the newest, so it is older decals that go.
            s_decals.Add(d);
            ApplyScale(d);
            ApplyRenderers(d);
            EnforceLimits();
            if (DebugLog)
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] decal placed " + label + " size=" + size.ToString("0.###", CultureInfo.InvariantCulture)
                    + " up=" + Vec(root.transform.up) + " color=" + ColorUtility.ToHtmlStringRGBA(d.Material.color) + " count=" + s_decals.Count);
        }
        catch (Exception ex)
        {
            SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] spawn failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Three components with two decimals in the invariant culture, used only in log lines.
    /// </summary>
    private static string Vec(Vector3 v)
    {
        return v.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shadows are switched off on both faces.
    /// </summary>
    private static void SetupRenderer(MeshRenderer renderer)
    {
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Forward is the normal. On walls the image's top is up; on floors and ceilings it is the
    /// view direction along the surface (OrientToView), so it reads upright for the sprayer.
    /// </summary>
    private static Quaternion DecalRotation(Vector3 normal)
    {
        // LookRotation(normal, up) points the quad's +z along the normal, with up becoming the
        // image's top.
        Vector3 up = Vector3.up;
        // On floors and ceilings world up lies almost along the normal, so world forward is the
        // default up hint there instead.
        if (Mathf.Abs(normal.y) >= FloorDot)
        {
            up = Vector3.forward;
            if (Flag(SprayPaintPlugin.CfgOrientToView, true))
            {
                Camera cam = ViewCamera();
                if (cam != null)
                {
                    Vector3 view = cam.transform.forward;
                    // Projects the camera's forward onto the surface plane; looking straight down
                    // leaves almost nothing, and the 1e-4 check then keeps world forward.
                    Vector3 along = view - normal * Vector3.Dot(view, normal);
                    if (along.sqrMagnitude > 1e-4f) up = along.normalized;
                }
            }
        }
        Quaternion rotation = Quaternion.LookRotation(normal, up);
        if (Flag(SprayPaintPlugin.CfgRandomRotation, false))
            rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), normal) * rotation;
        return rotation;
    }

    private static Camera ViewCamera()
    {
        // Tries Camera.main first, then the local player's FPS camera child; returns null if
        // neither exists or the lookup throws, and DecalRotation then keeps its default up.
        try
        {
            Camera cam = Camera.main;
            if (cam != null) return cam;
            Player.PlayerAgent player = Player.PlayerManager.GetLocalPlayerAgent();
            if (player != null && player.FPSCamera != null) return player.FPSCamera.GetComponentInChildren<Camera>();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Solid colours take the Pure brightness and gamma on their RGB and the Pure opacity as alpha.
    /// </summary>
    private static Color PureColor(Color color)
    {
        // Brightness up to 2 can lighten a colour; gamma applies after it and each channel is
        // clamped. Example: r 0.5, brightness 1 and gamma 2 give 0.25.
        float brightness = Mathf.Clamp(Number(SprayPaintPlugin.CfgPureBrightness, 1f), 0f, 2f);
        float gamma = Mathf.Clamp(Number(SprayPaintPlugin.CfgPureGamma, 1f), 0.1f, 5f);
        float opacity = Mathf.Clamp01(SprayPaintPlugin.CfgPureOpacity != null
            ? SprayPaintPlugin.CfgPureOpacity.Value
            : Number(SprayPaintPlugin.CfgOpacity, 1f));
        return new Color(
            Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(color.r) * brightness, gamma)),
            Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(color.g) * brightness, gamma)),
            Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(color.b) * brightness, gamma)),
            opacity);
    }

    /// <summary>
    /// True when a mark with a similar normal lies on nearly the same plane and either sits
    /// within OverlapDistance + OverlapSizeRatio*size, or covers at least OverlapEdgeRatio of the
    /// two marks' combined area.
    /// </summary>
    private static bool Overlaps(Vector3 position, Vector3 normal, float size)
    {
        // Example with defaults: size 0.5 gives minDistance 0.05 + 0.1 * 0.5 = 0.1 m.
        float minDistance = Number(SprayPaintPlugin.CfgOverlapDistance, 0.05f) + Number(SprayPaintPlugin.CfgOverlapSizeRatio, 0.1f) * size;
        float normalDot = Number(SprayPaintPlugin.CfgOverlapNormalDot, 0.98f);
        float edgeRatio = Number(SprayPaintPlugin.CfgOverlapEdgeRatio, 0.25f);
        for (int i = 0; i < s_decals.Count; i++)
        {
            Decal d = s_decals[i];
            if (d.Root == null) continue;
            // Marks facing another way, with a dot below 0.98 by default, never block, so the far
            // side of a thin wall or a corner stays free.
            if (Vector3.Dot(d.Normal, normal) < normalDot) continue;
            Vector3 delta = position - d.Position;
            // Lying further than minDistance off the old mark's plane means a different surface.
            if (Mathf.Abs(Vector3.Dot(delta, d.Normal)) > minDistance) continue;
            // Centres this close always count as overlap, whatever the sizes.
            if (delta.magnitude <= minDistance) return true;
            if (edgeRatio <= 0f) continue;
            Vector3 right = d.Root.transform.right;
            Vector3 up = d.Root.transform.up;
            // The old mark's box as ApplyScale sizes it with KeepAspect on, ignoring
            // DistanceScale; the new mark is taken as a size-by-size square.
            float w = d.Size * (d.Aspect >= 1f ? 1f : d.Aspect);
            float h = d.Size * (d.Aspect >= 1f ? 1f / d.Aspect : 1f);
            // Overlap of the two boxes along the old mark's right and up axes, measured in its own
            // frame.
            float ox = Mathf.Max(0f, (w + size) * 0.5f - Mathf.Abs(Vector3.Dot(delta, right)));
            float oy = Mathf.Max(0f, (h + size) * 0.5f - Mathf.Abs(Vector3.Dot(delta, up)));
            // Example: two 1x1 marks 0.5 apart along right share 0.5 * 1 = 0.5, which reaches 0.25
            // * (1 + 1) = 0.5, so they overlap.
            float shared = Mathf.Min(ox, Mathf.Min(w, size)) * Mathf.Min(oy, Mathf.Min(h, size));
            if (shared >= edgeRatio * (w * h + size * size)) return true;
        }
        return false;
    }

    /// <summary>
    /// Size is the longer side; KeepAspect shortens the other to the image's proportions.
    /// </summary>
    private static void ApplyScale(Decal d)
    {
        if (d.Root == null) return;
        float w = d.Size;
        float h = d.Size;
        if (Flag(SprayPaintPlugin.CfgKeepAspect, true) && d.Aspect > 0f)
        {
            // Example: Size 1 and Aspect 0.5, a tall image, give 0.5 wide by 1 tall; a
            // DistanceScale of 0.5 then halves both. z stays 1 because the quad is flat.
            if (d.Aspect >= 1f) h = d.Size / d.Aspect;
            else w = d.Size * d.Aspect;
        }
        d.Root.transform.localScale = new Vector3(w * d.DistanceScale, h * d.DistanceScale, 1f);
    }

    /// <summary>
    /// The back face shows when DoubleSided is on, except on floors when GroundSingleSided is on;
    /// walls and ceilings keep theirs.
    /// </summary>
    private static bool WantsBackFace(Decal d)
    {
        return Flag(SprayPaintPlugin.CfgDoubleSided, true) && !(Flag(SprayPaintPlugin.CfgGroundSingleSided, true) && d.Floor);
    }

    /// <summary>
    /// The only place renderers are switched, so hiding, culling, waiting and the back-face rule
    /// never undo each other.
    /// </summary>
    private static void ApplyRenderers(Decal d)
    {
        try
        {
            if (d.Root == null) return;
            // A decal is visible only while none of its four blocking flags is set; Frozen only
            // pauses the animator, so the current frame stays on screen.
            bool show = !d.Hidden && !d.Culled && !d.WaitingTexture && !d.GifPending;
            if (d.Front != null) d.Front.enabled = show;
            if (d.Back != null) d.Back.enabled = show && WantsBackFace(d);
            if (d.Animator != null) d.Animator.enabled = !d.Frozen;
        }
        catch { }
    }

    /// <summary>
    /// Root is cleared even if Destroy throws, so loops skip the decal from then on; the callers
    /// here remove it from s_decals before calling.
    /// </summary>
    private static void DestroyDecal(Decal d)
    {
        try
        {
            // Destroy waits for the end of the frame; until then GifDecoder would still count the
            // animator's frames as shown.
            if (d.Animator != null) d.Animator.Frames = null;
            if (d.Root != null) UnityEngine.Object.Destroy(d.Root);
        }
        catch { }
        d.Root = null;
    }

    private static int RemoveWhere(Predicate<Decal> match)
    {
        int removed = 0;
        // Walks from the end so RemoveAt never shifts an entry not yet visited; returns how many
        // decals went.
        for (int i = s_decals.Count - 1; i >= 0; i--)
        {
            Decal d = s_decals[i];
            if (!match(d)) continue;
            s_decals.RemoveAt(i);
            DestroyDecal(d);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// MaxDecals caps the local marks; each remote player is held to RemoteMaxPerPlayer when that
    /// is bound, else to MaxDecals too. The oldest go first. 0 or less means no cap.
    /// </summary>
    private static void EnforceLimits()
    {
        // Example: MaxDecals 50 with RemoteMaxPerPlayer unset lets each remote sender keep 50 as
        // well.
        int maxLocal = Whole(SprayPaintPlugin.CfgMaxDecals, 50);
        int maxRemote = Whole(SprayPaintPlugin.CfgRemoteMaxPerPlayer, 0);
        if (maxRemote <= 0) maxRemote = maxLocal;
        Dictionary<ulong, int> counts = new Dictionary<ulong, int>();
        // Counts per sender from newest to oldest, so once a sender passes its cap every older
        // decal of that sender is removed.
        for (int i = s_decals.Count - 1; i >= 0; i--)
        {
            Decal d = s_decals[i];
            int count;
            counts.TryGetValue(d.Sender, out count);
            count++;
            counts[d.Sender] = count;
            int max = d.Sender == 0 ? maxLocal : maxRemote;
            if (max > 0 && count > max)
            {
                s_decals.RemoveAt(i);
                DestroyDecal(d);
            }
        }
    }

    internal static void UndoLast()
    {
        try
        {
            // Only the newest local decal goes; remote decals are stepped over, and nothing
            // happens when there is no local decal.
            for (int i = s_decals.Count - 1; i >= 0; i--)
            {
                Decal d = s_decals[i];
                if (d.Sender != 0) continue;
                s_decals.RemoveAt(i);
                DestroyDecal(d);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] undo last spray, left=" + s_decals.Count);
                return;
            }
        }
        catch { }
    }

    internal static void Clear()
    {
        try { RemoveWhere(d => true); } catch { }
    }

    internal static void ClearLocal()
    {
        try { RemoveWhere(d => d.Sender == 0); } catch { }
    }

    internal static void ClearRemote()
    {
        try { RemoveWhere(d => d.Sender != 0); } catch { }
    }

    /// <summary>
    /// Drops every remote decal, then the textures, materials and GIF frames that only they used.
    /// </summary>
    internal static void ReleaseAllRemote()
    {
        try
        {
            // Names are gathered before the decals go, since afterwards nothing records which
            // images those decals used.
            HashSet<string> images = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < s_decals.Count; i++)
                if (s_decals[i].Sender != 0 && !string.IsNullOrEmpty(s_decals[i].Image)) images.Add(s_decals[i].Image);
            RemoveWhere(d => d.Sender != 0);
            // Images that remaining local decals show, and the selected image, keep their caches.
            HashSet<string> used = ImagesInUse();
            foreach (string image in images)
            {
                if (used.Contains(image)) continue;
                if (string.Equals(image, SprayPaintPlugin.SelectedImage, StringComparison.OrdinalIgnoreCase)) continue;
                ReleaseImage(image);
            }
            // With keep 0 every material no remaining decal uses is destroyed, including those of
            // local images not placed right now.
            ReleaseUnusedMaterials(0);
        }
        catch { }
    }

    /// <summary>
    /// The payload is a raw network string: it is only compared, after SafeFileName, with the
    /// names of that sender's decals, and never used as a path.
    /// </summary>
    internal static void RemoveRemoteImage(ulong sender, string image)
    {
        try
        {
            // Sender 0 is the local player, whose decals a remote removal never touches.
            if (sender == 0) return;
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return;
            int removed = RemoveWhere(d => d.Sender == sender && string.Equals(d.Image, name, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] removed remote image " + name + " from " + sender + " decals=" + removed);
        }
        catch { }
    }

    internal static void SetRemoteOwnerVisible(ulong owner, bool visible)
    {
        try
        {
            // Local decals cannot be hidden this way.
            if (owner == 0) return;
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                if (d.Sender != owner) continue;
                d.Hidden = !visible;
                ApplyRenderers(d);
            }
        }
        catch { }
    }

    internal static void RefreshBackFaces()
    {
        try
        {
            // Re-applies every decal's flags after DoubleSided or GroundSingleSided changed; any
            // other flag change is picked up as well.
            for (int i = 0; i < s_decals.Count; i++) ApplyRenderers(s_decals[i]);
        }
        catch { }
    }

    /// <summary>
    /// Makes the quad, shader, the selected shape and image ready once a level has loaded, and runs
    /// the aim path once, so the first spray does not pay for them.
    /// </summary>
    internal static void PrewarmPool()
    {
        try
        {
            QuadMesh();
            DecalShader();
            // The shape comes from config, and ShapeTexture maps an out-of-range value to the
            // rectangle.
            ShapeTexture(Whole(SprayPaintPlugin.CfgShape, 0));
            Prewarm(SprayPaintPlugin.SelectedImage);
            SprayPaintBehaviour.PrewarmFirstSurface();
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] decal pool prewarmed");
        }
        catch { }
    }

    /// <summary>
    /// RemoveMovingSurface: a local decal goes when the surface it was sprayed on is destroyed,
    /// switched off, moved more than 5 cm or turned more than 1 degree.
    /// </summary>
    internal static void UpdateAttachments()
    {
        try
        {
            if (!Flag(SprayPaintPlugin.CfgRemoveMovingSurface, true)) return;
            for (int i = s_decals.Count - 1; i >= 0; i--)
            {
                Decal d = s_decals[i];
                if (!d.HasSource) continue;
                Transform source = d.Source;
                // Unity's null check is true for a destroyed transform, so a decal whose source
                // was destroyed counts as gone.
                bool gone = source == null || !source.gameObject.activeInHierarchy;
                // 0.0025 is 5 cm squared, compared against sqrMagnitude to avoid a square root.
                bool moved = !gone && ((source.position - d.SourcePosition).sqrMagnitude > 0.0025f
                    || Quaternion.Angle(source.rotation, d.SourceRotation) > 1f);
                if (!gone && !moved) continue;
                s_decals.RemoveAt(i);
                DestroyDecal(d);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] spray removed: surface " + (gone ? "gone" : "moved"));
            }
        }
        catch { }
    }

    /// <summary>
    /// Lifetime (RemoteLifetime for remote decals when that is bound and set) and decals destroyed
    /// from outside (a scene load); twice a second, decals still waiting for an image that is gone
    /// or failed to load, and a lowered MaxDecals.
    /// </summary>
    internal static void UpdateLifetimes()
    {
        try
        {
            if (s_decals.Count == 0) return;
            float now = Time.unscaledTime;
            float lifetime = Number(SprayPaintPlugin.CfgLifetime, 0f);
            float remoteLifetime = Number(SprayPaintPlugin.CfgRemoteLifetime, 0f);
            // RemoteLifetime of 0 or less falls back to Lifetime, and a Lifetime of 0 or less
            // means decals never expire.
            if (remoteLifetime <= 0f) remoteLifetime = lifetime;
            bool checkWaiting = now >= s_nextWaitCheck;
            if (checkWaiting) s_nextWaitCheck = now + 0.5f;
            for (int i = s_decals.Count - 1; i >= 0; i--)
            {
                Decal d = s_decals[i];
                float life = d.Sender == 0 ? lifetime : remoteLifetime;
                // Example: Lifetime 60 and a decal spawned at 100 s is removed on the first call
                // at or after 160 s.
                bool expired = life > 0f && now - d.SpawnTime >= life;
                // ImageFailed resolves paths and reads file info, so it runs only on the
                // half-second check.
                bool failed = checkWaiting && (d.WaitingTexture || d.GifPending) && ImageFailed(d.Image);
                // A null Root here catches decals whose GameObject the engine destroyed, as on a
                // scene load.
                if (d.Root != null && !expired && !failed) continue;
                s_decals.RemoveAt(i);
                DestroyDecal(d);
            }
            // EnforceLimits also runs here, so a lowered MaxDecals takes effect without waiting
            // for a new spray.
            if (checkWaiting) EnforceLimits();
        }
        catch { }
    }

    /// <summary>
    /// Ten times a second: CullFarDecals switches off decals beyond CullDistance; DistanceScale
    /// shrinks them from 1 at DistanceScaleStart to DistanceScaleMin at DistanceScaleEnd. GIF
    /// decals still waiting for frames are given them here when they arrive.
    /// </summary>
    internal static void UpdateVisibility(Vector3 viewerPosition)
    {
        try
        {
            // The viewer is stored on every call, throttled or not, for UpdateRemoteGifBudget's
            // sort.
            s_viewer = viewerPosition;
            s_hasViewer = true;
            if (Time.unscaledTime < s_nextVisibility) return;
            s_nextVisibility = Time.unscaledTime + 0.1f;
            bool cull = Flag(SprayPaintPlugin.CfgCullFarDecals, true);
            float cullDistance = Number(SprayPaintPlugin.CfgCullDistance, 30f);
            bool scale = Flag(SprayPaintPlugin.CfgDistanceScale, true);
            float start = Number(SprayPaintPlugin.CfgDistanceScaleStart, 8f);
            float end = Number(SprayPaintPlugin.CfgDistanceScaleEnd, 30f);
            // min stays within 0.01..1, so a decal never shrinks to nothing or grows.
            float min = Mathf.Clamp(Number(SprayPaintPlugin.CfgDistanceScaleMin, 0.5f), 0.01f, 1f);
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                if (d.Root == null) continue;
                if (d.GifPending)
                {
                    GifFrame[] frames = GetGifFramesForAnimator(d.Image);
                    if (frames != null && frames.Length > 0) InstallGifFrames(d, frames);
                }
                float distance = Vector3.Distance(viewerPosition, d.Position);
                bool culled = cull && distance > cullDistance;
                float factor = 1f;
                // Example with defaults 8, 30 and 0.5: at 19 m InverseLerp gives 0.5 and the
                // factor is 0.75; beyond 30 m it stays 0.5; when end is not above start, scaling
                // is off.
                if (scale && end > start) factor = Mathf.Lerp(1f, min, Mathf.InverseLerp(start, end, distance));
                // Only a change touches the renderers or the transform, which keeps the
                // ten-per-second pass cheap.
                if (culled != d.Culled)
                {
                    d.Culled = culled;
                    ApplyRenderers(d);
                }
                if (Mathf.Abs(factor - d.DistanceScale) > 0.001f)
                {
                    d.DistanceScale = factor;
                    ApplyScale(d);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Lets only the nearest max remote GIFs animate (0 or less: all); the others keep their
    /// current frame.
    /// </summary>
    internal static void UpdateRemoteGifBudget(int maxAnimatedRemoteGifs)
    {
        try
        {
            // Remote decals with an animator are the GIF decals, including single-frame ones whose
            // animator holds no frames.
            List<Decal> gifs = new List<Decal>();
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                if (d.Root != null && d.Sender != 0 && d.Animator != null) gifs.Add(d);
            }
            if (s_hasViewer)
                gifs.Sort((a, b) => (a.Position - s_viewer).sqrMagnitude.CompareTo((b.Position - s_viewer).sqrMagnitude));
            int animating = 0;
            for (int i = 0; i < gifs.Count; i++)
            {
                Decal d = gifs[i];
                bool frozen = false;
                // Hidden decals take no slot and are marked not frozen.
                if (!d.Hidden)
                {
                    frozen = maxAnimatedRemoteGifs > 0 && animating >= maxAnimatedRemoteGifs;
                    if (!frozen) animating++;
                }
                // Only a change in the frozen state reaches ApplyRenderers.
                if (frozen == d.Frozen) continue;
                d.Frozen = frozen;
                ApplyRenderers(d);
            }
        }
        catch { }
    }

    internal static int CountRemoteGifs()
    {
        int count = 0;
        try
        {
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                // Counts by IsGif, so GIF decals still waiting for frames are included.
                if (d.Root != null && d.Sender != 0 && d.IsGif) count++;
            }
        }
        catch { }
        return count;
    }

    // ---------------------------------------------------------------------
    // GIF frames
    // ---------------------------------------------------------------------

    /// <summary>
    /// Frames for a GIF name through GifDecoder, always by the resolved full path, which also starts
    /// the atlas load or bake. Null while not ready.
    /// </summary>
    private static GifFrame[] FramesFor(string image)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name) || !IsGifImage(name)) return null;
            float retryAt;
            // A name that came back empty within the last half second returns null without asking
            // GifDecoder, which would restart its bake.
            if (s_gifRetryAt.TryGetValue(name, out retryAt) && Time.unscaledTime < retryAt) return null;
            string path = SprayPaintPlugin.ResolveImagePath(name);
            if (string.IsNullOrEmpty(path)) return null;
            // GifDecoder is keyed by full path, so the same name in two folders has separate
            // entries, and GifEntry records which one was used.
            string full = Path.GetFullPath(path);
            GifFrame[] frames = GifDecoder.GetFrames(full);
            if (frames == null || frames.Length == 0)
            {
                // A .gif that is not a GIF is marked failed, so UpdateLifetimes drops decals
                // waiting on it; a real GIF still baking is only delayed.
                if (!IsGifFile(path)) MarkFailed(name, path, "not a GIF");
                s_gifRetryAt[name] = Time.unscaledTime + 0.5f;
                return null;
            }
            s_gifRetryAt.Remove(name);
            GifEntry entry;
            // The byte estimate is made once per path; a new path for the same name replaces the
            // entry.
            if (!s_gifs.TryGetValue(name, out entry) || entry.Path != full)
            {
                entry = new GifEntry { Path = full, Bytes = FramesBytes(frames) };
                s_gifs[name] = entry;
            }
            s_gifOrder.Remove(name);
            s_gifOrder.Add(name);
            return frames;
        }
        catch { return null; }
    }

    /// <summary>
    /// Frames from one atlas share a texture, so each texture counts once. Example: one 2048x2048
    /// RGBA atlas counts 16 MiB, while BC7 counts one byte per pixel.
    /// </summary>
    private static long FramesBytes(GifFrame[] frames)
    {
        long total = 0;
        HashSet<Texture2D> seen = new HashSet<Texture2D>();
        for (int i = 0; i < frames.Length; i++)
        {
            Texture2D t = frames[i] != null ? frames[i].Texture : null;
            if ((object)t == null || !seen.Add(t)) continue;
            total += (long)t.width * t.height * (t.format == TextureFormat.BC7 ? 1 : 4);
        }
        return total;
    }

    /// <summary>
    /// The animator's mapping: a negative x scale mirrors the frame, matching the decal quad.
    /// </summary>
    private static Vector4 MirroredUv(Rect uv)
    {
        // Example: a frame at x 0.25 and width 0.25 gives scale -0.25 and offset 0.5, so u 0
        // samples the frame's right edge and u 1 its left edge.
        return new Vector4(-uv.width, uv.height, uv.x + uv.width, uv.y);
    }

    private static void InstallGifFrames(Decal d, GifFrame[] frames)
    {
        // Every caller passes a non-empty array.
        GifFrame first = frames[0];
        d.GifPending = false;
        d.Texture = first.Texture;
        if (first.Width > 0 && first.Height > 0) d.Aspect = (float)first.Width / first.Height;
        // The shared GIF material takes a texture only while it has none; per-decal textures and
        // UVs come from the property block, so decals sharing the material can show different
        // frames.
        if (d.Material != null && d.Material.mainTexture == null) d.Material.mainTexture = first.Texture;
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        Vector4 st = MirroredUv(first.Uv);
        block.SetTexture("_MainTex", first.Texture);
        // Both _MainTex_ST and _DecalTex_ST get the same mirrored frame rectangle.
        block.SetVector("_MainTex_ST", st);
        block.SetVector("_DecalTex_ST", st);
        if (d.Front != null) d.Front.SetPropertyBlock(block);
        if (d.Back != null) d.Back.SetPropertyBlock(block);
        if (d.Animator != null)
        {
            // Single-frame GIFs get no frame arrays; the property block alone shows them, and the
            // animator has nothing to cycle.
            if (frames.Length > 1)
            {
                Texture2D[] textures = new Texture2D[frames.Length];
                Vector4[] uvs = new Vector4[frames.Length];
                float[] delays = new float[frames.Length];
                for (int i = 0; i < frames.Length; i++)
                {
                    textures[i] = frames[i].Texture;
                    uvs[i] = MirroredUv(frames[i].Uv);
                    delays[i] = frames[i].Delay;
                }
                d.Animator.Frames = textures;
                d.Animator.Uvs = uvs;
                d.Animator.Delays = delays;
            }
            // Clearing Image ends the polling by name that the pending branch in Spawn set up.
            d.Animator.Image = null;
        }
        // The first frame's aspect feeds ApplyScale, and with GifPending already false,
        // ApplyRenderers shows the decal unless another flag hides it.
        ApplyScale(d);
        ApplyRenderers(d);
    }

    internal static bool IsGifReady(string image)
    {
        // Goes through FramesFor, so asking also starts the load or bake and is held back by its
        // half-second retry gate.
        GifFrame[] frames = FramesFor(image);
        return frames != null && frames.Length > 0;
    }

    internal static int GetGifFrameCount(string image)
    {
        GifFrame[] frames = FramesFor(image);
        return frames != null ? frames.Length : 0;
    }

    /// <summary>
    /// GifFrameSkip keeps every Nth frame, each holding the summed delay of the frames it covers,
    /// so the loop lasts as long.
    /// </summary>
    internal static GifFrame[] GetGifFramesForAnimator(string image)
    {
        try
        {
            GifFrame[] frames = FramesFor(image);
            if (frames == null) return null;
            // A skip below 1 counts as 1; when there are no more frames than skip, the full list
            // comes back unchanged.
            int skip = Mathf.Max(1, Whole(SprayPaintPlugin.CfgGifFrameSkip, 1));
            if (skip <= 1 || frames.Length <= skip) return frames;
            // Example: 10 frames with skip 3 keep 4 (frames 0, 3, 6 and 9); the first three each
            // hold three delays, and the last holds only frame 9's delay.
            GifFrame[] kept = new GifFrame[(frames.Length + skip - 1) / skip];
            for (int k = 0; k < kept.Length; k++)
            {
                GifFrame source = frames[k * skip];
                float delay = 0f;
                for (int j = k * skip; j < Mathf.Min(frames.Length, (k + 1) * skip); j++) delay += frames[j].Delay;
                kept[k] = new GifFrame
                {
                    Texture = source.Texture,
                    Delay = delay,
                    Hash = source.Hash,
                    Width = source.Width,
                    Height = source.Height,
                    Uv = source.Uv
                };
            }
            return kept;
        }
        catch { return null; }
    }

    /// <summary>
    /// A GIF just appeared or changed in a watched folder: its old failure marks are dropped, and a
    /// current atlas is loaded. A missing or older atlas is left to the bake that the caller starts
    /// next, so that bake keeps its preload.
    /// </summary>
    internal static void StartGifDecodeOnly(string image)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return;
            // Dropping the retry gate and the failure mark lets a replaced file be tried at once.
            s_gifRetryAt.Remove(name);
            s_failed.Remove(name);
            string path = SprayPaintPlugin.ResolveImagePath(name);
            if (string.IsNullOrEmpty(path) || !IsGifFile(path)) return;
            string atlas = GifDecoder.AtlasPath(path);
            // Only an atlas at least as new as the GIF is loaded here; otherwise FramesFor is not
            // called at all.
            if (!string.IsNullOrEmpty(atlas) && File.Exists(atlas)
                && File.GetLastWriteTimeUtc(atlas) >= File.GetLastWriteTimeUtc(path))
                FramesFor(name);
        }
        catch { }
    }

    internal static void RebakeSelectedGifAtlas(string image)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            string path = SprayPaintPlugin.ResolveImagePath(name);
            if (string.IsNullOrEmpty(path) || !IsGifFile(path)) return;
            s_gifRetryAt.Remove(name);
            // The retry gate is cleared first so the next FramesFor asks GifDecoder straight away.
            GifDecoder.BeginAtlasBake(Path.GetFullPath(path), true, true);
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] gif atlas rebake " + name);
        }
        catch { }
    }

    /// <summary>
    /// Hot-swap hook for multi-page atlases: decals of that GIF get their frames now instead of at
    /// the next poll.
    /// </summary>
    internal static void NotifyGifAtlasReady(string fileName)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(fileName);
            if (string.IsNullOrEmpty(name)) return;
            s_gifRetryAt.Remove(name);
            GifFrame[] frames = null;
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                if (!d.IsGif || d.Root == null || !string.Equals(d.Image, name, StringComparison.OrdinalIgnoreCase)) continue;
                // Decals already animating more than one frame are left alone; pending decals and
                // single-frame ones get the new frames.
                if (!d.GifPending && d.Animator != null && d.Animator.Frames != null && d.Animator.Frames.Length > 1) continue;
                // Frames are fetched once and shared by every matching decal; if they are not
                // there yet the method returns, and the decals wait for the next poll.
                if (frames == null) frames = GetGifFramesForAnimator(name);
                if (frames == null || frames.Length == 0) return;
                InstallGifFrames(d, frames);
            }
        }
        catch { }
    }

    /// <summary>
    /// Every GIF texture a decal still shows, including single-frame GIFs without an animator, so
    /// GifDecoder's purges leave them alone.
    /// </summary>
    internal static void CollectGifTextures(HashSet<Texture2D> used)
    {
        try
        {
            if (used == null) return;
            for (int i = 0; i < s_decals.Count; i++)
            {
                Decal d = s_decals[i];
                if (!d.IsGif || d.Root == null) continue;
                // The decal's texture, its animator's frames and the material's main texture are
                // all collected, since any of them may be what a renderer draws.
                if ((object)d.Texture != null) used.Add(d.Texture);
                if (d.Animator != null && d.Animator.Frames != null)
                {
                    Texture2D[] frames = d.Animator.Frames;
                    for (int j = 0; j < frames.Length; j++)
                        if ((object)frames[j] != null) used.Add(frames[j]);
                }
                Texture2D main = d.Material != null ? d.Material.mainTexture as Texture2D : null;
                if ((object)main != null) used.Add(main);
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // Static images
    // ---------------------------------------------------------------------

    private static string Stamp(string path)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            // Example: a 2048-byte file gives "2048|" followed by its UTC write ticks; any change
            // of size or write time gives a new stamp.
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }
        catch { return ""; }
    }

    private static void MarkFailed(string name, string path, string reason)
    {
        string stamp = Stamp(path);
        string old;
        // The same failure on the same file version is recorded and logged only once.
        if (s_failed.TryGetValue(name, out old) && old == stamp) return;
        s_failed[name] = stamp;
        SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] image could not be loaded: " + name + " (" + reason + ")");
    }

    /// <summary>
    /// A name queued here that has left AsyncTextureQueued without a texture was refused or failed
    /// to decode; it is not asked again until the file changes.
    /// </summary>
    private static bool IsFailed(string name, string path)
    {
        string stamp;
        if (s_failed.TryGetValue(name, out stamp))
        {
            // A changed stamp means the file was replaced, so the mark is dropped and loading may
            // be tried again.
            if (stamp == Stamp(path)) return true;
            s_failed.Remove(name);
        }
        // Requested here, gone from the queued set and still without a texture means the queue let
        // the name go without StoreAsyncTexture, which clears s_requested itself.
        if (s_requested.Contains(name) && !SprayPaintState.AsyncTextureQueued.ContainsKey(name) && !HasTexture(name))
        {
            s_requested.Remove(name);
            MarkFailed(name, path, "not a decodable PNG/JPG");
            return true;
        }
        return false;
    }

    /// <summary>
    /// For decals still waiting: the file is gone, or the image failed to load.
    /// </summary>
    private static bool ImageFailed(string name)
    {
        string path = SprayPaintPlugin.ResolveImagePath(name);
        // A name that no longer resolves means the file is gone.
        if (string.IsNullOrEmpty(path)) return true;
        // GIFs fail only through the mark FramesFor sets for a non-GIF file; static images also
        // fail through the request check in IsFailed.
        return IsGifImage(name) ? s_failed.ContainsKey(name) : IsFailed(name, path);
    }

    private static Texture2D CurrentTexture(string name)
    {
        Texture2D texture;
        if (s_textures.TryGetValue(name, out texture) && texture != null) return texture;
        // The retired texture is the fallback while an invalidated image is being made again.
        if (s_retired.TryGetValue(name, out texture) && texture != null) return texture;
        return null;
    }

    private static void Touch(string name)
    {
        s_textureOrder.Remove(name);
        s_textureOrder.Add(name);
    }

    /// <summary>
    /// Static images start loading here: from the disk cache when it is current, otherwise through
    /// the async decode queue. GIFs load or bake their atlas.
    /// </summary>
    internal static void Prewarm(string image)
    {
        try
        {
            if (string.IsNullOrEmpty(image)) return;
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return;
            if (IsGifImage(name))
            {
                FramesFor(name);
                return;
            }
            // Only s_textures counts here, so a name with just a retired texture still gets a
            // fresh load.
            if (HasTexture(name)) return;
            string path = SprayPaintPlugin.ResolveImagePath(name);
            if (string.IsNullOrEmpty(path)) return;
            if (IsFailed(name, path)) return;
            // Already queued: a second request would decode the file twice.
            if (SprayPaintState.AsyncTextureQueued.ContainsKey(name)) return;
            if (TryLoadDiskCache(name, path)) return;
            // TryAdd makes sure only one caller enqueues the name, even if another adds it between
            // the check above and here.
            if (SprayPaintState.AsyncTextureQueued.TryAdd(name, 0))
            {
                s_requested.Add(name);
                SprayPaintState.AsyncTextureQueue.Enqueue(name);
            }
        }
        catch { }
    }

    internal static bool HasTexture(string image)
    {
        try
        {
            Texture2D texture;
            return !string.IsNullOrEmpty(image) && s_textures.TryGetValue(image, out texture) && texture != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// A local spray waits until this is true. A name that is not loaded starts loading here; an
    /// image that cannot be found or decoded stays not ready, so the spray is dropped.
    /// </summary>
    internal static bool IsLocalImageReady(string image)
    {
        try
        {
            // No image means a solid spray, which is always ready.
            if (string.IsNullOrEmpty(image)) return true;
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return false;
            if (IsGifImage(name)) return IsGifReady(name);
            if (HasTexture(name)) return true;
            Prewarm(name);
            // A disk-cache hit inside Prewarm builds the texture at once, so this can turn true in
            // the same call; a queued decode turns true on a later call.
            return HasTexture(name);
        }
        catch { return false; }
    }

    /// <summary>
    /// Takes the decoded full-size texture: MaxTextureSize, static brightness and gamma and the
    /// horizontal flip are applied, the result is cached in memory and on disk, swapped into the
    /// decals waiting for it, and queued for BC7 when that is on.
    /// </summary>
    internal static void StoreAsyncTexture(string image, Texture2D texture)
    {
        byte dummy;
        string name = SprayFileTransfer.SafeFileName(image);
        try
        {
            if (string.IsNullOrEmpty(name) || texture == null) return;
            int w = texture.width;
            int h = texture.height;
            // The pixels are copied out and the decoded texture is destroyed before processing, so
            // only the processed copy remains.
            Color32[] pixels = texture.GetPixels32();
            UnityEngine.Object.Destroy(texture);
            ProcessStatic(ref pixels, ref w, ref h);
            // The texture is installed before the disk cache is written; a failed write is logged
            // by WriteTextureCache and does not undo it.
            PutTexture(name, BuildStaticTexture(name, pixels, w, h));
            string path = SprayPaintPlugin.ResolveImagePath(name);
            if (!string.IsNullOrEmpty(path) && Flag(SprayPaintPlugin.CfgStaticTextureCache, true))
                WriteTextureCache(name, path, pixels, w, h);
            // The same processed pixels feed the BC7 job, which clones or resizes them before the
            // worker gets them.
            QueueStaticBc7(name, pixels, w, h);
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] texture ready " + name + " " + w + "x" + h);
        }
        catch (Exception ex)
        {
            SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] texture store failed: " + name + " " + ex.Message);
        }
        finally
        {
            // Runs whether storing succeeded or not, clearing this name's request and queue marks.
            if (!string.IsNullOrEmpty(name))
            {
                s_requested.Remove(name);
                SprayPaintState.AsyncTextureQueued.TryRemove(name, out dummy);
            }
        }
    }

    private static void ProcessStatic(ref Color32[] pixels, ref int w, ref int h)
    {
        int tw, th;
        // The downscale comes first, so the curve and the flip touch fewer pixels.
        Fit(w, h, Whole(SprayPaintPlugin.CfgMaxTextureSize, 0), out tw, out th);
        if (tw != w || th != h)
        {
            pixels = Resize(pixels, w, h, tw, th);
            w = tw;
            h = th;
        }
        float brightness = StaticBrightness();
        float gamma = StaticGamma();
        if (brightness != 1f || gamma != 1f)
        {
            // One 256-entry lookup table serves all three channels. Example: brightness 1 and
            // gamma 2 map 128 to 64, since (128/255)^2 * 255 is about 64.25.
            byte[] curve = new byte[256];
            for (int i = 0; i < 256; i++)
                curve[i] = (byte)Mathf.Clamp(Mathf.Pow(i / 255f * brightness, gamma) * 255f, 0f, 255f);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // Alpha passes through unchanged.
                pixels[i] = new Color32(curve[c.r], curve[c.g], curve[c.b], c.a);
            }
        }
        // The horizontal flip undoes the mirrored quad described in QuadMesh; the disk cache
        // stores the flipped pixels, and the signature records the flag.
        if (Flag(SprayPaintPlugin.CfgFlipStaticImages, true))
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                // Swaps toward the middle of each row; an odd width leaves the centre column in
                // place.
                for (int x = 0, x2 = w - 1; x < x2; x++, x2--)
                {
                    Color32 t = pixels[row + x];
                    pixels[row + x] = pixels[row + x2];
                    pixels[row + x2] = t;
                }
            }
        }
    }

    private static void Fit(int w, int h, int max, out int tw, out int th)
    {
        tw = w;
        th = h;
        // A max of 0 or less, or an image already inside the box, keeps its size.
        if (max <= 0 || (w <= max && h <= max)) return;
        // Example: 4000x1000 with max 1024 scales by 0.256 to 1024x256; the clamp keeps each side
        // between 1 and max.
        float scale = Mathf.Min((float)max / w, (float)max / h);
        tw = Mathf.Clamp(Mathf.RoundToInt(w * scale), 1, max);
        th = Mathf.Clamp(Mathf.RoundToInt(h * scale), 1, max);
    }

    /// <summary>
    /// Box filter when shrinking (each target pixel averages the source pixels it covers), nearest
    /// pixel when growing.
    /// </summary>
    private static Color32[] Resize(Color32[] src, int sw, int sh, int tw, int th)
    {
        Color32[] dst = new Color32[tw * th];
        for (int ty = 0; ty < th; ty++)
        {
            // Long arithmetic keeps ty * sh from overflowing an int. Example: 1000 rows shrunk to
            // 256 give target row 0 the source rows 0 to 2; when growing, y1 is y0 + 1, a single
            // source row.
            int y0 = (int)((long)ty * sh / th);
            int y1 = Math.Max(y0 + 1, (int)((long)(ty + 1) * sh / th));
            for (int tx = 0; tx < tw; tx++)
            {
                int x0 = (int)((long)tx * sw / tw);
                int x1 = Math.Max(x0 + 1, (int)((long)(tx + 1) * sw / tw));
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                for (int y = y0; y < y1 && y < sh; y++)
                {
                    int row = y * sw;
                    for (int x = x0; x < x1 && x < sw; x++)
                    {
                        Color32 c = src[row + x];
                        r += c.r; g += c.g; b += c.b; a += c.a;
                        n++;
                    }
                }
                // n is at least 1 for valid sizes; the guard keeps the division defined
                // regardless.
                if (n == 0) n = 1;
                dst[ty * tw + tx] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            }
        }
        return dst;
    }

    private static Texture2D BuildStaticTexture(string name, Color32[] pixels, int w, int h)
    {
        // Mipmapped, linear RGBA32; the CPU copy is released after upload, so these textures
        // cannot be read back.
        Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
        texture.name = "SprayTex_" + name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        return texture;
    }

    private static bool IsTextureInUse(Texture2D texture)
    {
        // A linear scan of all decals: a texture is in use if a live decal shows it directly or
        // through its material.
        for (int i = 0; i < s_decals.Count; i++)
        {
            Decal d = s_decals[i];
            if (d.Root != null && (d.Texture == texture || (d.Material != null && d.Material.mainTexture == texture))) return true;
        }
        return false;
    }

    /// <summary>
    /// Caches the texture, points the image's materials and decals at it, shows decals that were
    /// waiting, and destroys the texture it replaces.
    /// </summary>
    private static void PutTexture(string name, Texture2D texture)
    {
        // old is the live texture, or the retired one when no live texture exists, as
        // CurrentTexture finds them.
        Texture2D old = CurrentTexture(name);
        s_textures[name] = texture;
        // Removing the retired entry hands the image back to the new texture; the old one is
        // destroyed at the end.
        s_retired.Remove(name);
        Touch(name);
        string prefix = "img|" + name.ToLowerInvariant() + "|";
        foreach (KeyValuePair<string, Material> pair in s_materials)
        {
            // Updates every opacity variant of this image's material, including ones no decal uses
            // right now.
            if (pair.Value != null && pair.Key.StartsWith(prefix, StringComparison.Ordinal)) pair.Value.mainTexture = texture;
        }
        for (int i = 0; i < s_decals.Count; i++)
        {
            Decal d = s_decals[i];
            // GIF decals with the same name are skipped, since they take frames from GifDecoder,
            // not from this cache.
            if (d.IsGif || d.Root == null || !string.Equals(d.Image, name, StringComparison.OrdinalIgnoreCase)) continue;
            d.Texture = texture;
            if (d.Material != null) d.Material.mainTexture = texture;
            d.Aspect = (float)texture.width / Mathf.Max(1, texture.height);
            ApplyScale(d);
            if (d.WaitingTexture)
            {
                d.WaitingTexture = false;
                ApplyRenderers(d);
            }
        }
        // The old texture is destroyed only after every material and decal points at the new one;
        // a BC7 result replacing the RGBA texture passes through here too.
        if (old != null && old != texture) UnityEngine.Object.Destroy(old);
    }

    private static void DropTexture(string name)
    {
        Texture2D texture;
        if (s_textures.TryGetValue(name, out texture))
        {
            s_textures.Remove(name);
            // A texture a decal still shows is only removed from the cache and stays alive for
            // that decal.
            if (texture != null && !IsTextureInUse(texture)) UnityEngine.Object.Destroy(texture);
        }
        if (s_retired.TryGetValue(name, out texture))
        {
            s_retired.Remove(name);
            if (texture != null && !IsTextureInUse(texture)) UnityEngine.Object.Destroy(texture);
        }
        s_textureOrder.Remove(name);
    }

    // ---------------------------------------------------------------------
    // Disk caches (Sprays/.texturecache, registered in .cache/index.tsv)
    // ---------------------------------------------------------------------

    private static string CacheFile(string image, string extension)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            // GIFs have no static cache files here; their atlas files belong to GifDecoder.
            if (string.IsNullOrEmpty(name) || IsGifImage(name)) return null;
            // Example: "tag.png" gives SprayFolder/.texturecache/tag.png.texcache.
            return Path.Combine(SprayPaintPlugin.SprayFolder, ".texturecache", name + extension);
        }
        catch { return null; }
    }

    /// <summary>
    /// The processed RGBA cache of a static image: name only, no disk access; null for GIFs.
    /// </summary>
    internal static string TextureCachePath(string image)
    {
        return CacheFile(image, ".texcache");
    }

    internal static string StaticBc7CachePath(string image)
    {
        return CacheFile(image, ".bc7cache");
    }

    /// <summary>
    /// Header: magic, source size and write ticks, the settings signature, width, height; then the
    /// RGBA32 rows bottom-up, or the BC7 blocks.
    /// </summary>
    private static void WriteCacheFile(string cachePath, string magic, string sourcePath, string signature, int w, int h, byte[] data)
    {
        FileInfo source = new FileInfo(sourcePath);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
        // Writes to a .tmp file and then moves it over the cache, so the real name never holds a
        // half-written file.
        string tmp = cachePath + ".tmp";
        using (FileStream fs = File.Create(tmp))
        using (BinaryWriter bw = new BinaryWriter(fs))
        {
            bw.Write(Encoding.ASCII.GetBytes(magic));
            bw.Write(source.Length);
            bw.Write(source.LastWriteTimeUtc.Ticks);
            // BinaryWriter writes the string with a length prefix, which ReadString reads back.
            bw.Write(signature);
            bw.Write(w);
            bw.Write(h);
            // The length stored before the data lets ReadCacheFile reject truncated files.
            bw.Write(data.Length);
            bw.Write(data);
        }
        if (File.Exists(cachePath)) File.Delete(cachePath);
        File.Move(tmp, cachePath);
    }

    private static byte[] ReadCacheFile(string cachePath, string magic, string sourcePath, string signature, out int w, out int h)
    {
        w = 0;
        h = 0;
        try
        {
            if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath)) return null;
            FileInfo source = new FileInfo(sourcePath);
            using (FileStream fs = File.OpenRead(cachePath))
            using (BinaryReader br = new BinaryReader(fs))
            {
                if (Encoding.ASCII.GetString(br.ReadBytes(magic.Length)) != magic) return null;
                // A source file with another size or write time, or a cache made with other
                // settings, counts as stale; null sends the caller back to decoding.
                if (br.ReadInt64() != source.Length || br.ReadInt64() != source.LastWriteTimeUtc.Ticks) return null;
                if (br.ReadString() != signature) return null;
                w = br.ReadInt32();
                h = br.ReadInt32();
                int length = br.ReadInt32();
                // Sides up to 16384 and a length no larger than the file bound how much a damaged
                // header can make ReadBytes allocate.
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || length <= 0 || length > fs.Length) return null;
                byte[] data = br.ReadBytes(length);
                return data.Length == length ? data : null;
            }
        }
        catch { return null; }
    }

    private static void WriteTextureCache(string name, string path, Color32[] pixels, int w, int h)
    {
        try
        {
            string cache = TextureCachePath(name);
            if (string.IsNullOrEmpty(cache)) return;
            // Four bytes per pixel in RGBA order, with rows kept bottom-up as in the Color32
            // array.
            byte[] data = new byte[pixels.Length * 4];
            for (int i = 0, o = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                data[o++] = c.r; data[o++] = c.g; data[o++] = c.b; data[o++] = c.a;
            }
            WriteCacheFile(cache, "SPTEX1", path, StaticSignature(false), w, h, data);
            // The cache file is registered against its source path in the shared index.
            SprayCacheIndex.Register(path, cache);
        }
        catch (Exception ex)
        {
            SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] texture cache write failed: " + name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Uses a current BC7 cache when static BC7 is on, else a current RGBA cache, so the image is
    /// ready without decoding.
    /// </summary>
    private static bool TryLoadDiskCache(string name, string path)
    {
        try
        {
            if (!Flag(SprayPaintPlugin.CfgStaticTextureCache, true)) return false;
            int w, h;
            if (UseStaticBc7())
            {
                string bcCache = StaticBc7CachePath(name);
                byte[] raw = ReadCacheFile(bcCache, "SPBC7T1", path, StaticSignature(true), out w, out h);
                // BC7 data must hold exactly 16 bytes per 4x4 block. Example: 256x130 has 64 by 33
                // blocks, so 33792 bytes.
                if (raw != null && raw.Length == ((w + 3) / 4) * ((h + 3) / 4) * 16)
                {
                    PutTexture(name, BuildBc7Texture(name, w, h, raw));
                    SprayCacheIndex.Register(path, bcCache);
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] texture cache hit " + name + " " + w + "x" + h + " bc7");
                    return true;
                }
            }
            // With BC7 on but no matching BC7 cache, the RGBA cache still serves and queues a
            // fresh BC7 job.
            string cache = TextureCachePath(name);
            byte[] data = ReadCacheFile(cache, "SPTEX1", path, StaticSignature(false), out w, out h);
            if (data == null || data.Length != w * h * 4) return false;
            Color32[] pixels = new Color32[w * h];
            for (int i = 0, o = 0; i < pixels.Length; i++, o += 4)
                pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            PutTexture(name, BuildStaticTexture(name, pixels, w, h));
            SprayCacheIndex.Register(path, cache);
            QueueStaticBc7(name, pixels, w, h);
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] texture cache hit " + name + " " + w + "x" + h);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletes the oldest files in .texturecache while the folder is above StaticTextureCacheMaxMB.
    /// </summary>
    private static void TrimDiskCache()
    {
        try
        {
            int maxMb = Whole(SprayPaintPlugin.CfgStaticTextureCacheMaxMB, 512);
            if (maxMb <= 0) return;
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(SprayPaintPlugin.SprayFolder, ".texturecache"));
            if (!dir.Exists) return;
            FileInfo[] files = dir.GetFiles();
            long total = 0;
            for (int i = 0; i < files.Length; i++) total += files[i].Length;
            // Example: 512 MB allows 536870912 bytes; the oldest-written files are deleted until
            // the total is at or under that.
            long budget = (long)maxMb * 1024L * 1024L;
            if (total <= budget) return;
            // Sorted by last write time, so the least recently written files go first, whatever
            // kind of cache they are.
            Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            for (int i = 0; i < files.Length && total > budget; i++)
            {
                try
                {
                    long length = files[i].Length;
                    // A file that cannot be deleted is skipped, and its size still counts toward
                    // the total.
                    files[i].Delete();
                    total -= length;
                }
                catch { }
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // Static BC7
    // ---------------------------------------------------------------------

    /// <summary>
    /// BC7 takes whole 4x4 blocks, so the job is scaled to fit StaticBC7MaxSize with both sides
    /// rounded to multiples of 4.
    /// </summary>
    private static void QueueStaticBc7(string name, Color32[] pixels, int w, int h)
    {
        try
        {
            if (!UseStaticBc7()) return;
            int tw, th;
            // The limit is at least 4, so at least one block fits.
            Fit(w, h, Mathf.Max(4, Whole(SprayPaintPlugin.CfgStaticBC7MaxSize, 512)), out tw, out th);
            // Each side rounds up to a multiple of 4. Example: 510x130 becomes 512x132.
            tw = Mathf.Max(4, (tw + 3) & ~3);
            th = Mathf.Max(4, (th + 3) & ~3);
            // The worker gets its own array: a clone when no resize is needed, otherwise the
            // resized copy.
            Color32[] job = tw == w && th == h ? (Color32[])pixels.Clone() : Resize(pixels, w, h, tw, th);
            SprayPaintState.StaticBc7Jobs.Enqueue(new SprayPaintState.StaticBc7Job
            {
                Image = name,
                Width = tw,
                Height = th,
                Pixels = job,
                Generation = s_staticGeneration,
                CachePath = StaticBc7CachePath(name)
            });
        }
        catch { }
    }

    internal static void ProcessStaticBc7Queue()
    {
        try
        {
            // At most one encode runs at a time: Wait(0) takes the gate without blocking, and the
            // worker releases it when done, so calling this every frame is cheap.
            if (SprayPaintState.StaticBc7Jobs.IsEmpty) return;
            if (!SprayPaintState.StaticBc7Gate.Wait(0)) return;
            SprayPaintState.StaticBc7Job job;
            if (!SprayPaintState.StaticBc7Jobs.TryDequeue(out job) || job == null)
            {
                SprayPaintState.StaticBc7Gate.Release();
                return;
            }
            // Settings, the source path and the signature are read here on the main thread and
            // captured, so the worker reads no config.
            bool writeCache = Flag(SprayPaintPlugin.CfgStaticTextureCache, true);
            string source = SprayPaintPlugin.ResolveImagePath(job.Image);
            string signature = StaticSignature(true);
            try
            {
                Task.Factory.StartNew(delegate
                {
                    Il2CppThreadScope.AttachCurrentThread();
                    SprayPaintState.StaticBc7Result result = new SprayPaintState.StaticBc7Result
                    {
                        Image = job.Image,
                        Width = job.Width,
                        Height = job.Height,
                        Generation = job.Generation
                    };
                    try
                    {
                        byte[] raw;
                        if (!Bc7fEncoder.TryCompress(job.Pixels, job.Width, job.Height, out raw) || raw == null)
                            throw new Exception("bc7f compress failed");
                        result.Raw = raw;
                        if (writeCache && !string.IsNullOrEmpty(job.CachePath) && !string.IsNullOrEmpty(source))
                        {
                            try { WriteCacheFile(job.CachePath, "SPBC7T1", source, signature, job.Width, job.Height, raw); }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;
                    }
                    finally
                    {
                        // The result is queued even on failure and the gate is released in the
                        // same finally, so neither is lost when compression throws.
                        SprayPaintState.StaticBc7Results.Enqueue(result);
                        SprayPaintState.StaticBc7Gate.Release();
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch
            {
                // If the task could not be started, the gate is released here instead.
                SprayPaintState.StaticBc7Gate.Release();
            }
        }
        catch { }
    }

    private static Texture2D BuildBc7Texture(string name, int w, int h, byte[] raw)
    {
        // No mipmaps, since the raw data holds only the top level; Apply(false, true) uploads it
        // and drops the CPU copy.
        Texture2D texture = new Texture2D(w, h, TextureFormat.BC7, false, false);
        texture.name = "SprayTex_" + name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.LoadRawTextureData(raw);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Results from before the last invalidation, failed ones, and those of images no longer
    /// cached are dropped; the others replace the RGBA texture.
    /// </summary>
    internal static void ProcessStaticBc7Results()
    {
        SprayPaintState.StaticBc7Result result;
        // Drains every finished result on each call.
        while (SprayPaintState.StaticBc7Results.TryDequeue(out result))
        {
            try
            {
                if (result == null || result.Generation != s_staticGeneration) continue;
                if (!string.IsNullOrEmpty(result.Error) || result.Raw == null)
                {
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] static bc7 failed: " + result.Image + " " + result.Error);
                    continue;
                }
                // An image dropped from the cache since its job started is not brought back.
                if (!HasTexture(result.Image)) continue;
                PutTexture(result.Image, BuildBc7Texture(result.Image, result.Width, result.Height, result.Raw));
                string source = SprayPaintPlugin.ResolveImagePath(result.Image);
                string cache = StaticBc7CachePath(result.Image);
                // Registered only if the worker's write produced the file.
                if (!string.IsNullOrEmpty(source) && File.Exists(cache)) SprayCacheIndex.Register(source, cache);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] static bc7 ready " + result.Image + " " + result.Width + "x" + result.Height);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------------
    // Previews
    // ---------------------------------------------------------------------

    internal static bool TryGetPreview(string image, out Texture2D texture)
    {
        texture = null;
        try
        {
            if (string.IsNullOrEmpty(image)) return false;
            string path = SprayPaintPlugin.ResolveImagePath(image);
            if (string.IsNullOrEmpty(path)) return false;
            // GIF previews live in GifDecoder, static ones here by full path; unlike
            // GetPreviewFile, this never queues a load.
            if (IsGifImage(path)) return GifDecoder.TryGetPreview(path, out texture);
            return s_previews.TryGetValue(Path.GetFullPath(path), out texture) && texture != null;
        }
        catch { return false; }
    }

    internal static Texture2D GetPreview(string image)
    {
        try
        {
            if (string.IsNullOrEmpty(image)) return null;
            string path = SprayPaintPlugin.ResolveImagePath(image);
            if (string.IsNullOrEmpty(path)) return null;
            return GetPreviewFile(path);
        }
        catch { return null; }
    }

    /// <summary>
    /// Preview of any file: the cached texture, or null after queueing its load once.
    /// </summary>
    internal static Texture2D GetPreviewFile(string fullPath)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath)) return null;
            if (IsGifImage(fullPath)) return GifDecoder.GetPreview(fullPath);
            Texture2D texture;
            // The key is the full path, so different spellings of the same path share one preview.
            if (s_previews.TryGetValue(Path.GetFullPath(fullPath), out texture) && texture != null) return texture;
            QueueStaticPreview(fullPath);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Decodes a thumbnail of at most PreviewSize pixels on a worker; the main thread uploads it in
    /// ProcessStaticPreviewUploads.
    /// </summary>
    internal static void QueueStaticPreview(string fullPath)
    {
        string key = null;
        try
        {
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return;
            key = Path.GetFullPath(fullPath);
            // Images already previewed or marked failed are skipped, and TryAdd on PreviewJobs
            // lets only one worker per path start.
            if (s_previews.ContainsKey(key) || s_previewFailed.Contains(key)) return;
            if (!SprayPaintState.PreviewJobs.TryAdd(key, 0)) return;
            string path = key;
            Task.Factory.StartNew(delegate
            {
                Il2CppThreadScope.AttachCurrentThread();
                try
                {
                    ImageResult decoded;
                    using (FileStream fs = File.OpenRead(path))
                    {
                        // StbImageSharp decodes to four bytes per pixel, top row first.
                        decoded = ImageResult.FromStream(fs, ColorComponents.RedGreenBlueAlpha);
                    }
                    if (decoded == null || decoded.Data == null || decoded.Width <= 0 || decoded.Height <= 0
                        || decoded.Data.Length != decoded.Width * decoded.Height * 4)
                        throw new Exception("no pixels");
                    int sw = decoded.Width;
                    int sh = decoded.Height;
                    // Rows are turned bottom-up as Unity textures expect.
                    Color32[] full = new Color32[sw * sh];
                    byte[] data = decoded.Data;
                    for (int y = 0; y < sh; y++)
                    {
                        // Example: with sh 100, output row 0 reads source row 99.
                        int src = (sh - 1 - y) * sw * 4;
                        int dst = y * sw;
                        for (int x = 0; x < sw; x++, src += 4)
                            full[dst + x] = new Color32(data[src], data[src + 1], data[src + 2], data[src + 3]);
                    }
                    int tw, th;
                    // Example: 800x600 fits into 128 as 128x96.
                    Fit(sw, sh, PreviewSize, out tw, out th);
                    Color32[] colors = tw == sw && th == sh ? full : Resize(full, sw, sh, tw, th);
                    SprayPaintState.PreviewResults.Enqueue(new SprayPaintState.PreviewResult { Path = path, Width = tw, Height = th, Colors = colors });
                }
                catch (Exception ex)
                {
                    // Failures come back as results too, so the main thread can clear the job and
                    // record the failure.
                    SprayPaintState.PreviewResults.Enqueue(new SprayPaintState.PreviewResult { Path = path, Error = ex.Message });
                }
            }, TaskCreationOptions.LongRunning);
        }
        catch
        {
            byte dummy;
            // If the task could not be started, the job mark is removed so a later call can try
            // again.
            if (key != null) SprayPaintState.PreviewJobs.TryRemove(key, out dummy);
        }
    }

    internal static void ProcessStaticPreviewUploads(int budget)
    {
        SprayPaintState.PreviewResult result;
        // budget caps the uploads per call; results left over wait for the next call.
        while (budget-- > 0 && SprayPaintState.PreviewResults.TryDequeue(out result))
        {
            try
            {
                if (result == null || string.IsNullOrEmpty(result.Path)) continue;
                byte dummy;
                // The job mark is cleared first, for failures as well.
                SprayPaintState.PreviewJobs.TryRemove(result.Path, out dummy);
                if (!string.IsNullOrEmpty(result.Error) || result.Colors == null)
                {
                    // The failed path is not tried again until DropPreview or ClearImageCache
                    // clears the mark.
                    s_previewFailed.Add(result.Path);
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] preview decode failed: " + result.Path + " " + result.Error);
                    continue;
                }
                // An existing preview keeps the first upload.
                if (s_previews.ContainsKey(result.Path)) continue;
                Texture2D texture = new Texture2D(result.Width, result.Height, TextureFormat.RGBA32, false, false);
                texture.name = "SprayPreview_" + Path.GetFileName(result.Path);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.SetPixels32(result.Colors);
                // No mipmaps, and Apply(false, false) keeps the texture readable.
                texture.Apply(false, false);
                s_previews[result.Path] = texture;
                s_previewOrder.Remove(result.Path);
                s_previewOrder.Add(result.Path);
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] preview upload failed: " + ex.Message);
            }
        }
    }

    private static void DropPreview(string key)
    {
        Texture2D texture;
        if (s_previews.TryGetValue(key, out texture))
        {
            s_previews.Remove(key);
            if (texture != null) UnityEngine.Object.Destroy(texture);
        }
        s_previewOrder.Remove(key);
        // The failure mark goes too, so the file may be tried again.
        s_previewFailed.Remove(key);
    }

    // ---------------------------------------------------------------------
    // Cache management
    // ---------------------------------------------------------------------

    private static HashSet<string> ImagesInUse()
    {
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only live decals count, and solid sprays with an empty Image are left out.
        for (int i = 0; i < s_decals.Count; i++)
            if (s_decals[i].Root != null && !string.IsNullOrEmpty(s_decals[i].Image)) used.Add(s_decals[i].Image);
        return used;
    }

    /// <summary>
    /// Frees one image's texture, GIF frames and load state; decals still showing a texture keep
    /// it.
    /// </summary>
    private static void ReleaseImage(string name)
    {
        byte dummy;
        // DropTexture spares a texture decals still show; the load marks after it are cleared so
        // the name counts as never requested.
        DropTexture(name);
        s_requested.Remove(name);
        s_failed.Remove(name);
        s_gifRetryAt.Remove(name);
        SprayPaintState.AsyncTextureQueued.TryRemove(name, out dummy);
        GifEntry entry;
        if (s_gifs.TryGetValue(name, out entry))
        {
            s_gifs.Remove(name);
            s_gifOrder.Remove(name);
            // GifDecoder is given the same full path that FramesFor used.
            GifDecoder.ReleaseMemoryOnly(entry.Path);
        }
    }

    /// <summary>
    /// Destroys materials no decal uses, oldest first, until at most keep remain.
    /// </summary>
    private static void ReleaseUnusedMaterials(int keep)
    {
        HashSet<Material> used = new HashSet<Material>();
        for (int i = 0; i < s_decals.Count; i++)
            if (s_decals[i].Root != null && s_decals[i].Material != null) used.Add(s_decals[i].Material);
        // Walks the LRU list from the oldest entry: a used material is stepped over, any other is
        // removed in place, until at most keep remain or the list ends.
        for (int i = 0; i < s_materialOrder.Count && s_materials.Count > keep; )
        {
            string key = s_materialOrder[i];
            Material material;
            // A key missing from the dictionary, or one whose material was destroyed, is removed
            // from the list too.
            s_materials.TryGetValue(key, out material);
            if (material != null && used.Contains(material))
            {
                i++;
                continue;
            }
            s_materials.Remove(key);
            s_materialOrder.RemoveAt(i);
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Leaving a level: textures, materials, previews and GIF frames are let go, and the selected
    /// image is loaded again (ImageCacheGeneration changes).
    /// </summary>
    internal static void ClearImageCache()
    {
        try
        {
            // Bumping the generation first makes ProcessStaticBc7Results drop any BC7 result still
            // under way.
            s_staticGeneration++;
            SprayPaintState.StaticBc7Job job;
            // BC7 jobs not yet started are discarded.
            while (SprayPaintState.StaticBc7Jobs.TryDequeue(out job)) { }
            List<string> names = new List<string>(s_textures.Keys);
            names.AddRange(s_retired.Keys);
            // Live and retired textures are both dropped; any a decal still shows are only
            // uncached, not destroyed.
            for (int i = 0; i < names.Count; i++) DropTexture(names[i]);
            ReleaseUnusedMaterials(0);
            List<string> previews = new List<string>(s_previews.Keys);
            for (int i = 0; i < previews.Count; i++) DropPreview(previews[i]);
            s_previewFailed.Clear();
            foreach (GifEntry entry in s_gifs.Values) GifDecoder.ReleaseMemoryOnly(entry.Path);
            s_gifs.Clear();
            s_gifOrder.Clear();
            s_gifRetryAt.Clear();
            s_requested.Clear();
            s_failed.Clear();
            string queued;
            // The async decode queue and its queued-name set are emptied, so names requested
            // earlier are not decoded from the queue afterwards.
            while (SprayPaintState.AsyncTextureQueue.TryDequeue(out queued)) { }
            SprayPaintState.AsyncTextureQueued.Clear();
            // Bumped last, so code watching ImageCacheGeneration sees the cleared state.
            s_imageCacheGeneration++;
        }
        catch { }
    }

    /// <summary>
    /// MaxTextureSize, static brightness/gamma or static BC7 changed: static textures are made
    /// again. Sprays keep showing the old texture until the new one replaces it; BC7 results from
    /// before are dropped; disk caches made with other settings no longer match.
    /// </summary>
    internal static void InvalidateStaticImageCache()
    {
        try
        {
            s_staticGeneration++;
            SprayPaintState.StaticBc7Job job;
            while (SprayPaintState.StaticBc7Jobs.TryDequeue(out job)) { }
            foreach (KeyValuePair<string, Texture2D> pair in s_textures)
            {
                if (pair.Value == null) continue;
                // An in-use texture moves to s_retired, so decals keep showing it and
                // CurrentTexture finds it until PutTexture replaces and destroys it; an older
                // retired texture for the same name is destroyed here.
                if (IsTextureInUse(pair.Value))
                {
                    Texture2D older;
                    if (s_retired.TryGetValue(pair.Key, out older) && older != null && older != pair.Value) UnityEngine.Object.Destroy(older);
                    s_retired[pair.Key] = pair.Value;
                }
                else
                {
                    // Textures no decal shows are destroyed at once.
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }
            // GIF state is left untouched, since GIF frames do not go through the static
            // processing.
            s_textures.Clear();
            s_textureOrder.Clear();
            s_requested.Clear();
            s_failed.Clear();
            string queued;
            while (SprayPaintState.AsyncTextureQueue.TryDequeue(out queued)) { }
            SprayPaintState.AsyncTextureQueued.Clear();
            s_imageCacheGeneration++;
            // Images on screen are requested again at once; their disk caches carry the old
            // signature, so unless one matches the current settings they are decoded afresh.
            foreach (string name in ImagesInUse())
                if (!IsGifImage(name)) Prewarm(name);
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] static image cache invalidated");
        }
        catch { }
    }

    /// <summary>
    /// Every 5 s: unused textures, materials and previews above their limits (oldest first), GIF
    /// frames above GifMemoryCacheCount/MB, and .texturecache above StaticTextureCacheMaxMB.
    /// </summary>
    internal static void TrimCaches()
    {
        try
        {
            HashSet<string> used = ImagesInUse();
            string selected = SprayPaintPlugin.SelectedImage;
            // Each limit is at least 1.
            int textureLimit = Mathf.Max(1, Whole(SprayPaintPlugin.CfgTextureCacheLimit, 64));
            // Walks textures from the least recently used: in-use and selected ones are stepped
            // over, others are dropped in place, so the count can stay above the limit when all
            // the rest are in use.
            for (int i = 0; i < s_textureOrder.Count && s_textures.Count > textureLimit; )
            {
                string name = s_textureOrder[i];
                if (used.Contains(name) || string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
                {
                    i++;
                    continue;
                }
                DropTexture(name);
            }

            ReleaseUnusedMaterials(Mathf.Max(1, Whole(SprayPaintPlugin.CfgMaterialCacheLimit, 64)));

            // Previews have no in-use check; the oldest uploads go first.
            int previewLimit = Mathf.Max(1, Whole(SprayPaintPlugin.CfgPreviewCacheLimit, 64));
            while (s_previewOrder.Count > previewLimit) DropPreview(s_previewOrder[0]);

            int gifCount = Whole(SprayPaintPlugin.CfgGifMemoryCacheCount, 0);
            long gifBudget = (long)Whole(SprayPaintPlugin.CfgGifMemoryCacheMB, 0) * 1024L * 1024L;
            // With both GIF limits at 0 or less, GIF frames are left alone.
            if (gifCount > 0 || gifBudget > 0)
            {
                long total = 0;
                foreach (GifEntry entry in s_gifs.Values) total += entry.Bytes;
                for (int i = 0; i < s_gifOrder.Count; )
                {
                    // Example: a count limit of 4 with 6 cached GIFs releases the two least
                    // recently used ones that are neither shown nor selected.
                    bool over = (gifCount > 0 && s_gifs.Count > gifCount) || (gifBudget > 0 && total > gifBudget);
                    if (!over) break;
                    string name = s_gifOrder[i];
                    if (used.Contains(name) || string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        continue;
                    }
                    GifEntry entry;
                    // The running total drops by the GifEntry estimate before ReleaseImage removes
                    // the entry.
                    if (s_gifs.TryGetValue(name, out entry)) total -= entry.Bytes;
                    ReleaseImage(name);
                }
            }

            // The disk cache is trimmed last, once per call.
            TrimDiskCache();
        }
        catch { }
    }

    /// <summary>
    /// Runs inside Load too (through the startup cache cleanup), when nothing is cached yet.
    /// </summary>
    internal static void PurgeMissingMemoryCaches()
    {
        try
        {
            List<string> names = new List<string>(s_textures.Keys);
            names.AddRange(s_retired.Keys);
            names.AddRange(s_gifs.Keys);
            // A name that no longer resolves to a file is released.
            for (int i = 0; i < names.Count; i++)
                if (string.IsNullOrEmpty(SprayPaintPlugin.ResolveImagePath(names[i]))) ReleaseImage(names[i]);
            List<string> previews = new List<string>(s_previews.Keys);
            // Previews are keyed by full path, so File.Exists checks them directly.
            for (int i = 0; i < previews.Count; i++)
                if (!File.Exists(previews[i])) DropPreview(previews[i]);
            GifDecoder.PurgeMissingSources();
        }
        catch { }
    }

    /// <summary>
    /// The image is about to be deleted: its memory caches and pending work go. Decals showing it
    /// keep their texture until they are removed.
    /// </summary>
    internal static void DeleteImageCaches(string image)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return;
            ReleaseImage(name);
            // Previews are dropped for both folders the name may live in.
            DropPreview(Path.GetFullPath(Path.Combine(SprayPaintPlugin.SprayFolder, name)));
            DropPreview(Path.GetFullPath(Path.Combine(SprayPaintPlugin.ReceivedFolder, name)));
            // Materials no decal uses go, this image's among them.
            ReleaseUnusedMaterials(0);
        }
        catch { }
    }

    /// <summary>
    /// Deletes the cache files named after the image (texture, BC7, GIF atlas and its pages),
    /// unless a file of the same name in the other folder still uses them.
    /// </summary>
    internal static void DeleteComputedCacheFiles(string image)
    {
        try
        {
            string name = SprayFileTransfer.SafeFileName(image);
            if (string.IsNullOrEmpty(name)) return;
            bool inSprays = File.Exists(Path.Combine(SprayPaintPlugin.SprayFolder, name));
            bool inReceived = File.Exists(Path.Combine(SprayPaintPlugin.ReceivedFolder, name));
            // When both folders hold the name, nothing is deleted: the caches are named after the
            // file alone and still serve the copy that stays.
            if (inSprays && inReceived) return;
            List<string> files = new List<string>();
            files.Add(TextureCachePath(name));
            files.Add(StaticBc7CachePath(name));
            if (IsGifImage(name))
            {
                string atlas = GifDecoder.AtlasPath(name);
                files.Add(atlas);
                // Page files .p1 to .p64 are tried, each deleted only if it exists.
                if (!string.IsNullOrEmpty(atlas))
                    for (int p = 1; p <= 64; p++) files.Add(atlas + ".p" + p);
            }
            for (int i = 0; i < files.Count; i++)
            {
                if (string.IsNullOrEmpty(files[i])) continue;
                try
                {
                    if (File.Exists(files[i])) File.Delete(files[i]);
                    // Leftover .tmp files from WriteCacheFile are deleted as well.
                    if (File.Exists(files[i] + ".tmp")) File.Delete(files[i] + ".tmp");
                }
                catch { }
            }
        }
        catch { }
    }
}
