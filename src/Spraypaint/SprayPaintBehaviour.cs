/*
 * Drives spray painting from a MonoBehaviour whose Update runs once per frame: it polls hotkeys,
 * pumps the texture, GIF and preview loaders, spawns queued remote sprays and, while the spray key
 * is held, raycasts from the screen centre, spawns a local decal and broadcasts it. PNG and JPEG
 * files are decoded on worker tasks, and the pixels come back through the shared DecodedImages
 * queue so that Texture2D creation happens on the main thread. Incoming network sprays arrive
 * through EnqueueNetwork, which drops echoes and duplicates and routes each spray to
 * PendingNetwork when its image is on disk or to WaitingSprays when it must be downloaded; Update
 * drains both queues. Leaving a level runs ClearWorld, which empties decals, queues and the static
 * dedupe sets, so sprays from one level do not leak into the next.
 */
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using GTFO.API;
using LevelGeneration;
using UnityEngine;
using Player;
using SNetwork;
using StbImageSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace SprayPaint
{
    /// <summary>
    /// Instance lists hold sprays that are still waiting for their image, while the static
    /// collections below are shared with the static entry points such as EnqueueNetwork and
    /// PrewarmFirstSurface, so they stay the same across instances.
    /// </summary>
    public class SprayPaintBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Cheap filter applied before any renderer lookup: it rejects player and enemy bodies,
        /// disallowed triggers and disallowed terminals, searching parents so child colliders of
        /// those objects are covered too.
        /// </summary>
        private static bool IsPaintableBasic(RaycastHit hit)
        {
            // Unity's overloaded null check also treats a destroyed collider as null, so hits on
            // objects removed this frame are rejected.
            if (hit.collider == null) return false;

            if (hit.collider.GetComponentInParent<PlayerAgent>() != null) return false;
            if (hit.collider.GetComponentInParent<EnemyAgent>() != null) return false;
            // Trigger colliders only reach this check when the raycast used
            // QueryTriggerInteraction.Collide, so this repeats the config test for hits that came
            // from other sources.
            if (hit.collider.isTrigger && !SprayPaintPlugin.CfgAllowTriggers.Value) return false;
            if (!SprayPaintPlugin.CfgAllowTerminal.Value && hit.collider.GetComponentInParent<LG_ComputerTerminal>() != null) return false;
            return true;
        }

        /// <summary>
        /// Runs one crosshair raycast outside the spray path. Its only lasting effect in this
        /// method is the renderer cache entry that FindSurfaceRenderer may store, and every failure
        /// is swallowed so callers never see an exception.
        /// </summary>
        internal static void PrewarmFirstSurface()
        {
            try
            {
                Camera cam = Camera.main;
                // Camera.main can be null when no camera carries the MainCamera tag, so the local
                // player's FPS camera is tried as a second source before giving up.
                if (cam == null)
                {
                    PlayerAgent localPlayer = PlayerManager.GetLocalPlayerAgent();
                    if (localPlayer != null && localPlayer.FPSCamera != null)
                    {
                        cam = localPlayer.FPSCamera.GetComponentInChildren<Camera>();
                    }
                }
                if (cam == null) return;

                // Screen centre matches the crosshair ray used by Update, so the collider found
                // here is the one the first spray would hit.
                Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
                RaycastHit hit;
                QueryTriggerInteraction trigger = SprayPaintPlugin.CfgAllowTriggers.Value
                    ? QueryTriggerInteraction.Collide
                    : QueryTriggerInteraction.Ignore;

                // The distance is floored at 0.5 units and the layer mask ~0 tests every layer,
                // which are the same parameters Update uses for its spray raycast.
                if (Physics.Raycast(ray, out hit, Mathf.Max(0.5f, SprayPaintPlugin.CfgDistance.Value), ~0, trigger))
                {
                    // Both return values are discarded; the calls exist only for their side
                    // effects on the shared cache.
                    IsPaintableBasic(hit);
                    FindSurfaceRenderer(hit.collider, hit.point);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps each collider to the renderer that was judged to draw it. Null results are not
        /// stored, so a collider with no renderer is searched again on every lookup.
        /// </summary>
        private static readonly Dictionary<Collider, Renderer> s_surfaceRendererCache = new Dictionary<Collider, Renderer>();

        /// <summary>
        /// Resolves the visible renderer for a collider in three stages: parent chain, then
        /// children, then the renderer nearest to the hit point anywhere under the collider's
        /// parent or root. Particle renderers are skipped at every stage, and any exception yields
        /// null.
        /// </summary>
        private static Renderer FindSurfaceRenderer(Collider collider, Vector3 point)
        {
            try
            {
                if (collider == null) return null;

                Renderer cached;
                if (s_surfaceRendererCache.TryGetValue(collider, out cached))
                {
                    // A cached renderer that was destroyed compares equal to null under Unity's
                    // operator, so the stale entry is dropped and the search runs again.
                    if (cached != null) return cached;
                    s_surfaceRendererCache.Remove(collider);
                }

                Renderer renderer = collider.GetComponentInParent<Renderer>();
                if (renderer != null && !(renderer is ParticleSystemRenderer))
                {
                    // The cache is emptied wholesale rather than trimmed: when it already holds
                    // 513 entries it is cleared, and the new entry becomes its only one.
                    if (s_surfaceRendererCache.Count > 512) s_surfaceRendererCache.Clear();
                    s_surfaceRendererCache[collider] = renderer;
                    return renderer;
                }

                renderer = collider.GetComponentInChildren<Renderer>();
                if (renderer != null && !(renderer is ParticleSystemRenderer))
                {
                    if (s_surfaceRendererCache.Count > 512) s_surfaceRendererCache.Clear();
                    s_surfaceRendererCache[collider] = renderer;
                    return renderer;
                }

                // A collider without a parent searches from its root, which for an unparented
                // transform is the transform itself.
                Transform parent = collider.transform.parent;
                if (parent == null) parent = collider.transform.root;
                if (parent != null)
                {
                    // Passing true includes inactive renderers in the candidate list.
                    Renderer[] renderers = parent.GetComponentsInChildren<Renderer>(true);
                    Renderer best = null;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer r = renderers[i];
                        if (r == null) continue;
                        if (r is ParticleSystemRenderer) continue;
                        // Bounds.SqrDistance is 0 when the point lies inside the bounds, so a
                        // renderer that encloses the hit always wins.
                        float d = r.bounds.SqrDistance(point);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = r;
                        }
                    }
                    // bestDist is squared, so 4 means 2 units: a renderer 1.5 units away (2.25) is
                    // accepted, while one 2.5 units away (6.25) is rejected and the lookup returns
                    // null.
                    if (best != null && bestDist <= 4f)
                    {
                        if (s_surfaceRendererCache.Count > 512) s_surfaceRendererCache.Clear();
                        s_surfaceRendererCache[collider] = best;
                        return best;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Full paintability test. When CfgIgnoreInvisibleColliders is on, a collider with no
        /// resolvable renderer counts as unpaintable, which lets the ray pass through invisible
        /// blockers.
        /// </summary>
        private static bool IsPaintable(RaycastHit hit)
        {
            if (!IsPaintableBasic(hit)) return false;
            if (SprayPaintPlugin.CfgIgnoreInvisibleColliders.Value && FindSurfaceRenderer(hit.collider, hit.point) == null) return false;
            return true;
        }

        /// <summary>
        /// Walks along the ray past unpaintable hits, using at most 12 raycasts, and returns the
        /// first paintable hit. When nothing qualifies it returns a default RaycastHit, whose
        /// collider is null; callers check that field.
        /// </summary>
        private static RaycastHit FindPaintableHit(Ray ray, float maxDistance)
        {
            RaycastHit hit = new RaycastHit();
            QueryTriggerInteraction trigger = SprayPaintPlugin.CfgAllowTriggers.Value
                ? QueryTriggerInteraction.Collide
                : QueryTriggerInteraction.Ignore;
            Vector3 origin = ray.origin;
            float remaining = maxDistance;

            // Each loop ends when 12 raycasts are used, when less than 0.01 units of range remain,
            // or when a raycast finds nothing.
            for (int i = 0; i < 12 && remaining > 0.01f; i++)
            {
                RaycastHit next;
                if (!Physics.Raycast(origin, ray.direction, out next, remaining, ~0, trigger))
                    break;

                // The distance on a returned hit is measured from the advanced origin, not from
                // the original ray origin; the point and normal are world-space and are
                // unaffected.
                if (IsPaintableBasic(next) && IsPaintable(next))
                    return next;

                // The new origin is placed 0.02 units beyond the rejected hit so the next cast
                // does not start inside the same surface. Example: with range 10 and a first hit
                // at 3, the origin advances 3.02 and 6.98 units remain.
                float step = next.distance + 0.02f;
                origin += ray.direction * step;
                remaining -= step;
            }

            return hit;
        }

        /// <summary>
        /// Remote sprays whose image file or GIF decode is not ready yet; Update drains
        /// WaitingSprays into this list and spawns entries from it.
        /// </summary>
        private readonly List<SprayPaintState.WaitingSpray> m_waiting = new List<SprayPaintState.WaitingSpray>();
        /// <summary>
        /// Local sprays fired before their image was ready; Update spawns them when
        /// IsLocalImageReady turns true, or drops them after 30 seconds.
        /// </summary>
        private readonly List<SprayPaintState.WaitingLocalSpray> m_localWaiting = new List<SprayPaintState.WaitingLocalSpray>();
        /// <summary>
        /// Last selected image passed to Prewarm by the once-per-second check in Update; clearing
        /// it forces that check to prewarm again.
        /// </summary>
        private string m_prewarmImage = "";
        // Full-frame (non-atlas) prewarm, decoupled from folder-watch state.
        // Set once for the user's currently-selected GIF; reset when the
        // image cache rebuilds.
        private string m_fullPrewarmImage = "";
        /// <summary>
        /// Starts at -1 so the first Update sees a mismatch with ImageCacheGeneration and resets
        /// the prewarm bookkeeping.
        /// </summary>
        private int m_cacheGeneration = -1;
        /// <summary>
        /// Both collections here compare image names case-insensitively, so names differing only in
        /// case share a single entry.
        /// </summary>
        private readonly Dictionary<string, UnityWebRequest> m_asyncTextureRequests =
            new Dictionary<string, UnityWebRequest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File names collected from the spray folder during level loading; Update hands one to
        /// Prewarm every 0.05 seconds.
        /// </summary>
        private readonly Queue<string> m_lobbyPreloadQueue = new Queue<string>();
        /// <summary>
        /// Image names whose background decode is in flight. An entry is added before the task
        /// starts and removed when its result, success or error, is dequeued on the main thread,
        /// which caps concurrency at two in ProcessAsyncTextureQueue.
        /// </summary>
        private readonly HashSet<string> m_nativeTextureJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts a background PNG or JPEG decode for one image unless it already has a texture or
        /// a decode is running. Missing files and other formats are dropped from AsyncTextureQueued
        /// without decoding.
        /// </summary>
        private void StartAsyncTextureLoad(string image)
        {
            try
            {
                if (string.IsNullOrEmpty(image))
                    return;
                if (SprayDecalFactory.HasTexture(image))
                    return;
                if (m_nativeTextureJobs.Contains(image))
                    return;

                string path = SprayPaintPlugin.ResolveImagePath(image);
                if (string.IsNullOrEmpty(path))
                {
                    byte dummy;
                    // Removing the name from AsyncTextureQueued ends its queued status, so a later
                    // request for the same image is not treated as already queued.
                    SprayPaintState.AsyncTextureQueued.TryRemove(image, out dummy);
                    return;
                }

                SprayDecalFactory.SprayImageFormat format = SprayDecalFactory.DetectImageFormat(path);
                if (format != SprayDecalFactory.SprayImageFormat.Png &&
                    format != SprayDecalFactory.SprayImageFormat.Jpeg)
                {
                    byte dummy;
                    SprayPaintState.AsyncTextureQueued.TryRemove(image, out dummy);
                    return;
                }

                // The image is marked in flight before the task starts, so a second call in the
                // same frame returns early at the Contains check above.
                m_nativeTextureJobs.Add(image);
                string capturedPath = path;
                string capturedImage = image;
                Task.Factory.StartNew(delegate
                {
                    // The worker thread is attached before any other work in the task runs.
                    Il2CppThreadScope.AttachCurrentThread();
                    try
                    {
                        ImageResult decoded;
                        using (FileStream fs = File.OpenRead(capturedPath))
                        {
                            // StbImageSharp is asked for four channels, so grayscale or RGB files
                            // still come back as RGBA.
                            decoded = ImageResult.FromStream(fs, ColorComponents.RedGreenBlueAlpha);
                        }

                        if (decoded == null || decoded.Data == null || decoded.Width <= 0 || decoded.Height <= 0)
                            throw new Exception("StbImageSharp returned no pixels");

                        int width = decoded.Width;
                        int height = decoded.Height;
                        byte[] rgba = decoded.Data;
                        // The buffer must hold exactly four bytes per pixel; for example, 256 by
                        // 128 pixels must give 131072 bytes, and any other length is reported as
                        // an error.
                        if (rgba.Length != width * height * 4)
                            throw new Exception("unexpected RGBA length");

                        byte[] display = new byte[rgba.Length];
                        // Rows are copied in reverse order because the decoder returns the top row
                        // first while Texture2D pixel arrays start at the bottom row. With height
                        // 4, output row 0 takes source row 3 and output row 3 takes source row 0.
                        for (int y = 0; y < height; y++)
                        {
                            Buffer.BlockCopy(rgba, (height - 1 - y) * width * 4, display, y * width * 4, width * 4);
                        }

                        // Color32 values are built here, off the main thread, so the main thread
                        // only needs SetPixels32 and Apply.
                        Color32[] colors = new Color32[width * height];
                        int po = 0;
                        int pi = 0;
                        while (po < colors.Length)
                        {
                            colors[po] = new Color32(display[pi], display[pi + 1], display[pi + 2], display[pi + 3]);
                            po++;
                            pi += 4;
                        }

                        // Results are passed back through DecodedImages rather than touching Unity
                        // objects, because texture creation is left to ProcessAsyncTextureRequests
                        // on the main thread.
                        SprayPaintState.DecodedImages.Enqueue(new SprayPaintState.DecodedImage
                        {
                            Image = capturedImage,
                            Width = width,
                            Height = height,
                            Rgba = display,
                            Colors = colors
                        });
                    }
                    catch (Exception ex)
                    {
                        // Failures are queued as results carrying Error, so the main thread still
                        // removes the image from m_nativeTextureJobs and the slot is freed.
                        SprayPaintState.DecodedImages.Enqueue(new SprayPaintState.DecodedImage
                        {
                            Image = capturedImage,
                            Error = ex.Message
                        });
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception ex)
            {
                // This catch only covers failures while starting the load on the calling thread;
                // errors inside the task go through the Error path above.
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] async texture start failed: " + image + " " + ex.Message);
                byte dummy;
                SprayPaintState.AsyncTextureQueued.TryRemove(image, out dummy);
            }
        }

        /// <summary>
        /// Starts background decodes from AsyncTextureQueue while fewer than two are in flight.
        /// Names that already have a texture are dropped and unmarked, and names already in flight
        /// are skipped. When StartAsyncTextureLoad declines an item, the slot stays free and the
        /// loop dequeues the next one.
        /// </summary>
        private void ProcessAsyncTextureQueue()
        {
            while (m_nativeTextureJobs.Count < 2 && SprayPaintState.AsyncTextureQueue.TryDequeue(out string image))
            {
                if (string.IsNullOrEmpty(image))
                    continue;

                if (SprayDecalFactory.HasTexture(image))
                {
                    byte dummy;
                    SprayPaintState.AsyncTextureQueued.TryRemove(image, out dummy);
                    continue;
                }

                if (m_nativeTextureJobs.Contains(image))
                    continue;

                StartAsyncTextureLoad(image);
            }
        }

        /// <summary>
        /// Main-thread half of the decode pipeline: it turns every finished decode into a mipmapped
        /// Texture2D and hands it to SprayDecalFactory, then advances the BC7 queue and its
        /// results.
        /// </summary>
        private void ProcessAsyncTextureRequests()
        {
            while (SprayPaintState.DecodedImages.TryDequeue(out SprayPaintState.DecodedImage decoded))
            {
                try
                {
                    if (decoded == null || string.IsNullOrEmpty(decoded.Image))
                        continue;

                    // The in-flight mark is removed before the error check so both outcomes free a
                    // decode slot.
                    m_nativeTextureJobs.Remove(decoded.Image);

                    if (!string.IsNullOrEmpty(decoded.Error))
                    {
                        SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] native image decode failed: " + decoded.Image + " " + decoded.Error);
                        byte dummy;
                        SprayPaintState.AsyncTextureQueued.TryRemove(decoded.Image, out dummy);
                        continue;
                    }

                    // Mipmaps are on and the linear flag is false, so the pixels are treated as
                    // sRGB colour.
                    Texture2D tex = new Texture2D(decoded.Width, decoded.Height, TextureFormat.RGBA32, true, false);
                    tex.SetPixels32(decoded.Colors);
                    // Apply(true, false) recalculates mipmaps from level 0 and uploads; the second
                    // argument leaves the texture readable on the CPU.
                    tex.Apply(true, false);
                    SprayDecalFactory.StoreAsyncTexture(decoded.Image, tex);
                }
                catch (Exception ex)
                {
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] native texture upload failed: " + ex.Message);
                    // The decoded entry is non-null here unless the failure came from the null
                    // check itself, so the queued mark can be removed.
                    if (decoded != null)
                    {
                        byte dummy;
                        SprayPaintState.AsyncTextureQueued.TryRemove(decoded.Image, out dummy);
                    }
                }
            }

            SprayDecalFactory.ProcessStaticBc7Queue();
            SprayDecalFactory.ProcessStaticBc7Results();
        }

        /// <summary>
        /// Parses a KeyCode name case-insensitively after trimming, and returns the fallback for
        /// empty text or an unknown name. It is called every frame, so config edits apply without a
        /// restart.
        /// </summary>
        private static KeyCode ParseKey(string value, KeyCode fallback)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                    return (KeyCode)Enum.Parse(typeof(KeyCode), value.Trim(), true);
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Clear-all hotkey: removes every decal and every waiting local or remote spray with its
        /// placeholder, then drops pending network spawns. Exceptions are swallowed so the key
        /// press cannot break Update.
        /// </summary>
        private void ClearAllFieldPaints()
        {
            try
            {
                SprayDecalFactory.Clear();
                for (int i = 0; i < m_waiting.Count; i++)
                {
                    if (m_waiting[i].Placeholder != null)
                        Destroy(m_waiting[i].Placeholder);
                }
                m_waiting.Clear();
                for (int i = 0; i < m_localWaiting.Count; i++)
                {
                    if (m_localWaiting[i].Placeholder != null)
                        Destroy(m_localWaiting[i].Placeholder);
                }
                m_localWaiting.Clear();
                SprayPaintState.WaitingSpray w;
                while (SprayPaintState.WaitingSprays.TryDequeue(out w))
                {
                    if (w.Placeholder != null)
                        Destroy(w.Placeholder);
                }
                string curImage = SprayPaintPlugin.SelectedImage;
                // Re-prewarms the selected GIF only when it has more than one frame and differs
                // from the name already recorded in m_fullPrewarmImage.
                if (!string.IsNullOrEmpty(curImage) &&
                    SprayDecalFactory.IsGifImage(curImage) &&
                    !string.Equals(curImage, m_fullPrewarmImage, StringComparison.OrdinalIgnoreCase) &&
                    SprayDecalFactory.GetGifFrameCount(curImage) > 1)
                {
                    m_fullPrewarmImage = curImage;
                    SprayDecalFactory.Prewarm(curImage);
                }
                SprayPaintState.Pending p;
                // The empty loop body discards every pending remote spawn that arrived before the
                // clear.
                while (SprayPaintState.PendingNetwork.TryDequeue(out p))
                {
                }
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] cleared all field images by hotkey");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears only this player's decals and deferred local sprays; remote decals and the
        /// network queues stay.
        /// </summary>
        private void ClearOnlyLocalPaints()
        {
            try
            {
                SprayDecalFactory.ClearLocal();
                for (int i = 0; i < m_localWaiting.Count; i++)
                {
                    if (m_localWaiting[i].Placeholder != null)
                        Destroy(m_localWaiting[i].Placeholder);
                }
                m_localWaiting.Clear();
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] cleared local images only by hotkey");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears only remote decals and the remote waiting list and queues, leaving local decals
        /// and deferred local sprays untouched.
        /// </summary>
        private void ClearOnlyRemotePaints()
        {
            try
            {
                SprayDecalFactory.ClearRemote();
                for (int i = 0; i < m_waiting.Count; i++)
                {
                    if (m_waiting[i].Placeholder != null)
                        Destroy(m_waiting[i].Placeholder);
                }
                m_waiting.Clear();
                SprayPaintState.WaitingSpray w;
                while (SprayPaintState.WaitingSprays.TryDequeue(out w))
                {
                    if (w.Placeholder != null)
                        Destroy(w.Placeholder);
                }
                SprayPaintState.Pending p;
                while (SprayPaintState.PendingNetwork.TryDequeue(out p))
                {
                }
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] cleared multiplayer images only by hotkey");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set once the game-state handler is attached, so Update stops retrying and OnDestroy
        /// knows whether to detach it.
        /// </summary>
        private bool m_stateSubscribed;
        /// <summary>
        /// The m_next fields hold Time.unscaledTime deadlines. They start at 0, so each throttled
        /// task runs on the first Update that reaches it.
        /// </summary>
        private float m_nextGifBudget;
        private float m_nextPrewarm;
        private float m_nextWatchPrewarm;
        private float m_nextAtlasBake;
        private bool m_lobbyPreloadBuilt;
        /// <summary>
        /// True once the decal pool was prewarmed for the current level; cleared on leaving a level
        /// so the next level prewarms again.
        /// </summary>
        private bool m_poolPrewarmed;
        private float m_nextLobbyPreload;
        private float m_nextCacheTrim;
        private float m_nextCacheIndexCheck;
        /// <summary>
        /// Acts only on transitions out of InLevel. It resets per-level flags, clears the world and
        /// the image cache, and empties the lobby preload queue.
        /// </summary>
        private void OnGameStateChanged(eGameStateName oldState, eGameStateName newState)
        {
            try
            {
                if (newState != eGameStateName.InLevel && oldState == eGameStateName.InLevel)
                {
                    m_poolPrewarmed = false;
                    ClearWorld();
                    SprayDecalFactory.ClearImageCache();
                    m_lobbyPreloadBuilt = false;
                    m_lobbyPreloadQueue.Clear();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-level reset. Besides what ClearAllFieldPaints does, it empties the prewarm queue,
        /// resets the file-transfer session and clears the static dedupe collections, so spray ids
        /// seen in the previous level are accepted again afterwards.
        /// </summary>
        private void ClearWorld()
        {
            try
            {
                SprayDecalFactory.Clear();
                for (int i = 0; i < m_waiting.Count; i++)
                {
                    if (m_waiting[i].Placeholder != null)
                        Destroy(m_waiting[i].Placeholder);
                }
                m_waiting.Clear();
                // Local waiting entries are cleared without destroying placeholders, unlike the
                // remote list just above.
                m_localWaiting.Clear();
                SprayPaintState.WaitingSpray w;
                while (SprayPaintState.WaitingSprays.TryDequeue(out w))
                {
                    if (w.Placeholder != null)
                        Destroy(w.Placeholder);
                }
                string curImage = SprayPaintPlugin.SelectedImage;
                if (!string.IsNullOrEmpty(curImage) &&
                    SprayDecalFactory.IsGifImage(curImage) &&
                    !string.Equals(curImage, m_fullPrewarmImage, StringComparison.OrdinalIgnoreCase) &&
                    SprayDecalFactory.GetGifFrameCount(curImage) > 1)
                {
                    m_fullPrewarmImage = curImage;
                    SprayDecalFactory.Prewarm(curImage);
                }
                SprayPaintState.Pending p;
                while (SprayPaintState.PendingNetwork.TryDequeue(out p))
                {
                }
                string pq;
                while (SprayPaintState.PrewarmQueue.TryDequeue(out pq))
                {
                }
                SprayFileTransfer.ResetSession();
                s_seenSprayIds.Clear();
                s_seenSprayOrder.Clear();
                s_remoteSprayAt.Clear();
                s_localUniqueImages.Clear();
                s_sharedImageOrder.Clear();
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] cleared paints on leaving level");
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] clear world failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches the handler only when Update attached it, using the same delegate conversion as
        /// the subscription.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (m_stateSubscribed)
                    GameStateManager.OnGameStateChanged -= (Action<eGameStateName, eGameStateName>)OnGameStateChanged;
            }
            catch
            {
            }
        }

        private GUIStyle m_downloadingStyle;

        /// <summary>
        /// Draws a "Downloading..." label at each waiting remote spray that has no placeholder. It
        /// is only shown when auto-download and multiplayer are both enabled.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                if (SprayPaintPlugin.CfgAutoDownload == null || !SprayPaintPlugin.CfgAutoDownload.Value)
                    return;
                if (SprayPaintPlugin.CfgMultiplayerEnabled == null || !SprayPaintPlugin.CfgMultiplayerEnabled.Value)
                    return;
                if (m_waiting.Count == 0)
                    return;
                Camera cam = Camera.main;
                if (cam == null)
                    return;
                if (m_downloadingStyle == null)
                {
                    m_downloadingStyle = new GUIStyle(GUI.skin.label);
                    m_downloadingStyle.alignment = TextAnchor.MiddleCenter;
                    m_downloadingStyle.normal.textColor = new Color(1f, 0.85f, 0.20f, 1f);
                    m_downloadingStyle.fontStyle = FontStyle.Bold;
                }
                for (int i = 0; i < m_waiting.Count; i++)
                {
                    SprayPaintState.WaitingSpray entry = m_waiting[i];
                    if (entry.Placeholder != null)
                        continue;
                    float width = SprayPaintPlugin.ReceivedSpraySize(entry.Data.Size);
                    // The label anchor is lifted 0.02 units off the surface along the normal, the
                    // same offset used for the side point below.
                    Vector3 worldPos = entry.Data.Position + entry.Data.Normal * 0.02f;
                    Vector3 scrPos = cam.WorldToScreenPoint(worldPos);
                    // A z value of zero or less means the point is behind the camera, where
                    // WorldToScreenPoint gives mirrored coordinates.
                    if (scrPos.z <= 0f)
                        continue;
                    Vector3 sideOffset = cam.transform.right * (width * 0.5f);
                    Vector3 sideWorld = entry.Data.Position + entry.Data.Normal * 0.02f + sideOffset;
                    Vector3 sideScr = cam.WorldToScreenPoint(sideWorld);
                    // The on-screen width is measured by projecting a point half a spray width to
                    // the camera's right and doubling the pixel gap, so the label scales with
                    // distance.
                    float pixelWidth = Mathf.Abs(sideScr.x - scrPos.x) * 2f;
                    if (pixelWidth < 20f)
                        pixelWidth = 20f;
                    // Font size is 9 percent of that width, clamped to 10..96: 400 px gives 36,
                    // while 100 px gives 9 and is raised to 10.
                    int fontSize = Mathf.Clamp(Mathf.RoundToInt(pixelWidth * 0.09f), 10, 96);
                    m_downloadingStyle.fontSize = fontSize;
                    float labelX = scrPos.x;
                    // GUI rectangles measure y from the top, while screen coordinates measure it
                    // from the bottom, so y is flipped.
                    float labelY = Screen.height - scrPos.y;
                    // Example: 400 px gives a 440 by 57.6 label centred on the spray; below about
                    // 145 px the 160 px minimum width applies.
                    float labelW = Mathf.Max(160f, pixelWidth * 1.1f);
                    float labelH = fontSize * 1.6f;
                    GUI.Label(new Rect(labelX - labelW * 0.5f, labelY - labelH * 0.5f, labelW, labelH), "Downloading...", m_downloadingStyle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-frame driver. The order is hotkeys, subscription, background pumps, throttled
        /// maintenance, preloads, remote spawns, waiting-list checks and finally local spraying.
        /// Every exception is caught and logged, which skips the rest of that frame.
        /// </summary>
        private void Update()
        {
            try
            {
                // Keys are re-read from config every frame; the defaults are F10, F8, F9 and F9.
                KeyCode clearKey = ParseKey(SprayPaintPlugin.CfgClearKey.Value, KeyCode.F10);
                KeyCode clearLocalKey = ParseKey(SprayPaintPlugin.CfgClearLocalKey.Value, KeyCode.F8);
                KeyCode clearRemoteKey = ParseKey(SprayPaintPlugin.CfgClearRemoteKey.Value, KeyCode.F9);
                KeyCode undoKey = ParseKey(SprayPaintPlugin.CfgUndoKey.Value, KeyCode.F9);

                if (Input.GetKeyDown(clearKey))
                    ClearAllFieldPaints();
                // A local-clear key equal to the clear-all key is ignored, so one press never runs
                // both clears.
                if (Input.GetKeyDown(clearLocalKey) && clearLocalKey != clearKey)
                    ClearOnlyLocalPaints();
                // The remote clear likewise yields to the clear-all and local-clear keys when they
                // share a key.
                if (Input.GetKeyDown(clearRemoteKey) && clearRemoteKey != clearKey && clearRemoteKey != clearLocalKey)
                    ClearOnlyRemotePaints();

                // Undo is not checked against the other hotkeys, so it fires whenever its key is
                // pressed.
                if (Input.GetKeyDown(undoKey))
                    SprayDecalFactory.UndoLast();

                KeyCode multiplayerKey = ParseKey(SprayPaintPlugin.CfgMultiplayerKey.Value, KeyCode.B);
                // The multiplayer toggle fires only when its key matches none of the other
                // hotkeys, the spray key included.
                if (Input.GetKeyDown(multiplayerKey) && multiplayerKey != clearKey && multiplayerKey != clearLocalKey && multiplayerKey != clearRemoteKey && multiplayerKey != undoKey &&
                    multiplayerKey != ParseKey(SprayPaintPlugin.CfgKey.Value, KeyCode.H))
                {
                    bool newState = !SprayPaintPlugin.CfgMultiplayerEnabled.Value;
                    SprayPaintPlugin.SetMultiplayerEnabled(newState);
                    SprayPaintSound.PlayToggle(newState);
                }

                // The game-state subscription is attempted here and retried on each frame until it
                // succeeds. It sits before the enabled check, so it is attached even while
                // spraying is disabled.
                if (!m_stateSubscribed)
                {
                    try
                    {
                        GameStateManager.OnGameStateChanged += (Action<eGameStateName, eGameStateName>)OnGameStateChanged;
                        m_stateSubscribed = true;
                    }
                    catch
                    {
                    }
                }

                if (SprayPaintPlugin.CfgEnabled == null || !SprayPaintPlugin.CfgEnabled.Value)
                    return;

                // The pool prewarm runs once per level, on the first enabled frame that is in a
                // level and past the loading phase.
                if (!m_poolPrewarmed && SprayPaintPlugin.IsInLevel() && !SprayPaintPlugin.IsLoadingPhase())
                {
                    m_poolPrewarmed = true;
                    SprayDecalFactory.PrewarmPool();
                }

                // Per-frame pumps. Queued decodes are started before finished decodes are
                // collected, and one atlas page is uploaded per frame.
                SprayPaintPlugin.TryRegisterNetwork();
                SprayFileTransfer.Update();
                ProcessAsyncTextureQueue();
                ProcessAsyncTextureRequests();
                GifDecoder.ProcessAtlasPageUploads(1);
                SprayDecalFactory.UpdateAttachments();
                SprayDecalFactory.UpdateLifetimes();
                PlayerAgent visibilityPlayer = PlayerManager.GetLocalPlayerAgent();
                if (visibilityPlayer != null)
                {
                    SprayDecalFactory.UpdateVisibility(visibilityPlayer.transform.position);
                }

                // The remote GIF budget is refreshed every 2 seconds, using 8 when the config
                // entry is missing.
                if (Time.unscaledTime >= m_nextGifBudget)
                {
                    m_nextGifBudget = Time.unscaledTime + 2f;
                    SprayDecalFactory.UpdateRemoteGifBudget((SprayPaintPlugin.CfgMaxVisibleRemoteGifs == null) ? 8 : SprayPaintPlugin.CfgMaxVisibleRemoteGifs.Value);
                }

                // Cache trimming and the deleted-image index cleanup each run at most once every 5
                // seconds.
                if (Time.unscaledTime >= m_nextCacheTrim)
                {
                    m_nextCacheTrim = Time.unscaledTime + 5f;
                    SprayDecalFactory.TrimCaches();
                }

                if (Time.unscaledTime >= m_nextCacheIndexCheck)
                {
                    m_nextCacheIndexCheck = Time.unscaledTime + 5f;
                    SprayCacheIndex.CleanupDeletedImages();
                }

                // A new cache generation means cached images were dropped. Both prewarm names are
                // cleared, and setting the deadline to 0 makes the once-per-second check below run
                // in this same frame.
                if (m_cacheGeneration != SprayDecalFactory.ImageCacheGeneration)
                {
                    m_cacheGeneration = SprayDecalFactory.ImageCacheGeneration;
                    // Cache was wiped: re-register the current image so it
                    // gets preloaded again.
                    m_prewarmImage = "";
                    m_fullPrewarmImage = "";
                    m_nextPrewarm = 0f;
                }
                // At most once per second the selected image is compared case-insensitively with
                // the last prewarmed name, and Prewarm runs only when it changed.
                if (Time.unscaledTime >= m_nextPrewarm)
                {
                    m_nextPrewarm = Time.unscaledTime + 1f;
                    string curSel = SprayPaintPlugin.SelectedImage;
                    if (!string.Equals(curSel, m_prewarmImage, StringComparison.OrdinalIgnoreCase))
                    {
                        m_prewarmImage = curSel;
                        SprayDecalFactory.Prewarm(curSel);
                    }
                }

                // At most one atlas bake step is processed every 0.5 seconds.
                if (Time.unscaledTime >= m_nextAtlasBake)
                {
                    m_nextAtlasBake = Time.unscaledTime + 0.5f;
                    GifDecoder.ProcessAtlasBakes(1);
                }

                // Takes one watched-folder image per check. The 0.1 second delay is set only after
                // an image was taken, so with no watched images the check repeats every frame.
                if (!SprayPaintPlugin.IsLoadingPhase() && Time.unscaledTime >= m_nextWatchPrewarm)
                {
                    string watchKey;
                    if (SprayPaintPlugin.TryTakeWatchedImage(out watchKey))
                    {
                        m_nextWatchPrewarm = Time.unscaledTime + 0.1f;
                        if (!string.IsNullOrEmpty(SprayPaintPlugin.ResolveImagePath(watchKey)))
                        {
                            // GIFs get a preview decode, a full frame decode and an atlas bake.
                            // Static images get a preview and prewarm, but only while the menu is
                            // closed; a static image taken while the menu is open is not processed
                            // here.
                            if (SprayDecalFactory.IsGifImage(watchKey))
                            {
                                string watchPath = SprayPaintPlugin.ResolveImagePath(watchKey);
                                GifDecoder.BeginPreviewAsync(watchPath);
                                SprayDecalFactory.StartGifDecodeOnly(watchKey);
                                GifDecoder.BeginAtlasBake(watchPath, false, true);
                                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] folder decode started " + watchKey);
                            }
                            else if (!SprayPaintPlugin.MenuOpen)
                            {
                                SprayDecalFactory.QueueStaticPreview(SprayPaintPlugin.ResolveImagePath(watchKey));
                                SprayDecalFactory.Prewarm(watchKey);
                                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] folder prewarm " + watchKey);
                            }
                        }
                    }
                }

                if (SprayPaintPlugin.CfgPreloadDuringLoad.Value)
                {
                    eGameStateName state = GameStateManager.CurrentStateName;
                    // These four states count as level loading for the preload below.
                    bool loading = state == eGameStateName.Generating
                        || state == eGameStateName.ReadyToStopElevatorRide
                        || state == eGameStateName.StopElevatorRide
                        || state == eGameStateName.ReadyToStartLevel;
                    if (loading)
                    {
                        // The preload list is built once per loading phase from the spray folder,
                        // sorted by name. A positive CfgPreloadAllLobbyCount caps its length,
                        // while zero or a negative value means no cap. The watched-image queue is
                        // then cleared, so those images are not prewarmed again by the
                        // folder-watch path.
                        if (!m_lobbyPreloadBuilt)
                        {
                            m_lobbyPreloadBuilt = true;
                            m_lobbyPreloadQueue.Clear();
                            try
                            {
                                if (Directory.Exists(SprayPaintPlugin.SprayFolder))
                                {
                                    string[] files = Directory.GetFiles(SprayPaintPlugin.SprayFolder);
                                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                                    int preloadLimit = SprayPaintPlugin.CfgPreloadAllLobbyCount.Value;
                                    for (int f = 0; f < files.Length; f++)
                                    {
                                        if (!SprayFileTransfer.IsImageFile(files[f]))
                                            continue;
                                        if (preloadLimit > 0 && m_lobbyPreloadQueue.Count >= preloadLimit)
                                            break;
                                        m_lobbyPreloadQueue.Enqueue(Path.GetFileName(files[f]));
                                    }
                                }
                                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] loading preload queued=" + m_lobbyPreloadQueue.Count + " state=" + state);
                                SprayPaintPlugin.ClearWatchedPrewarmQueue();
                            }
                            catch
                            {
                            }
                        }
                        // One preload runs every 0.05 seconds, so for example 40 queued images
                        // take about 2 seconds of loading time.
                        if (m_lobbyPreloadQueue.Count > 0 && Time.unscaledTime >= m_nextLobbyPreload)
                        {
                            m_nextLobbyPreload = Time.unscaledTime + 0.05f;
                            string preloadImage = m_lobbyPreloadQueue.Dequeue();
                            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] loading preload " + preloadImage + " remaining=" + m_lobbyPreloadQueue.Count);
                            SprayDecalFactory.Prewarm(preloadImage);
                        }
                    }
                    else if (state == eGameStateName.InLevel)
                    {
                        // Reaching InLevel resets the preload state so the next loading phase
                        // rebuilds the list.
                        m_lobbyPreloadBuilt = false;
                        m_lobbyPreloadQueue.Clear();
                    }
                }

                // One GIF preview and one static preview upload per frame keep the upload cost
                // spread out.
                GifDecoder.ProcessPreviewUploads(1);
                SprayDecalFactory.ProcessStaticPreviewUploads(1);

                // Full-frame GIF prewarm, decoupled from folder-watch state.
                string preSel = SprayPaintPlugin.SelectedImage;
                // Runs at most once per selected multi-frame GIF until m_fullPrewarmImage is reset
                // by a cache generation change. A single-frame GIF is left to the normal prewarm.
                if (!string.IsNullOrEmpty(preSel) &&
                    SprayDecalFactory.IsGifImage(preSel) &&
                    !string.Equals(preSel, m_fullPrewarmImage, StringComparison.OrdinalIgnoreCase) &&
                    SprayDecalFactory.GetGifFrameCount(preSel) > 1)
                {
                    m_fullPrewarmImage = preSel;
                    SprayDecalFactory.Prewarm(preSel);
                }

                string prewarmImage;
                // One prewarm request per frame: GIFs go to Prewarm, and any other file goes to
                // the background PNG or JPEG loader.
                if (SprayPaintState.PrewarmQueue.TryDequeue(out prewarmImage))
                {
                    if (SprayDecalFactory.IsGifImage(prewarmImage))
                        SprayDecalFactory.Prewarm(prewarmImage);
                    else
                        StartAsyncTextureLoad(prewarmImage);
                }

                // With an int.MaxValue budget the loop drains the entire queue in one frame.
                // Sprays from hidden senders are dequeued and discarded without using any budget.
                int spawnBudget = int.MaxValue;
                SprayPaintState.Pending item;
                while (spawnBudget > 0 && SprayPaintState.PendingNetwork.TryDequeue(out item))
                {
                    if (SprayPaintPlugin.IsRemotePlayerHidden(item.Sender))
                        continue;
                    SprayDecalFactory.Spawn(item.Data.Position, item.Data.Normal, item.Data.Color, SprayPaintPlugin.ReceivedSpraySize(item.Data.Size), item.Data.Image, null, item.Data.Shape, item.Sender);
                    spawnBudget--;
                }

                SprayPaintState.RemoveImageRequest removeReq;
                // Remote image removal requests are all applied in the frame they are dequeued.
                while (SprayPaintState.PendingRemoveImages.TryDequeue(out removeReq))
                {
                    SprayDecalFactory.RemoveRemoteImage(removeReq.Sender, removeReq.Image);
                }
                // Drain incoming spray requests into m_waiting without spawning —
                // the watcher below decides when each entry is ready.
                int queueBudget = int.MaxValue;
                SprayPaintState.WaitingSpray incoming;
                // Placeholder is reset to null as each entry moves into m_waiting, which is what
                // makes OnGUI draw its "Downloading..." label.
                while (queueBudget > 0 && SprayPaintState.WaitingSprays.TryDequeue(out incoming))
                {
                    if (SprayPaintPlugin.IsRemotePlayerHidden(incoming.Sender))
                        continue;
                    incoming.Placeholder = null;
                    m_waiting.Add(incoming);
                    queueBudget--;
                }
                int waitingSpawnBudget = int.MaxValue;
                // The list is walked backwards so RemoveAt does not shift entries that are still
                // unvisited.
                for (int i = m_waiting.Count - 1; i >= 0 && waitingSpawnBudget > 0; i--)
                {
                    SprayPaintState.WaitingSpray entry = m_waiting[i];
                    if (SprayPaintPlugin.IsRemotePlayerHidden(entry.Sender))
                    {
                        m_waiting.RemoveAt(i);
                        if (entry.Placeholder != null)
                            Destroy(entry.Placeholder);
                        continue;
                    }
                    // The requested name is reduced to a safe file name first; an entry is ready
                    // once the file exists and, for a GIF, once its decode is ready.
                    string safeReq = SprayFileTransfer.SafeFileName(entry.Data.Image);
                    string local = SprayPaintPlugin.ResolveImagePath(safeReq);
                    bool exists = !string.IsNullOrEmpty(safeReq) && !string.IsNullOrEmpty(local) && File.Exists(local);
                    bool isGif = exists && SprayDecalFactory.IsGifImage(safeReq);
                    bool ready = exists && (!isGif || SprayDecalFactory.IsGifReady(safeReq));
                    float waitTimeout = 600f;
                    float now = Time.unscaledTime;
                    // FileReadyAt records the first frame the file was seen and is written back
                    // into the list so later frames keep it; the atlas mode 1 delay counts from
                    // it.
                    if (exists && entry.FileReadyAt <= 0f)
                    {
                        entry.FileReadyAt = now;
                        m_waiting[i] = entry;
                    }
                    // The 600 second timeout counts from StartTime, when the spray was received,
                    // whether or not the file has arrived since.
                    bool timedOut = now - entry.StartTime > waitTimeout;
                    if (exists && isGif && !ready)
                    {
                        // Atlas mode 0 never requests an atlas and mode 2 requests one on every
                        // pass while the GIF is not ready. Mode 1 waits 30 seconds after the file
                        // appeared: a file seen at t=100 is first requested at t=130.
                        int atlasMode = (SprayPaintPlugin.CfgAtlasMode == null) ? 0 : Mathf.Clamp(SprayPaintPlugin.CfgAtlasMode.Value, 0, 2);
                        bool requestAtlas = atlasMode == 2 ||
                            (atlasMode == 1 && entry.FileReadyAt > 0f && (now - entry.FileReadyAt) >= 30f);
                        if (requestAtlas)
                        {
                            SprayFileTransfer.RequestAtlas(safeReq, entry.Sender);
                        }
                    }
                    // Entries that are neither ready nor timed out stay in the list; timed-out
                    // entries are removed and logged without spawning.
                    if (!(ready || timedOut))
                        continue;
                    m_waiting.RemoveAt(i);
                    if (entry.Placeholder != null)
                        Destroy(entry.Placeholder);
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] waiting spray image=" + safeReq + " ready=" + ready + " timeout=" + timedOut);
                    if (!ready)
                        continue;
                    // Remote decals spawn with no attach transform and carry the sender id, which
                    // ClearRemote and RemoveRemoteImage can use to tell them apart.
                    SprayDecalFactory.Spawn(entry.Data.Position, entry.Data.Normal, entry.Data.Color, SprayPaintPlugin.ReceivedSpraySize(entry.Data.Size), safeReq, null, entry.Data.Shape, entry.Sender);
                    waitingSpawnBudget--;
                }

                // Deferred local sprays wait up to 30 seconds for their image. They spawn attached
                // to the collider transform recorded when the spray was fired, with sender id 0,
                // the same id used for immediate local spawns.
                for (int i = m_localWaiting.Count - 1; i >= 0; i--)
                {
                    SprayPaintState.WaitingLocalSpray entry = m_localWaiting[i];
                    bool ready = SprayDecalFactory.IsLocalImageReady(entry.Data.Image);
                    bool timedOut = Time.unscaledTime - entry.StartTime > 30f;
                    if (!ready && !timedOut)
                        continue;
                    m_localWaiting.RemoveAt(i);
                    if (entry.Placeholder != null)
                        Destroy(entry.Placeholder);
                    if (!ready)
                    {
                        SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] local spray dropped: image not ready image=" + entry.Data.Image);
                        continue;
                    }
                    SprayDecalFactory.Spawn(entry.Data.Position, entry.Data.Normal, entry.Data.Color, entry.Data.Size, entry.Data.Image, entry.Source, entry.Data.Shape, 0UL);
                }

                PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
                if (player == null)
                    return;

                // The spray key defaults to V and is checked with GetKey, so holding it repeats
                // sprays at the configured interval.
                KeyCode key = KeyCode.V;
                try
                {
                    if (!string.IsNullOrEmpty(SprayPaintPlugin.CfgKey.Value))
                        key = (KeyCode)Enum.Parse(typeof(KeyCode), SprayPaintPlugin.CfgKey.Value.Trim(), true);
                }
                catch { }

                if (!Input.GetKey(key))
                    return;

                if (Time.unscaledTime < SprayPaintState.NextSpray)
                    return;

                // The interval is floored at 0.02 seconds; for example, 0.1 gives up to 10 sprays
                // per second while the key is held.
                SprayPaintState.NextSpray = Time.unscaledTime + Mathf.Max(0.02f, SprayPaintPlugin.CfgInterval.Value);

                // With no image selected, spraying continues only in pure-colour mode, which
                // sprays a shape instead.
                if (string.IsNullOrEmpty(SprayPaintPlugin.SelectedImage))
                {
                    if (SprayPaintPlugin.CfgPureColorMode == null || !SprayPaintPlugin.CfgPureColorMode.Value)
                    {
                        if (SprayPaintPlugin.CfgDebugLog.Value)
                            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] spray blocked: no image selected");
                        return;
                    }
                }

                // Timestamps taken from here split the spray cost into ray, spawn, sound and
                // network phases for the hitch warning.
                long hitchStart = Stopwatch.GetTimestamp();
                Camera cam = Camera.main;
                if (cam == null && player.FPSCamera != null)
                    cam = player.FPSCamera.GetComponentInChildren<Camera>();
                if (cam == null)
                    return;

                Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
                RaycastHit rayHit;
                float maxDist = Mathf.Max(0.5f, SprayPaintPlugin.CfgDistance.Value);
                QueryTriggerInteraction triggerMode = SprayPaintPlugin.CfgAllowTriggers.Value
                    ? QueryTriggerInteraction.Collide
                    : QueryTriggerInteraction.Ignore;
                // First a single raycast against every layer; the deeper FindPaintableHit search
                // runs only when this hit is missing or unpaintable.
                bool rayHitAnything = Physics.Raycast(ray, out rayHit, maxDist, ~0, triggerMode);
                // A terminal as the first hit stops the spray instead of searching past it, so a
                // disallowed terminal also shields what lies behind it.
                if (rayHitAnything && !SprayPaintPlugin.CfgAllowTerminal.Value &&
                    rayHit.collider != null &&
                    rayHit.collider.GetComponentInParent<LG_ComputerTerminal>() != null)
                {
                    if (SprayPaintPlugin.CfgDebugLog.Value)
                        SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] hit terminal, blocked");
                    return;
                }

                if (!rayHitAnything || !IsPaintable(rayHit))
                {
                    rayHit = FindPaintableHit(ray, maxDist);
                    if (rayHit.collider == null)
                    {
                        if (SprayPaintPlugin.CfgDebugLog.Value)
                            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] no paint hit");
                        return;
                    }
                }

                Vector3 normal = rayHit.normal;
                // The normal is flipped to face the shooter when it points away. Example: ray
                // direction (0,0,1) with normal (0,0,1) gives a dot product of 1, so the normal
                // becomes (0,0,-1).
                if (Vector3.Dot(normal, ray.direction) > 0f)
                    normal = -normal;

                if (SprayPaintPlugin.CfgDebugLog.Value)
                {
                    Renderer hitRenderer = FindSurfaceRenderer(rayHit.collider, rayHit.point);
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] hit collider=" + rayHit.collider.name + " layer=" + rayHit.collider.gameObject.layer + " trigger=" + rayHit.collider.isTrigger + " renderer=" + (hitRenderer != null ? hitRenderer.name : "<none>"));
                }

                long rayEnd = Stopwatch.GetTimestamp();
                Color parsed;
                // An unparsable colour falls back to orange (1, 0.55, 0), and alpha is forced to 1
                // in every case.
                if (!ColorUtility.TryParseHtmlString(SprayPaintPlugin.CfgColor.Value, out parsed))
                    parsed = new Color(1f, 0.55f, 0f, 1f);
                parsed.a = 1f;
                float size = Mathf.Max(0.05f, SprayPaintPlugin.CfgSize.Value);

                // Shape is sent only when no image is selected. UniqueId comes from
                // Random.Range(1, int.MaxValue), which never yields 0, so receivers always apply
                // their duplicate check to it.
                SprayData localData = new SprayData
                {
                    Position = rayHit.point,
                    Normal = normal,
                    Color = parsed,
                    Size = size,
                    Image = SprayPaintPlugin.SelectedImage,
                    ImageHash = SprayPaintPlugin.SelectedImageHash,
                    Shape = string.IsNullOrEmpty(SprayPaintPlugin.SelectedImage) ? SprayPaintPlugin.CfgShape.Value : 0,
                    ProtocolVersion = 1,
                    UniqueId = (uint)UnityEngine.Random.Range(1, int.MaxValue)
                };

                if (SprayPaintPlugin.CfgDebugLog.Value)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] send image=" + localData.Image + " hash=" + (localData.ImageHash ?? "<null>"));
                long spawnStart = Stopwatch.GetTimestamp();
                // If the image is not ready yet, the spray is deferred to m_localWaiting;
                // otherwise it spawns immediately, attached to the hit collider's transform.
                if (!string.IsNullOrEmpty(localData.Image) && !SprayDecalFactory.IsLocalImageReady(localData.Image))
                {
                    m_localWaiting.Add(new SprayPaintState.WaitingLocalSpray
                    {
                        Data = localData,
                        Source = rayHit.collider.transform,
                        StartTime = UnityEngine.Time.unscaledTime,
                        Placeholder = null
                    });
                    if (SprayPaintPlugin.CfgDebugLog.Value)
                        SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] local spray deferred (no placeholder) image=" + localData.Image);
                }
                else
                {
                    SprayDecalFactory.Spawn(localData.Position, localData.Normal, localData.Color, localData.Size, localData.Image, rayHit.collider.transform, localData.Shape, 0UL);
                }
                long spawnEnd = Stopwatch.GetTimestamp();
                // The sound plays, and the spray is broadcast below, even when the local spawn was
                // deferred.
                SprayPaintSound.Play();
                long netStart = Stopwatch.GetTimestamp();
                if (SprayPaintPlugin.CfgNetwork.Value)
                {
                    // A missing multiplayer config entry counts as enabled here, whereas
                    // EnqueueNetwork treats a missing entry as disabled.
                    if (SprayPaintPlugin.CfgMultiplayerEnabled == null || SprayPaintPlugin.CfgMultiplayerEnabled.Value)
                    {
                        if (!string.IsNullOrEmpty(localData.Image))
                            SprayFileTransfer.MarkSprayed(localData.Image);
                        try
                        {
                            // Sprays are sent on the non-critical game channel.
                            NetworkAPI.InvokeFreeSizedEvent(SprayPaintPlugin.NetworkEvent, localData.ToBytes(), SNet_ChannelType.GameNonCritical);
                        }
                        catch (Exception ex)
                        {
                            SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] network send failed: " + ex.Message);
                        }
                    }
                }
                long netEnd = Stopwatch.GetTimestamp();
                // Stopwatch ticks are converted to milliseconds. Example: at 10,000,000 ticks per
                // second, 60,000 ticks is 6 ms, which exceeds the 5 ms threshold and logs a hitch.
                double freq = Stopwatch.Frequency;
                double spawnMs = (spawnEnd - spawnStart) * 1000.0 / freq;
                double soundMs = (netStart - spawnEnd) * 1000.0 / freq;
                double netMs = (netEnd - netStart) * 1000.0 / freq;
                double rayMs = (rayEnd - hitchStart) * 1000.0 / freq;
                double totalMs = (netEnd - hitchStart) * 1000.0 / freq;
                if (totalMs > 5.0 || rayMs > 5.0 || spawnMs > 5.0 || soundMs > 5.0 || netMs > 5.0)
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] spray hitch total=" + totalMs.ToString("0.0") + "ms ray=" + rayMs.ToString("0.0") + "ms spawn=" + spawnMs.ToString("0.0") + "ms sound=" + soundMs.ToString("0.0") + "ms net=" + netMs.ToString("0.0") + "ms");
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcasts an image name as UTF-8 bytes on the remove-image event. Empty names are not
        /// sent, and send failures are swallowed.
        /// </summary>
        private static void SendRemoveImageEvent(string image)
        {
            try
            {
                if (string.IsNullOrEmpty(image))
                    return;
                byte[] payload = Encoding.UTF8.GetBytes(image);
                NetworkAPI.InvokeFreeSizedEvent(SprayPaintPlugin.RemoveImageEvent, payload, SNet_ChannelType.GameNonCritical);
            }
            catch { }
        }

        /// <summary>
        /// Last receive time per sender id in unscaled seconds, written only when the throttle
        /// interval in EnqueueNetwork is positive.
        /// </summary>
        private static readonly Dictionary<ulong, float> s_remoteSprayAt = new Dictionary<ulong, float>();
        private static readonly HashSet<string> s_localUniqueImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> s_sharedImageOrder = new Queue<string>();
        /// <summary>
        /// The seen-id set and its FIFO order together form a bounded duplicate filter of the
        /// latest 4096 spray ids.
        /// </summary>
        private static readonly HashSet<uint> s_seenSprayIds = new HashSet<uint>();
        private static readonly Queue<uint> s_seenSprayOrder = new Queue<uint>();

        /// <summary>
        /// Entry point for a received spray payload. It drops own echoes, disabled or hidden
        /// senders, unparsable data, unsupported protocol versions and repeated ids. The spray is
        /// then queued for immediate spawning or, when its image file is missing, for the waiting
        /// list and an optional download. Every exception is swallowed.
        /// </summary>
        internal static void EnqueueNetwork(ulong senderId, byte[] data)
        {
            try
            {
                PlayerAgent localPlayer = PlayerManager.GetLocalPlayerAgent();
                // Sprays whose sender id matches the local player's lookup id are ignored, because
                // that player already spawned them locally.
                if (localPlayer != null && localPlayer.Owner != null && localPlayer.Owner.Lookup == senderId)
                    return;
                if (SprayPaintPlugin.CfgMultiplayerEnabled == null || !SprayPaintPlugin.CfgMultiplayerEnabled.Value)
                    return;
                if (SprayPaintPlugin.IsRemotePlayerHidden(senderId))
                    return;
                // An interval of zero turns off the per-sender throttle below.
                float interval = 0f;
                if (interval > 0f)
                {
                    float lastAt;
                    float now = UnityEngine.Time.unscaledTime;
                    if (s_remoteSprayAt.TryGetValue(senderId, out lastAt) && now - lastAt < interval)
                        return;
                    s_remoteSprayAt[senderId] = now;
                }
                SprayData spray;
                if (!SprayData.TryFromBytes(data, out spray))
                    return;
                // Only protocol versions 0 and 1 are accepted; anything else is logged and
                // dropped.
                if (spray.ProtocolVersion != 0 && spray.ProtocolVersion != 1)
                {
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] unsupported spray protocol=" + spray.ProtocolVersion);
                    return;
                }
                // Id 0 bypasses the duplicate check. When a new id pushes the order queue to 4097,
                // the oldest id is evicted from both collections.
                if (spray.UniqueId != 0)
                {
                    if (s_seenSprayIds.Contains(spray.UniqueId))
                        return;
                    s_seenSprayIds.Add(spray.UniqueId);
                    s_seenSprayOrder.Enqueue(spray.UniqueId);
                    while (s_seenSprayOrder.Count > 4096)
                        s_seenSprayIds.Remove(s_seenSprayOrder.Dequeue());
                }
                if (SprayPaintPlugin.CfgDebugLog.Value)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] remote image=" + (spray.Image ?? "<null>") + " hash=" + (spray.ImageHash ?? "<null>") + " shape=" + spray.Shape);
                // The image is marked as sprayed before the file checks, so the mark is made
                // whether or not the file is present.
                if (!string.IsNullOrEmpty(spray.Image))
                    SprayFileTransfer.MarkSprayed(spray.Image);
                if (!string.IsNullOrEmpty(spray.Image) && SprayFileTransfer.IsImageFile(spray.Image))
                {
                    string safe = SprayFileTransfer.SafeFileName(spray.Image);
                    string local = SprayPaintPlugin.ResolveImagePath(safe);
                    // When the name does not resolve locally but a hash was sent, a file with that
                    // hash may be materialized under the safe name before the second lookup.
                    if (string.IsNullOrEmpty(local) && !string.IsNullOrEmpty(spray.ImageHash))
                    {
                        string error;
                        SprayFileTransfer.MaterializeHash(spray.ImageHash, safe, out error);
                        local = SprayPaintPlugin.ResolveImagePath(safe);
                    }
                    // A still-missing file sends the spray to WaitingSprays stamped with the
                    // current time, which starts the 600 second timeout in Update. A download
                    // request follows only when auto-download is on.
                    if (string.IsNullOrEmpty(local) || !File.Exists(local))
                    {
                        SprayFileTransfer.NoteMissing(spray.Image, spray.ImageHash, senderId);
                        SprayPaintState.WaitingSprays.Enqueue(new SprayPaintState.WaitingSpray
                        {
                            Data = spray,
                            Sender = senderId,
                            StartTime = UnityEngine.Time.unscaledTime
                        });
                        if (SprayPaintPlugin.CfgAutoDownload.Value)
                            SprayFileTransfer.Request(spray.Image, spray.ImageHash, senderId);
                        return;
                    }
                }
                // Sprays with no image, a name that is not an image file, or an image already on
                // disk go straight to PendingNetwork for spawning in the next Update.
                SprayPaintState.PendingNetwork.Enqueue(new SprayPaintState.Pending { Data = spray, Sender = senderId });
            }
            catch
            {
            }
        }
    }
}
