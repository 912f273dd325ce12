/*
 * Plays a multi-frame image by swapping the texture and UV transform shown on up to two mesh
 * renderers and, optionally, on a shared material. While fewer than two frames are held and
 * `Image` is set, `Update` asks the decal factory for that image's frames at most every half
 * second. Once it has them, it converts each frame's UV rect into a scale/offset vector and clears
 * `Image`. Each later tick, `Update` advances one frame per elapsed frame delay in unscaled time.
 * It pushes the frame to both renderers through one reused property block and writes it straight
 * into the material.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace SprayPaint;

public class SprayGifAnimator : MonoBehaviour
{
    public Texture2D[] Frames;
    public Vector4[] Uvs;
    public float[] Delays;
    public MeshRenderer TargetRenderer;
    public MeshRenderer TargetRenderer2;
    public Material TargetMaterial;
    public string Image;

    private MaterialPropertyBlock m_block;
    private float m_nextImageCheck;
    private int m_index;
    private float m_timer;

    /// <summary>
    /// Returns true if either assigned renderer is visible, and also when neither is assigned, so a
    /// material-only animator keeps playing; an exception after a renderer was found counts as not
    /// visible.
    /// </summary>
    private bool IsAnyRendererVisible()
    {
        bool any = false;
        try
        {
            if (TargetRenderer != null)
            {
                any = true;
                if (TargetRenderer.isVisible) return true;
            }
            if (TargetRenderer2 != null)
            {
                any = true;
                if (TargetRenderer2.isVisible) return true;
            }
        }
        catch { }
        return !any;
    }

    void Update()
    {
        if (Frames == null || Frames.Length < 2)
        {
            if (!string.IsNullOrEmpty(Image))
            {
                // Throttles the frame lookup to one attempt per 0.5 seconds of unscaled time until
                // frames arrive.
                if (Time.unscaledTime < m_nextImageCheck) return;
                m_nextImageCheck = Time.unscaledTime + 0.5f;
                try
                {
                    GifFrame[] gifFrames = SprayDecalFactory.GetGifFramesForAnimator(Image);
                    if (gifFrames != null && gifFrames.Length > 1)
                    {
                        Texture2D[] textures = new Texture2D[gifFrames.Length];
                        float[] delays = new float[gifFrames.Length];
                        Vector4[] uvs = new Vector4[gifFrames.Length];
                        for (int i = 0; i < gifFrames.Length; i++)
                        {
                            textures[i] = gifFrames[i].Texture;
                            delays[i] = gifFrames[i].Delay;
                            Rect uv = gifFrames[i].Uv;
                            // Negating the width mirrors the frame horizontally, and offsetting by
                            // x + width keeps the same span: a rect of (0, 0, 0.5, 1) gives (-0.5,
                            // 1, 0.5, 0).
                            uvs[i] = new Vector4(-uv.width, uv.height, uv.x + uv.width, uv.y);
                        }
                        Frames = textures;
                        Uvs = uvs;
                        Delays = delays;
                        // Clearing the name stops further lookups; a failed or single-frame lookup
                        // leaves it set so it is retried.
                        Image = null;
                    }
                }
                catch { }
                if (Frames == null || Frames.Length < 2) return;
            }
        }
        if (Frames == null || Frames.Length < 2 || (TargetRenderer == null && TargetRenderer2 == null && TargetMaterial == null)) return;
        // A disabled first renderer pauses playback even if the second renderer is visible.
        if (TargetRenderer != null && !TargetRenderer.enabled) return;
        if (SprayPaintPlugin.CfgGifPauseOffscreen.Value && !IsAnyRendererVisible()) return;
        if (m_block == null) m_block = new MaterialPropertyBlock();

        m_timer += Time.unscaledDeltaTime;
        // The wait is the current frame's delay before moving on, with 0.1 s used when delays are
        // missing or too short; resetting the timer to zero drops any overshoot.
        float delay = Delays != null && m_index < Delays.Length ? Delays[m_index] : 0.1f;
        if (m_timer < delay) return;
        m_timer = 0f;
        m_index = (m_index + 1) % Frames.Length;
        // A null next frame is replaced by the first non-null frame found forward from it,
        // wrapping around; if every frame is null nothing is drawn this tick.
        if (Frames[m_index] == null)
        {
            for (int attempt = 0; attempt < Frames.Length; attempt++)
            {
                int candidate = (m_index + attempt) % Frames.Length;
                if (Frames[candidate] != null) { m_index = candidate; break; }
            }
            if (Frames[m_index] == null) return;
        }
        m_block.SetTexture("_MainTex", Frames[m_index]);
        // The fallback (-1, 1, 1, 0) mirrors the whole texture horizontally, matching the
        // conversion used for frame rects.
        Vector4 st = Uvs != null && m_index < Uvs.Length ? Uvs[m_index] : new Vector4(-1f, 1f, 1f, 0f);
        m_block.SetVector("_MainTex_ST", st);
        // The same transform is written under both property names so shaders using either name
        // pick up the frame.
        m_block.SetVector("_DecalTex_ST", st);
        if (TargetRenderer != null) TargetRenderer.SetPropertyBlock(m_block);
        if (TargetRenderer2 != null) TargetRenderer2.SetPropertyBlock(m_block);
        if (TargetMaterial != null)
        {
            // Shared materials are written directly, texture and UV rect, so every user of this
            // material changes frame together.
            foreach (string tex in new[] { "_MainTex", "_DecalTex" })
            {
                if (!TargetMaterial.HasProperty(tex)) continue;
                TargetMaterial.SetTexture(tex, Frames[m_index]);
                TargetMaterial.SetTextureScale(tex, new Vector2(st.x, st.y));
                TargetMaterial.SetTextureOffset(tex, new Vector2(st.z, st.w));
            }
        }
    }
}
