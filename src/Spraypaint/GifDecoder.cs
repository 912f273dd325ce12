/*
 * Decodes GIF files into RGBA frames on background tasks, bakes those frames into paged atlas
 * files on disk, and loads the atlases back as textures whose frames share one Texture2D and
 * differ only by UV rectangle. GetFrames is the entry point: it returns cached frames, or loads an
 * atlas, and starts a bake when no atlas file exists. Background tasks hand their results back
 * through concurrent queues. ProcessPreviewUploads, ProcessAtlasBakes and ProcessAtlasPageUploads
 * drain those queues under a per-call budget and do the Texture2D work. The plain dictionaries and
 * queues are shared static state that those pump methods and the purge methods read and change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SprayPaint
{
    /// <summary>
    /// Minimal GIF87a/GIF89a decoder for SprayPaint.
    /// Decoding and atlas baking run off the main thread; Texture2D upload stays on main.
    /// </summary>
    internal static partial class GifDecoder
    {
        /// <summary>
        /// Decoded or atlas-loaded frames. The same array can sit under the path as the caller gave
        /// it, under the full path and under the bare file name, so every removal site removes
        /// several key forms.
        /// </summary>
        private static readonly Dictionary<string, GifFrame[]> s_cache = new Dictionary<string, GifFrame[]>();
        /// <summary>
        /// First-frame preview textures, keyed by the exact path string passed to
        /// BeginPreviewAsync.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_previewCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Cache keys in the order frames were cached. Only ClearCache empties it; the purge
        /// methods leave it alone.
        /// </summary>
        private static readonly Queue<string> s_cacheOrder = new Queue<string>();
        /// <summary>
        /// Preview keys in upload order. ProcessPreviewUploads appends to it and ClearCache empties
        /// it.
        /// </summary>
        private static readonly Queue<string> s_previewOrder = new Queue<string>();
        /// <summary>
        /// Handoff from preview decode tasks to ProcessPreviewUploads. Each result carries either a
        /// decoded first frame or an error message.
        /// </summary>
        private static readonly ConcurrentQueue<PreviewResult> s_previewResults = new ConcurrentQueue<PreviewResult>();
        /// <summary>
        /// Paths whose preview decode is running or waiting for upload, compared
        /// case-insensitively. BeginPreviewAsync and ProcessPreviewUploads take a lock on this set
        /// before they touch it.
        /// </summary>
        private static readonly HashSet<string> s_previewJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decoded frames, or a decode error, from BeginAtlasBake tasks. ProcessAtlasBakes turns
        /// each entry into a build task or a failure.
        /// </summary>
        internal static readonly ConcurrentQueue<AtlasBakeInput> AtlasBakeQueue = new ConcurrentQueue<AtlasBakeInput>();
        /// <summary>
        /// Outcomes of BuildAtlasFile tasks. ProcessAtlasBakes drains all of them at the start of
        /// each call.
        /// </summary>
        private static readonly ConcurrentQueue<AtlasBakeResult> s_atlasBakeResults = new ConcurrentQueue<AtlasBakeResult>();
        /// <summary>
        /// Lets only one BuildAtlasFile run at a time, which bounds the memory the page buffers
        /// use.
        /// </summary>
        private static readonly SemaphoreSlim s_atlasBuildGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets only one atlas-bake GIF decode run at a time.
        /// </summary>
        private static readonly SemaphoreSlim s_atlasDecodeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// At most two bakes may hold a slot, from the start of decoding until their result is
        /// processed. The decode task takes the slot. ProcessAtlasBakes releases it once per bake:
        /// either when it rejects the input, or when it drains the build result. Every decode task
        /// enqueues exactly one input, so the count stays balanced.
        /// </summary>
        private static readonly SemaphoreSlim s_atlasBakeSlots = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Full paths whose bake failed for good. GetFrames will not start another bake for them
        /// until a forced bake, ForgetSource or OnAtlasInstalled clears the flag.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_atlasBakeFailed =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Multi-page atlas loads in progress, keyed by full path. While an entry exists,
        /// TryLoadAtlas returns null and does not start a second load.
        /// </summary>
        private static readonly Dictionary<string, AtlasPagePreload> s_atlasPreloads =
            new Dictionary<string, AtlasPagePreload>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths that still have a page file to read. Each dequeue in ProcessAtlasPageUploads
        /// loads one page.
        /// </summary>
        private static readonly Queue<string> s_atlasPreloadQueue = new Queue<string>();
        /// <summary>
        /// Full paths with a bake between BeginAtlasBake and the end of result processing. TryAdd
        /// keeps it to one bake per path, and TryLoadAtlas will not read pages while a bake for the
        /// same path may be rewriting them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_atlasBakeRunning =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Environment.TickCount of the last successful bake per full path. BeginAtlasBake uses it
        /// to skip re-bakes within 2500 ms. ProcessAtlasBakes uses it to silence the log and the
        /// preload for results that arrive within 1000 ms of each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> s_atlasBakedTick =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Outcome of one preview decode: Error is set on failure, and Frame holds the CPU RGBA
        /// first frame otherwise.
        /// </summary>
        private sealed class PreviewResult
        {
            internal string Path;
            internal GifFrame Frame;
            internal string Error;
        }

        /// <summary>
        /// One decoded GIF waiting to be baked. Path is the full path, Frames hold CPU RGBA with no
        /// textures, and Preload makes ProcessAtlasBakes call GetFrames once the atlas file exists.
        /// </summary>
        internal sealed class AtlasBakeInput
        {
            internal string Path;
            internal GifFrame[] Frames;
            internal string Error;
            internal bool Preload;
        }

        /// <summary>
        /// Outcome of one atlas build. Width, Height and FormatCode describe page 0 only.
        /// </summary>
        internal sealed class AtlasBakeResult
        {
            internal string Path;
            internal string Error;
            internal int Width;
            internal int Height;
            internal int FormatCode; // 1 RGBA32, 3 BC7
            internal bool Preload;
        }

        /// <summary>
        /// Gathers frames across page files. Frames starts with page 0's frames, and NextPage is
        /// the suffix number of the next ".pN" file to read.
        /// </summary>
        internal sealed class AtlasPagePreload
        {
            internal string SourcePath;
            internal string BasePath;
            internal int NextPage;
            internal bool Failed;
            internal readonly System.Collections.Generic.List<GifFrame> Frames = new System.Collections.Generic.List<GifFrame>();
        }

        // ---------------------------------------------------------------------
        // Texture / GIF cache dispose
        // ---------------------------------------------------------------------

        internal static void ClearCache()
        {
            // Only the dictionaries and queues are emptied. No Texture2D is destroyed, and atlas
            // preload state, bake flags and the bake semaphores are kept.
            s_cache.Clear();
            s_previewCache.Clear();
            s_cacheOrder.Clear();
            s_previewOrder.Clear();
            s_previewJobs.Clear();
            // Leave queued bake results untouched here.
        }

        /// <summary>
        /// Estimates memory at 4 bytes per pixel, counted once for CPU RGBA and once more for a
        /// texture. Each dimension counts as at least 1. Example: a 100x50 frame with both Rgba and
        /// Texture adds 2 * 20000 = 40000 bytes. Atlas frames are counted at their cell size, not
        /// at the size of the shared atlas.
        /// </summary>
        private static long EstimateFramesBytes(GifFrame[] frames)
        {
            if (frames == null)
            {
                return 0L;
            }
            long total = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                GifFrame f = frames[i];
                if (f == null)
                {
                    continue;
                }
                // The long casts keep the product from overflowing int for large frames.
                long pixBytes = (long)Mathf.Max(1, f.Width) * Mathf.Max(1, f.Height) * 4L;
                if (f.Rgba != null)
                {
                    total += pixBytes;
                }
                // The cast to object checks the raw reference, so a texture Unity has already
                // destroyed still counts as present.
                if ((object)f.Texture != null)
                {
                    total += pixBytes;
                }
            }
            return total;
        }

        /// <summary>
        /// Destroys each frame's texture and clears both references, so later use of these frame
        /// objects finds no pixels.
        /// </summary>
        private static void DestroyFrames(GifFrame[] frames)
        {
            if (frames == null)
            {
                return;
            }
            // Atlas frames share one Texture2D, so this set makes sure each texture is passed to
            // Destroy only once.
            HashSet<Texture2D> destroyed = new HashSet<Texture2D>();
            for (int i = 0; i < frames.Length; i++)
            {
                GifFrame f = frames[i];
                if (f == null)
                {
                    continue;
                }
                if ((object)f.Texture != null && destroyed.Add(f.Texture))
                {
                    try { UnityEngine.Object.Destroy(f.Texture); } catch { /* raw dispose */ }
                }
                if (f != null) { f.Texture = null; }
                f.Rgba = null;
            }
        }

        /// <summary>
        /// Builds the set of textures that something in the scene still shows. Either query can
        /// fail on its own, and the set then holds whatever the other query added.
        /// </summary>
        private static HashSet<Texture2D> CollectUsedTextures()
        {
            HashSet<Texture2D> used = new HashSet<Texture2D>();
            try
            {
                // Scans the scene for every animator and adds each non-null texture in its Frames
                // array.
                SprayGifAnimator[] animators = UnityEngine.Object.FindObjectsOfType<SprayGifAnimator>();
                for (int i = 0; i < animators.Length; i++)
                {
                    if ((object)animators[i] == null) { continue; }
                    Texture2D[] texs = animators[i].Frames;
                    if (texs != null)
                    {
                        for (int j = 0; j < texs.Length; j++)
                        {
                            if ((object)texs[j] != null) { used.Add(texs[j]); }
                        }
                    }
                }
            }
            catch { /* scene query raw dispose */ }
            // SprayDecalFactory adds the GIF textures its shared materials use.
            try { SprayDecalFactory.CollectGifTextures(used); } catch { /* shared material raw dispose */ }
            return used;
        }

        /// <summary>
        /// Returns true as soon as one frame's texture is in use. Frames that share an atlas
        /// texture are then kept together as a whole.
        /// </summary>
        private static bool FramesInUse(GifFrame[] frames, HashSet<Texture2D> used)
        {
            if (frames == null)
            {
                return false;
            }
            for (int i = 0; i < frames.Length; i++)
            {
                GifFrame f = frames[i];
                // Uses the same raw reference check as the other texture tests, so
                // destroyed-but-held textures still match.
                if (f != null && (object)f.Texture != null && used.Contains(f.Texture)) { return true; }
            }
            return false;
        }

        internal static void TrimMemoryCache()
        {
        }

        /// <summary>
        /// The cache file name is derived from the source's current size and write time, so only
        /// the entry that matches the file as it is now is deleted. Any error is ignored.
        /// </summary>
        internal static void DeleteDiskCache(string sourcePath)
        {
            try
            {
                // CachePath returns null when the source cannot be read, and then nothing is
                // deleted.
                string cache = CachePath(sourcePath);
                if (!string.IsNullOrEmpty(cache) && File.Exists(cache)) { File.Delete(cache); }
            }
            catch { /* raw dispose */ }
        }

        /// <summary>
        /// Removes the memory caches for the full path and the file name, and deletes the on-disk
        /// frame cache. A texture still in use is kept alive and only dropped from the cache.
        /// </summary>
        internal static void PurgeImage(string sourcePath)
        {
            try
            {
                if (string.IsNullOrEmpty(sourcePath)) { return; }
                // Normalising the path lets it match the full-path keys that FinishAtlasPreload
                // and OnAtlasInstalled use.
                string full = Path.GetFullPath(sourcePath);

                GifFrame[] frames;
                if (s_cache.TryGetValue(full, out frames))
                {
                    s_cache.Remove(full);
                    // The file-name key is removed as well, because FinishAtlasPreload stores the
                    // same array under both keys.
                    s_cache.Remove(Path.GetFileName(full));
                    // The entry is dropped from the cache either way. Its textures are destroyed
                    // only when no animator or decal still references one of them; otherwise they
                    // stay alive for whoever holds them.
                    HashSet<Texture2D> used = CollectUsedTextures();
                    if (!FramesInUse(frames, used))
                    {
                        DestroyFrames(frames);
                    }
                }
                Texture2D preview;
                if (s_previewCache.TryGetValue(full, out preview))
                {
                    s_previewCache.Remove(full);
                    // The preview follows the same rule: it leaves the cache, but it is destroyed
                    // only if nothing in the scene still uses it.
                    HashSet<Texture2D> used = CollectUsedTextures();
                    if ((object)preview != null && !used.Contains(preview))
                    {
                        try { UnityEngine.Object.Destroy(preview); } catch { /* raw dispose */ }
                    }
                }
                // Deletes the .gifcache file that matches the source's current size and write
                // time.
                DeleteDiskCache(full);
            }
            catch { /* purge raw dispose */ }
        }

        /// <summary>
        /// Drops cache entries whose source file is gone. A key can be a full path or a bare file
        /// name, so a key is kept if it exists as given or inside SprayFolder or ReceivedFolder.
        /// </summary>
        internal static void PurgeMissingSources()
        {
            try
            {
                // Takes a snapshot of the keys, because entries are removed during the scan.
                List<string> keys = new List<string>(s_cache.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    string p = keys[i];
                    try
                    {
                        // Path.Combine returns p unchanged when p is already rooted, so full-path
                        // keys are only checked as given.
                        if (File.Exists(p) || File.Exists(Path.Combine(SprayPaintPlugin.SprayFolder, p))
                            || File.Exists(Path.Combine(SprayPaintPlugin.ReceivedFolder, p)))
                        {
                            continue;
                        }
                        GifFrame[] frames;
                        if (s_cache.TryGetValue(p, out frames)) { s_cache.Remove(p); }
                        ForgetSource(p);
                    }
                    catch { /* per-file raw dispose */ }
                }

                // Preview keys are kept only when the path exists as given; the spray folders are
                // not searched.
                List<string> keysPrev = new List<string>(s_previewCache.Keys);
                for (int i = 0; i < keysPrev.Count; i++)
                {
                    try
                    {
                        if (File.Exists(keysPrev[i])) { continue; }
                        s_previewCache.Remove(keysPrev[i]);
                    }
                    catch { /* per-file raw dispose */ }
                }

                // Preload keys are full paths, so File.Exists alone decides whether to keep them.
                List<string> keysAtlas = new List<string>(s_atlasPreloads.Keys);
                for (int i = 0; i < keysAtlas.Count; i++)
                {
                    try { if (!File.Exists(keysAtlas[i])) { s_atlasPreloads.Remove(keysAtlas[i]); } }
                    catch { /* raw dispose */ }
                }
            }
            catch { /* purge scan raw dispose */ }
        }

        /// <summary>Drop all GIF caches + failed-bake flags for a path.</summary>
        internal static void ForgetSource(string sourcePath)
        {
            try
            {
                if (string.IsNullOrEmpty(sourcePath)) { return; }
                string full = Path.GetFullPath(sourcePath);
                // PurgeImage drops frames, the preview and the disk cache. Clearing the preload
                // and the failed flag afterwards lets the next GetFrames bake or load the file
                // again.
                PurgeImage(full);
                // A path still waiting in s_atlasPreloadQueue is skipped later, because
                // ProcessAtlasPageUploads finds no state for it.
                s_atlasPreloads.Remove(full);
                s_atlasBakeFailed.TryRemove(full, out _);
            }
            catch { /* failed-flag reset raw dispose */ }
        }

        // ---------------------------------------------------------------------
        // Disk cache (.cache/<hash>.gifcache).
        // Stores WIDTH|HEIGHT|DELAY + RGBA per frame. Keyed on path+size+writetime
        // so a file swap invalidates automatically.
        // ---------------------------------------------------------------------
        private static string CachePath(string path)
        {
            // Builds the cache file name from the source path plus its length and last-write
            // ticks. A changed or replaced file therefore gets a new name, and the old entry is
            // never read for it. Returns null on any error, for example when the source does not
            // exist.
            try
            {
                FileInfo fi = new FileInfo(path);
                // The key joins path, length and ticks with '|', so a change in any of the three
                // changes the hash.
                string key = path + "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString();
                // The first 8 bytes of the SHA-256 hash become a 16-character lowercase hex file
                // name.
                byte[] hash = System.Security.Cryptography.SHA256.Create()
                    .ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                StringBuilder hex = new StringBuilder();
                for (int i = 0; i < 8; i++) { hex.Append(hash[i].ToString("x2")); }
                string dir = Path.Combine(SprayPaintPlugin.SprayFolder, ".cache");
                Directory.CreateDirectory(dir);
                // The .cache directory is created as a side effect of computing the path.
                return Path.Combine(dir, hex.ToString() + ".gifcache");
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the file WriteCache produces: a length-prefixed magic string, a frame count, then
        /// per frame width, height, delay, byte length and RGBA bytes. Any invalid field or read
        /// error rejects the whole file with null.
        /// </summary>
        private static GifFrame[] ReadCache(string cachePath)
        {
            try
            {
                if (!File.Exists(cachePath)) { return null; }
                using (FileStream fs = File.OpenRead(cachePath))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // BinaryReader.ReadString reads the length-prefixed string that
                    // BinaryWriter.Write(string) wrote.
                    string magic = br.ReadString();
                    if (magic != "SPGFC1") { return null; }
                    int count = br.ReadInt32();
                    // Counts outside 1..4096 are treated as corruption.
                    if (count <= 0 || count > 4096) { return null; }
                    GifFrame[] frames = new GifFrame[count];
                    for (int i = 0; i < count; i++)
                    {
                        int w = br.ReadInt32();
                        int h = br.ReadInt32();
                        float d = br.ReadSingle();
                        int len = br.ReadInt32();
                        // The stored length must equal width * height * 4. Example: a 64x32 frame
                        // must carry exactly 8192 bytes.
                        if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || len != w * h * 4) { return null; }
                        frames[i] = new GifFrame
                        {
                            Width = w,
                            Height = h,
                            Delay = d,
                            Rgba = br.ReadBytes(len)
                        };
                    }
                    return frames;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes frames in the layout ReadCache expects. A frame without RGBA is written with
        /// length 0, and ReadCache then rejects the whole file because the length check fails.
        /// Write errors are ignored.
        /// </summary>
        private static void WriteCache(string cachePath, GifFrame[] frames)
        {
            try
            {
                if (string.IsNullOrEmpty(cachePath) || frames == null || frames.Length == 0) { return; }
                // The data goes to a .tmp file first and is then moved over the target, so the
                // final name never holds a half-written file.
                string tmp = cachePath + ".tmp";
                using (FileStream fs = File.Create(tmp))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write("SPGFC1");
                    bw.Write(frames.Length);
                    for (int i = 0; i < frames.Length; i++)
                    {
                        GifFrame f = frames[i];
                        bw.Write(f.Width);
                        bw.Write(f.Height);
                        bw.Write(f.Delay);
                        // The byte length is written before the pixels so the reader can check it
                        // against width * height * 4.
                        bw.Write(f.Rgba != null ? f.Rgba.Length : 0);
                        if (f.Rgba != null) { bw.Write(f.Rgba); }
                    }
                }
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(cachePath)) { File.Delete(cachePath); }
                File.Move(tmp, cachePath);

                // LRU-by-mtime trim to a MB budget. 0 = unlimited.
                try
                {
                    int maxMb = 0;
                    if (maxMb <= 0) { return; }
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(cachePath));
                    FileInfo[] files = di.GetFiles("*.gifcache");
                    long total = 0;
                    for (int i = 0; i < files.Length; i++) { total += files[i].Length; }
                    long budget = (long)maxMb * 1024L * 1024L;
                    if (total <= budget) { return; }
                    Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                    for (int i = 0; i < files.Length && total > budget; i++)
                    {
                        if (files[i].FullName == cachePath) { continue; }
                        total -= files[i].Length;
                        try { files[i].Delete(); } catch { /* raw dispose */ }
                    }
                }
                catch { /* trim is optional */ }
            }
            catch { /* cache write is optional */ }
        }

        // ---------------------------------------------------------------------
        // Async GIF decode; atlas bake off main thread.
        // Texture2D upload stays on the main thread.
        // ---------------------------------------------------------------------
        internal static bool TryGetFramePreview(string path, out Texture2D texture)
        {
            texture = null;
            return false;
        }

        /// <summary>
        /// Turns at most budget preview results into textures per call. Example: budget 2 with 5
        /// results queued uploads 2 and leaves 3 for later calls. budget-- is tested before
        /// TryDequeue, so no result is taken out once the budget is spent.
        /// </summary>
        internal static void ProcessPreviewUploads(int budget)
        {
            // The post-decrement ends with budget at -1, which matters only inside this loop.
            while (budget-- > 0 && s_previewResults.TryDequeue(out PreviewResult result))
            {
                // The job flag is cleared first, even on failure, so the path can be requested
                // again.
                lock (s_previewJobs) { s_previewJobs.Remove(result.Path); }
                if (!string.IsNullOrEmpty(result.Error) || result.Frame == null)
                {
                    SprayPaintPlugin.LogSource.LogWarning(
                        "[SprayPaint] gif preview decode failed: " + result.Path + " " + result.Error);
                    continue;
                }
                // A preview that is already cached wins, and the newer result is dropped.
                if (s_previewCache.ContainsKey(result.Path)) { continue; }
                try
                {
                    Texture2D texture = new Texture2D(result.Frame.Width, result.Frame.Height,
                        TextureFormat.RGBA32, false, false);
                    texture.name = "SprayGifPreview";
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    // ToColors32 flips the rows to Unity's bottom-up order and applies the
                    // brightness and gamma settings.
                    texture.SetPixels32(ToColors32(result.Frame.Rgba, result.Frame.Width, result.Frame.Height));
                    // makeNoLongerReadable is false, so the pixels stay readable on the CPU after
                    // upload.
                    texture.Apply(false, false);
                    s_previewCache[result.Path] = texture;
                    s_previewOrder.Enqueue(result.Path);
                    TrimMemoryCache();
                }
                catch (Exception ex)
                {
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] gif preview upload failed: " + ex.Message);
                }
            }
        }

        internal static bool TryGetPreview(string path, out Texture2D texture)
        {
            texture = null;
            return s_previewCache.TryGetValue(path, out texture) && (object)texture != null;
        }

        /// <summary>
        /// On a miss this starts a background decode and returns null. A later call, after
        /// ProcessPreviewUploads has run, returns the texture.
        /// </summary>
        internal static Texture2D GetPreview(string path)
        {
            Texture2D texture;
            if (s_previewCache.TryGetValue(path, out texture) && (object)texture != null) { return texture; }
            BeginPreviewAsync(path);
            return null;
        }

        /// <summary>
        /// Decodes only the first GIF frame on a background task and queues it for
        /// ProcessPreviewUploads. Every started task enqueues exactly one result, success or error,
        /// so the job flag is always cleared later.
        /// </summary>
        internal static void BeginPreviewAsync(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return; }
                // Checking and adding under the lock means concurrent callers start at most one
                // decode per path.
                lock (s_previewJobs)
                {
                    if (s_previewJobs.Contains(path) || s_previewCache.ContainsKey(path)) { return; }
                    s_previewJobs.Add(path);
                }
                // LongRunning asks the scheduler for a dedicated thread, so slow file reads do not
                // hold pool threads.
                Task.Factory.StartNew(() =>
                {
                    Il2CppThreadScope.AttachCurrentThread();
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        // maxFrames 1 stops Decode after the first composed frame, and
                        // createTextures false keeps the result as CPU RGBA for the main thread.
                        GifFrame[] decoded = Decode(bytes, 1, createTextures: false);
                        if (decoded == null || decoded.Length == 0) { throw new Exception("GIF preview had no frames"); }
                        // Only decoded[0] is kept; the preview never needs more than the first
                        // frame.
                        s_previewResults.Enqueue(new PreviewResult { Path = path, Frame = decoded[0] });
                    }
                    catch (Exception ex)
                    {
                        s_previewResults.Enqueue(new PreviewResult { Path = path, Error = ex.Message });
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] gif preview async failed: " + ex.Message);
                // When the task cannot be started, the flag is removed here because no result will
                // ever arrive.
                lock (s_previewJobs) { s_previewJobs.Remove(path); }
            }
        }

        /// <summary>Destroy CPU/GPU frames for path without deleting on-disk source (file exists).</summary>
        internal static void ReleaseMemoryOnly(string sourcePath)
        {
            // Does the same as PurgeImage, except that the disk cache file is kept.
            try
            {
                if (string.IsNullOrEmpty(sourcePath)) { return; }
                string full = Path.GetFullPath(sourcePath);
                GifFrame[] frames;
                if (s_cache.TryGetValue(full, out frames))
                {
                    // Both the full-path key and the file-name key are removed, as in PurgeImage.
                    s_cache.Remove(full);
                    s_cache.Remove(Path.GetFileName(full));
                    HashSet<Texture2D> used = CollectUsedTextures();
                    if (!FramesInUse(frames, used))
                    {
                        DestroyFrames(frames);
                    }
                }
                Texture2D preview;
                if (s_previewCache.TryGetValue(full, out preview))
                {
                    s_previewCache.Remove(full);
                    HashSet<Texture2D> used = CollectUsedTextures();
                    if ((object)preview != null && !used.Contains(preview))
                    {
                        try { UnityEngine.Object.Destroy(preview); } catch { /* raw dispose */ }
                    }
                }
            }
            catch { /* transition release raw dispose */ }
        }

        /// <summary>
        /// Atlas installed: drop cached frames, failed-bake flag and pending page preload
        /// so GetFrames loads the atlas again.
        /// </summary>
        internal static void OnAtlasInstalled(string sourcePath)
        {
            try
            {
                if (string.IsNullOrEmpty(sourcePath)) { return; }
                string full = Path.GetFullPath(sourcePath);
                GifFrame[] old;
                // The old frames are destroyed only when none of their textures is referenced in
                // the scene; otherwise they are just dropped from the cache.
                if (s_cache.TryGetValue(full, out old) && !FramesInUse(old, CollectUsedTextures())) { DestroyFrames(old); }
                // The given, full-path and file-name keys are removed, because the cache holds
                // entries under different key forms.
                s_cache.Remove(sourcePath);
                s_cache.Remove(full);
                s_cache.Remove(Path.GetFileName(full));
                s_atlasBakeFailed.TryRemove(full, out _);
                AtlasPagePreload pending;
                // Frames from a half-finished page load are not in s_cache yet, so they are
                // destroyed without checking for use.
                if (s_atlasPreloads.TryGetValue(full, out pending)) { DestroyFrames(pending.Frames.ToArray()); }
                s_atlasPreloads.Remove(full);
            }
            catch { /* atlas install hook raw dispose */ }
        }

        /// <summary>Path of the baked atlas file for a source GIF.</summary>
        internal static string AtlasPath(string sourcePath)
        {
            // The atlas name depends only on the source file name. Sources with the same name in
            // different folders therefore share one atlas path, and pages add ".p1", ".p2" and so
            // on to it.
            try
            {
                string dir = Path.Combine(SprayPaintPlugin.SprayFolder, ".gifatlas");
                // Example: "a/b/cat.gif" maps to SprayFolder/.gifatlas/cat.gif.gifatlas.
                return Path.Combine(dir, Path.GetFileName(sourcePath) + ".gifatlas");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns frames only for a single-page atlas. For a multi-page atlas, page 0 is loaded
        /// here and queued for ProcessAtlasPageUploads, and null is returned until
        /// FinishAtlasPreload has put all pages into s_cache. Null is also returned while a bake or
        /// a preload for the same file is running, or when there is no valid atlas.
        /// </summary>
        internal static GifFrame[] TryLoadAtlas(string sourcePath)
        {
            try
            {
                string full = Path.GetFullPath(sourcePath);
                // While a bake runs, its page files may be in the middle of being replaced, so
                // nothing is loaded.
                if (s_atlasBakeRunning.ContainsKey(full)) { return null; }
                AtlasPagePreload inflight;
                if (s_atlasPreloads.TryGetValue(full, out inflight)) { return null; }

                string atlas = AtlasPath(sourcePath);
                if (string.IsNullOrEmpty(atlas) || !File.Exists(atlas)) { return null; }
                GifFrame[] first = TryLoadAtlasFile(atlas, sourcePath);
                if (first == null || first.Length == 0) { return null; }

                // The ".p1" file decides between one page and several pages.
                if (!File.Exists(atlas + ".p1"))
                {
                    return first;
                }

                // The preload starts with page 0's frames and reads ".p1" next.
                AtlasPagePreload queued = new AtlasPagePreload();
                queued.SourcePath = full;
                queued.BasePath = atlas;
                queued.NextPage = 1;
                queued.Frames.AddRange(first);
                s_atlasPreloads[full] = queued;
                s_atlasPreloadQueue.Enqueue(full);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] atlas page queued "
                    + Path.GetFileName(sourcePath) + " first=" + first.Length + " page=1");
                // Callers get null for now; the finished frame array appears in s_cache under the
                // full path and the file name.
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads one atlas page per budget unit. Example: an atlas with .p1 and .p2 loads .p1 on
        /// one dequeue and requeues the path, then loads .p2 on the next dequeue, finds no .p3 and
        /// finishes with NextPage 3. A missing or unreadable page drops the preload, so a later
        /// TryLoadAtlas starts again from page 0.
        /// </summary>
        internal static void ProcessAtlasPageUploads(int budget)
        {
            while (budget-- > 0 && s_atlasPreloadQueue.Count > 0)
            {
                string path = s_atlasPreloadQueue.Dequeue();
                AtlasPagePreload state;
                if (!s_atlasPreloads.TryGetValue(path, out state) || state.Failed) { continue; }
                try
                {
                    // Pages are named BasePath plus ".p" plus the page number.
                    string pagePath = state.BasePath + ".p" + state.NextPage;
                    if (!File.Exists(pagePath))
                    {
                        // The frames gathered so far, including their page textures, are destroyed
                        // because they never reached s_cache.
                        state.Failed = true;
                        s_atlasPreloads.Remove(path);
                        DestroyFrames(state.Frames.ToArray());
                        SprayPaintPlugin.LogSource.LogWarning(
                            "[SprayPaint] atlas page missing, will retry " + Path.GetFileName(state.SourcePath)
                            + " page=" + state.NextPage);
                        continue;
                    }
                    GifFrame[] page = TryLoadAtlasFile(pagePath, state.SourcePath);
                    if (page == null || page.Length == 0)
                    {
                        state.Failed = true;
                        s_atlasPreloads.Remove(path);
                        DestroyFrames(state.Frames.ToArray());
                        SprayPaintPlugin.LogSource.LogWarning(
                            "[SprayPaint] atlas page failed " + Path.GetFileName(state.SourcePath)
                            + " page=" + state.NextPage);
                        continue;
                    }
                    // The page's frames are appended in page order, which keeps the frame order of
                    // the bake.
                    state.Frames.AddRange(page);
                    state.NextPage++;
                    // Requeuing sends this path to the back of the queue, so other files' pages
                    // can load in between.
                    if (File.Exists(state.BasePath + ".p" + state.NextPage))
                    {
                        s_atlasPreloadQueue.Enqueue(path);
                    }
                    else
                    {
                        FinishAtlasPreload(state);
                    }
                }
                catch
                {
                    state.Failed = true;
                    s_atlasPreloads.Remove(path);
                }
            }
        }

        /// <summary>
        /// Publishes all gathered pages as one frame array under the file name and the full path.
        /// It then removes the preload, so TryLoadAtlas stops blocking, and notifies the decal
        /// factory by file name.
        /// </summary>
        private static void FinishAtlasPreload(AtlasPagePreload state)
        {
            try
            {
                string path = state.SourcePath;
                GifFrame[] all = state.Frames.ToArray();
                // GetFrames looks up the path as the caller passed it, so either key form can find
                // these frames.
                s_cache[Path.GetFileName(path)] = all;
                s_cache[path] = all;
                s_cacheOrder.Enqueue(Path.GetFileName(path));
                // Removing the preload lets TryLoadAtlas and GetFrames work normally for this path
                // again.
                s_atlasPreloads.Remove(path);
                SprayPaintPlugin.LogSource.LogInfo(
                    "[SprayPaint] gif atlas pages loaded " + Path.GetFileName(path)
                    + " frames=" + all.Length + " pages=" + state.NextPage);
                try { SprayDecalFactory.NotifyGifAtlasReady(Path.GetFileName(path)); }
                catch { /* hot-swap hook raw dispose */ }
            }
            catch { /* raw dispose */ }
        }

        /// <summary>
        /// Reads one atlas page: a 44-byte header, a 20-byte rectangle and delay per frame, then
        /// raw RGBA32 or BC7 pixel data. It uploads the pixels into a single non-readable texture
        /// and returns one frame per rectangle, all sharing that texture.
        /// </summary>
        private static GifFrame[] TryLoadAtlasFile(string atlasPath, string sourcePath)
        {
            try
            {
                if (string.IsNullOrEmpty(atlasPath) || !File.Exists(atlasPath)) { return null; }
                byte[] bytes = File.ReadAllBytes(atlasPath);
                // 44 bytes is the header: 8 bytes of magic, five 4-byte ints (version, width,
                // height, format, count) and two 8-byte longs (source size and time).
                if (bytes.Length < 44) { return null; }
                if (Encoding.ASCII.GetString(bytes, 0, 8) != "SPGATL1\0") { return null; }
                int version = BitConverter.ToInt32(bytes, 8);
                int w = BitConverter.ToInt32(bytes, 12);
                int h = BitConverter.ToInt32(bytes, 16);
                int format = BitConverter.ToInt32(bytes, 20);
                int count = BitConverter.ToInt32(bytes, 24);
                // The source time at offset 36 is written by the baker but not checked here.
                long srcSize = BitConverter.ToInt64(bytes, 28);
                if (version != 1 || (format != 1 && format != 3) || w <= 0 || h <= 0 || count <= 0 || count > 4096) { return null; }
                FileInfo si = new FileInfo(sourcePath);
                // A size mismatch marks the atlas as stale. This check applies only while the
                // source file still exists.
                if (si.Exists && si.Length != srcSize) { return null; }

                int off = 44;
                // Each rectangle entry holds x, y, width and height as ints plus a float delay,
                // which is 20 bytes.
                int rectsEnd = off + count * 20;
                // BC7 stores 16 bytes per 4x4 block, with dimensions rounded up to whole blocks.
                // Example: 320x240 gives 80 * 60 * 16 = 76800 bytes, against 307200 bytes for
                // RGBA32.
                int bytesPerFmt = format == 3
                    ? (((w + 3) / 4) * ((h + 3) / 4) * 16)
                    : w * h * 4;
                if (rectsEnd + bytesPerFmt > bytes.Length) { return null; }
                byte[] pix = new byte[bytesPerFmt];
                Buffer.BlockCopy(bytes, rectsEnd, pix, 0, bytesPerFmt);

                Texture2D atlasTex = new Texture2D(w, h, format == 3
                    ? TextureFormat.BC7
                    : TextureFormat.RGBA32, false, false);
                atlasTex.name = "SprayGifAtlas_" + Path.GetFileName(sourcePath);
                atlasTex.wrapMode = TextureWrapMode.Clamp;
                atlasTex.filterMode = FilterMode.Bilinear;
                atlasTex.LoadRawTextureData(pix);
                // makeNoLongerReadable true frees the CPU copy once the pixels are uploaded.
                atlasTex.Apply(false, true);

                GifFrame[] frames = new GifFrame[count];
                for (int i = 0; i < count; i++)
                {
                    int off0 = off + i * 20;
                    int fx = BitConverter.ToInt32(bytes, off0);
                    int fy = BitConverter.ToInt32(bytes, off0 + 4);
                    int fw = BitConverter.ToInt32(bytes, off0 + 8);
                    int fh = BitConverter.ToInt32(bytes, off0 + 12);
                    float d = BitConverter.ToSingle(bytes, off0 + 16);
                    // The rectangles are normalised into UVs. Unity's texture row 0 is the bottom,
                    // and the baker stored each cell already flipped into that order, so fy / h is
                    // the cell's bottom edge. Example: a 160x120 cell at (160, 0) in a 320x240
                    // page gives UV (0.5, 0, 0.5, 0.5).
                    frames[i] = new GifFrame
                    {
                        Texture = atlasTex,
                        Delay = Mathf.Clamp(d, 0.02f, 2f),
                        Width = fw,
                        Height = fh,
                        Uv = new Rect((float)fx / w, (float)fy / h, (float)fw / w, (float)fh / h)
                    };
                }
                try
                {
                    string fmtName = format == 3 ? "BC7" : "RGBA";
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] gif atlas loaded " + Path.GetFileName(sourcePath)
                        + " frames=" + frames.Length + " size=" + w + "x" + h + " fmt=" + fmtName);
                }
                catch { /* raw dispose */ }
                return frames;
            }
            catch { return null; }
        }

        /// <summary>
        /// Background GIF decode for the atlas bake: decodes and samples frames off the
        /// main thread, then queues them for ProcessAtlasBakes.
        /// </summary>
        internal static void BeginAtlasBake(string path, bool force = false, bool preload = false)
        {
            // Skips work when the atlas exists and is not older than the source, unless force is
            // set.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { return; }
                if (!SprayDecalFactory.IsGifFile(path)) { return; }
                string atlas = AtlasPath(path);
                // The comparison is on last-write times; an atlas written after the source counts
                // as current.
                if (!force && !string.IsNullOrEmpty(atlas) && File.Exists(atlas)
                    && File.GetLastWriteTimeUtc(atlas) >= File.GetLastWriteTimeUtc(path)) { return; }
                string full = Path.GetFullPath(path);
                if (!force)
                {
                    int bakedTick;
                    if (s_atlasBakedTick.TryGetValue(full, out bakedTick))
                    {
                        // A negative difference is treated as expired, so a wrapped or odd tick
                        // value never blocks a bake forever.
                        int elapsedMs = Environment.TickCount - bakedTick;
                        if (elapsedMs >= 0 && elapsedMs < 2500) { return; }
                    }
                }
                // A forced bake clears the permanent-failure flag, so a path that failed before
                // can be baked again.
                if (force)
                {
                    s_atlasBakeFailed.TryRemove(full, out _);
                }
                // TryAdd fails when a bake for this full path is already running, so at most one
                // runs per file.
                if (!s_atlasBakeRunning.TryAdd(full, 0)) { return; }
                Task.Factory.StartNew(() =>
                {
                    AtlasBakeInput input = new AtlasBakeInput { Path = full, Preload = preload };
                    // The bake slot is taken before the decode gate and is released later by
                    // ProcessAtlasBakes, not in this task.
                    s_atlasBakeSlots.Wait();
                    s_atlasDecodeGate.Wait();
                    try
                    {
                        Il2CppThreadScope.AttachCurrentThread();
                        byte[] bytes = File.ReadAllBytes(full);
                        // 120 is the frame limit used when the setting is absent or cannot be
                        // read. Negative settings are treated as 0, which means unlimited.
                        int maxFrames = 120;
                        try
                        {
                            if (SprayPaintPlugin.CfgGifMaxFrames != null)
                            {
                                maxFrames = SprayPaintPlugin.CfgGifMaxFrames.Value;
                            }
                        }
                        catch { /* cfg missing at pass time */ }
                        if (maxFrames < 0) { maxFrames = 0; }
                        bool fullDuration = SprayPaintPlugin.CfgGifFullDuration == null
                            || SprayPaintPlugin.CfgGifFullDuration.Value;
                        // Decoding goes up to 12 times the target so that sampling can cover the
                        // whole animation. The cap is clamped to [maxFrames, 4096]. Examples: 120
                        // gives 1440, 400 gives 4096, and 0 gives no cap.
                        int decodeCap = maxFrames <= 0
                            ? int.MaxValue
                            : Mathf.Clamp(maxFrames * 12, maxFrames, 4096);
                        GifFrame[] decoded = Decode(bytes, decodeCap, false);
                        // With full duration on, the frames are thinned to maxFrames while the
                        // total play time is kept. With it off, up to decodeCap frames pass
                        // through unchanged.
                        if (fullDuration && maxFrames > 0 && decoded != null && decoded.Length > maxFrames)
                        {
                            decoded = SampleFullDuration(decoded, maxFrames);
                        }
                        input.Frames = decoded;
                    }
                    catch (Exception ex) { input.Error = ex.Message; }
                    finally { s_atlasDecodeGate.Release(); }
                    // The input is always enqueued, even when it carries an error, so
                    // ProcessAtlasBakes can release the slot and the running flag.
                    AtlasBakeQueue.Enqueue(input);
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception ex)
            {
                // Reached only when the task could not be started. The running flag is cleared so
                // the path can be tried again.
                try { s_atlasBakeRunning.TryRemove(Path.GetFullPath(path), out _); }
                catch { /* raw dispose */ }
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] atlas bake decode failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Downscales with nearest-neighbour sampling at pixel centres, keeping the aspect ratio
        /// and fitting the longer side to max. Example: 640x480 with max 320 gives scale 0.5 and
        /// 320x240, and target row 0 samples source row (0.5 / 240 * 480) = 1. It returns src
        /// itself when no scaling is needed or there is no RGBA.
        /// </summary>
        private static GifFrame ScaleRawFrame(GifFrame src, int max)
        {
            if (src == null || src.Rgba == null || max <= 0) { return src; }
            int sw = src.Width;
            int sh = src.Height;
            if (sw <= max && sh <= max) { return src; }
            // The smaller ratio decides the scale, so both sides end up at or below max.
            float scale = Mathf.Min((float)max / sw, (float)max / sh);
            int tw = Mathf.Max(1, Mathf.RoundToInt(sw * scale));
            int th = Mathf.Max(1, Mathf.RoundToInt(sh * scale));
            byte[] out32 = new byte[tw * th * 4];
            for (int ty = 0; ty < th; ty++)
            {
                // Clamping keeps the index in range when rounding lands on the edge.
                int sy = Mathf.Clamp((int)((ty + 0.5f) / th * sh), 0, sh - 1);
                for (int tx = 0; tx < tw; tx++)
                {
                    int sx = Mathf.Clamp((int)((tx + 0.5f) / tw * sw), 0, sw - 1);
                    int si = (sy * sw + sx) * 4;
                    int di = (ty * tw + tx) * 4;
                    out32[di] = src.Rgba[si];
                    out32[di + 1] = src.Rgba[si + 1];
                    out32[di + 2] = src.Rgba[si + 2];
                    out32[di + 3] = src.Rgba[si + 3];
                }
            }
            return new GifFrame
            {
                Width = tw,
                Height = th,
                Delay = src.Delay,
                Rgba = out32
            };
        }

        /// <summary>
        /// Runs in two phases. First it handles every finished build result with no budget limit;
        /// then it starts up to budget new builds from AtlasBakeQueue. Each bake's slot and running
        /// flag are released in exactly one of the two phases.
        /// </summary>
        internal static void ProcessAtlasBakes(int budget)
        {
            if (budget <= 0) { return; }
            // Results are drained first so their slots are free before new builds start.
            while (s_atlasBakeResults.TryDequeue(out AtlasBakeResult r))
            {
                string label = string.IsNullOrEmpty(r.Path) ? "?" : Path.GetFileName(r.Path);
                if (!string.IsNullOrEmpty(r.Error))
                {
                    // Only the "too large" and "too many pages" errors mark the path as failed,
                    // which stops GetFrames from restarting a bake.
                    if ((r.Error.IndexOf("too large", StringComparison.OrdinalIgnoreCase) >= 0
                        || r.Error.IndexOf("too many pages", StringComparison.OrdinalIgnoreCase) >= 0)
                        && !string.IsNullOrEmpty(r.Path))
                    {
                        s_atlasBakeFailed[r.Path] = 1;
                    }
                    SprayPaintPlugin.LogSource.LogWarning(
                        "[SprayPaint] atlas bake build failed: " + r.Error);
                }
                else
                {
                    // Two successes for the same path within 1000 ms count as a burst: the atlas
                    // is still purged, but the log line and the preload call are skipped.
                    bool wasBurst = false;
                    try
                    {
                        int nowTick = Environment.TickCount;
                        if (s_atlasBakedTick.TryGetValue(r.Path, out int lastBakedTick))
                        {
                            int elapsedMs = nowTick - lastBakedTick;
                            if (elapsedMs >= 0 && elapsedMs < 1000) { wasBurst = true; }
                        }
                        s_atlasBakedTick[r.Path] = nowTick;
                    }
                    catch { /* raw dispose */ }
                    // New atlas on disk — drop old preview/frames so next load uses atlas.
                    PurgeImage(r.Path);
                    // PurgeImage above also deletes the .gifcache entry and destroys cached frames
                    // that nothing in the scene uses, so the next GetFrames reads the new atlas.
                    if (!wasBurst)
                    {
                        SprayPaintPlugin.LogSource.LogInfo(
                            "[SprayPaint] atlas ready " + label + " " + r.Width + "x" + r.Height + " fmt=" + r.FormatCode);
                        if (r.Preload) { GetFrames(r.Path); }
                    }
                }
                // The running flag is cleared after PurgeImage, so a GetFrames triggered by a
                // preload still sees the bake as running and does not load pages. Those pages are
                // loaded later.
                if (!string.IsNullOrEmpty(r.Path)) { s_atlasBakeRunning.TryRemove(r.Path, out _); }
                // This releases the slot taken by the decode task for this bake.
                s_atlasBakeSlots.Release();
            }

            // budget is at least 1 here, because of the early return above.
            int started = Mathf.Max(1, budget);
            while (started-- > 0 && AtlasBakeQueue.TryDequeue(out AtlasBakeInput input))
            {
                // An input with no frames means the decode failed. That marks the path as failed
                // for good, unlike most build errors.
                if (input == null || !string.IsNullOrEmpty(input.Error) || input.Frames == null || input.Frames.Length == 0)
                {
                    if (input != null && !string.IsNullOrEmpty(input.Path))
                    {
                        s_atlasBakeRunning.TryRemove(input.Path, out _);
                        // Decode failures block automatic re-bakes until a forced bake or
                        // ForgetSource clears the flag.
                        s_atlasBakeFailed[input.Path] = 1;
                    }
                    s_atlasBakeSlots.Release();
                    SprayPaintPlugin.LogSource.LogWarning(
                        "[SprayPaint] atlas bake failed " + (input != null && !string.IsNullOrEmpty(input.Path) ? Path.GetFileName(input.Path) : "?"));
                    continue;
                }
                AtlasBakeInput job = input;
                // The job copy gives the lambda its own variable. BuildAtlasFile always returns a
                // result, so the slot is released later.
                Task.Factory.StartNew(() =>
                {
                    try { Il2CppThreadScope.AttachCurrentThread(); } catch { /* raw dispose */ }
                    s_atlasBakeResults.Enqueue(BuildAtlasFile(job));
                }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Says whether count frames fit on one 4096x4096 page, using the same cell rules as
        /// BuildAtlasFile: scale down frames larger than maxSize, round the largest width and
        /// height up to a multiple of 4, then count the cells. Example: cells of 324x244 give 12 *
        /// 16 = 192 cells, enough for 120 frames.
        /// </summary>
        private static bool AtlasFits(GifFrame[] source, int maxSize, int count)
        {
            int maxW = 0;
            int maxH = 0;
            for (int i = 0; i < count; i++)
            {
                GifFrame gf = source[i];
                int fw = gf.Width;
                int fh = gf.Height;
                if (fw > maxSize || fh > maxSize)
                {
                    float s = Math.Min((float)maxSize / fw, (float)maxSize / fh);
                    fw = Mathf.Max(1, Mathf.RoundToInt(fw * s));
                    fh = Mathf.Max(1, Mathf.RoundToInt(fh * s));
                }
                maxW = Math.Max(maxW, fw);
                maxH = Math.Max(maxH, fh);
            }
            // Rounding to a multiple of 4 matches BC7's 4x4 blocks.
            int cellW = (maxW + 3) & ~3;
            int cellH = (maxH + 3) & ~3;
            int aw = 4096 / Mathf.Max(1, cellW);
            int ah = 4096 / Mathf.Max(1, cellH);
            // A single cell larger than 4096 in either direction makes aw or ah zero, and then
            // nothing fits.
            return aw > 0 && ah > 0 && (aw * ah) >= count;
        }

        /// <summary>
        /// Scales every frame, picks one cell size for the whole animation, splits the frames
        /// evenly across up to 64 pages, writes each page through BuildAndWriteAtlasPage and
        /// deletes leftover higher pages. Any error ends up in r.Error instead of being thrown.
        /// </summary>
        private static AtlasBakeResult BuildAtlasFile(AtlasBakeInput input)
        {
            AtlasBakeResult r = new AtlasBakeResult { Path = input != null ? input.Path : null };
            string path = r.Path;
            string label = string.IsNullOrEmpty(path) ? "?" : Path.GetFileName(path);
            // The gate lets only one build run at a time, so only one set of page buffers exists
            // at once.
            s_atlasBuildGate.Wait();
            try
            {
                // The default cell side is 320; configured values below 64 are raised to 64.
                int maxSide = 320;
                try
                {
                    if (SprayPaintPlugin.CfgAtlasMaxSize != null)
                    {
                        maxSide = Mathf.Max(64, SprayPaintPlugin.CfgAtlasMaxSize.Value);
                    }
                }
                catch { /* cfg missing at pass time */ }
                int n = input.Frames.Length;

                GifFrame[] source = new GifFrame[n];
                for (int i = 0; i < n; i++)
                {
                    // Frames already within maxSide are passed through as the same objects.
                    source[i] = ScaleRawFrame(input.Frames[i], maxSide);
                }

                int maxW = 0, maxH = 0;
                for (int i = 0; i < n; i++)
                {
                    maxW = Math.Max(maxW, source[i].Width);
                    maxH = Math.Max(maxH, source[i].Height);
                }
                // Cells are rounded up to multiples of 4, so page sizes stay BC7-compatible.
                maxW = (maxW + 3) & ~3;
                maxH = (maxH + 3) & ~3;

                // Example: cells of 320x240 give 12 * 17 = 204 cells per page. A maxSide setting
                // above 4096 can give 0 cells.
                int cellsPerPage = (4096 / Mathf.Max(1, maxW)) * (4096 / Mathf.Max(1, maxH));
                if (cellsPerPage <= 0)
                {
                    r.Error = "atlas frame too large " + label;
                    return r;
                }
                // The number of pages is rounded up. Example: 300 frames at 204 cells per page
                // need 2 pages.
                int pages = (n + cellsPerPage - 1) / cellsPerPage;
                if (pages > 64)
                {
                    r.Error = "atlas too many pages " + label;
                    return r;
                }
                // The frames are spread evenly, so 300 frames on 2 pages become 150 + 150, not 204
                // + 96.
                int firstPage = (n + pages - 1) / pages;
                string atlasBase = AtlasPath(path);
                if (string.IsNullOrEmpty(atlasBase))
                {
                    r.Error = "no atlas path " + label;
                    return r;
                }
                string atlasDir = Path.GetDirectoryName(atlasBase);
                if (!string.IsNullOrEmpty(atlasDir)) { Directory.CreateDirectory(atlasDir); }
                FileInfo srcInfo = new FileInfo(path);
                long srcSize = srcInfo.Length;
                // The source write time is stored in whole seconds.
                long srcTime = srcInfo.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerSecond;

                int firstOutW = 0, firstOutH = 0, firstFormat = 3;
                int frameIndex = 0;
                for (int p = 0; p < pages; p++)
                {
                    // The last page takes whatever frames are left, which can be fewer than
                    // firstPage.
                    int inPage = Math.Min(firstPage, n - frameIndex);
                    // Page 0 uses the base name; later pages add ".pN", which is the suffix
                    // TryLoadAtlas and ProcessAtlasPageUploads look for.
                    string pagePath = p == 0
                        ? atlasBase
                        : atlasBase + ".p" + p;
                    int outW, outH, format;
                    string pageError;
                    if (!BuildAndWriteAtlasPage(source, frameIndex, inPage, maxW, maxH,
                        pagePath, srcSize, srcTime, out outW, out outH, out format, out pageError))
                    {
                        r.Error = pageError;
                        return r;
                    }
                    if (p == 0) { firstOutW = outW; firstOutH = outH; firstFormat = format; }
                    frameIndex += inPage;
                }
                // Page loading follows ".pN" until a file is missing, so leftover pages from an
                // earlier bake with more pages must be deleted. Otherwise they would be read as
                // part of this atlas.
                for (int stale = pages; stale <= 64; stale++)
                {
                    string stalePath = stale == 0 ? atlasBase : atlasBase + ".p" + stale;
                    try { if (File.Exists(stalePath)) { File.Delete(stalePath); } }
                    catch { /* stale atlas cleanup */ }
                }
                if (pages > 1)
                {
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] atlas pages "
                        + label + " pages=" + pages + " frames=" + n + " max=" + maxSide);
                }

                // The result reports page 0 only, which ProcessAtlasBakes uses for its log line.
                r.Width = firstOutW;
                r.Height = firstOutH;
                r.FormatCode = firstFormat;
                return r;
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                return r;
            }
            finally { s_atlasBuildGate.Release(); }
        }

        /// <summary>
        /// Lays out frames[start .. start+count) in a grid of cw x ch cells, encodes the page as
        /// BC7 or RGBA32 and writes it with the header TryLoadAtlasFile reads. Cells a frame does
        /// not fill stay transparent black.
        /// </summary>
        private static bool BuildAndWriteAtlasPage(GifFrame[] frames, int start, int count, int cw, int ch,
            string pagePath, long sourceSize, long sourceTime,
            out int aw, out int ah, out int formatCode, out string error)
        {
            aw = 0; ah = 0; formatCode = 1; error = null;
            try
            {
                // Pick the column count giving the smallest page area within 4096x4096.
                int columns = -1;
                // Example: 150 frames in 320x240 cells. 9 columns give 2880x4080 (11,750,400), 10
                // columns give 3200x3600 (11,520,000), and 11 columns give 3520x3360 (11,827,200).
                // So 10 columns win, and on equal areas the smaller column count stays.
                int bestArea = int.MaxValue;
                for (int cols = 1; cols <= count; cols++)
                {
                    int rows = (count + cols - 1) / cols;
                    int pageW = cols * cw;
                    int pageH = rows * ch;
                    if (pageW <= 4096 && pageH <= 4096)
                    {
                        int area = pageW * pageH;
                        if (area < bestArea)
                        {
                            bestArea = area;
                            columns = cols;
                            aw = pageW;
                            ah = pageH;
                        }
                    }
                }
                if (columns <= 0) { error = "atlas page too large"; return false; }
                // Color32 defaults to (0,0,0,0), so any pixel no frame writes stays fully
                // transparent.
                Color32[] pix = new Color32[aw * ah];
                int[] outX = new int[count], outY = new int[count], sw = new int[count], sh = new int[count];
                for (int i = 0; i < count; i++)
                {
                    GifFrame gf = frames[start + i];
                    // Frames fill the grid row by row from the lowest y, which is the bottom of
                    // the texture once it is loaded.
                    int ox = (i % columns) * cw;
                    int oy = (i / columns) * ch;
                    // ToColors32 flips each frame into bottom-up rows and applies brightness and
                    // gamma. These corrections are baked into the atlas, so changing those
                    // settings only affects new bakes.
                    Color32[] frame = ToColors32(gf.Rgba, gf.Width, gf.Height);
                    for (int yy = 0; yy < gf.Height; yy++)
                    {
                        int srcRow = yy * gf.Width;
                        int dstRow = (oy + yy) * aw + ox;
                        Array.Copy(frame, srcRow, pix, dstRow, gf.Width);
                    }
                    outX[i] = ox; outY[i] = oy; sw[i] = gf.Width; sh[i] = gf.Height;
                }

                byte[] bytes = null;
                formatCode = 1;

                // BC7 is used only when the setting is on and the encoder succeeds; otherwise the
                // page falls back to raw RGBA32.
                if (SprayPaintPlugin.CfgAtlasUseBC7 != null && SprayPaintPlugin.CfgAtlasUseBC7.Value
                    && Bc7fEncoder.TryCompress(pix, aw, ah, out bytes))
                {
                    formatCode = 3;
                }
                else
                {
                    // The raw path writes the pixels as r, g, b, a bytes, the order
                    // LoadRawTextureData expects for RGBA32.
                    bytes = new byte[aw * ah * 4];
                    int bi = 0;
                    for (int pi = 0; pi < pix.Length; pi++)
                    {
                        Color32 c = pix[pi];
                        bytes[bi++] = c.r; bytes[bi++] = c.g; bytes[bi++] = c.b; bytes[bi++] = c.a;
                    }
                    formatCode = 1;
                }

                // Writing to .tmp and then moving the file means the final page name never holds a
                // partial page.
                string tmp = pagePath + ".tmp";
                using (FileStream fs = File.Create(tmp))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(Encoding.ASCII.GetBytes("SPGATL1\0")); // 8
                    bw.Write(1);    // version
                    bw.Write(aw);
                    bw.Write(ah);
                    bw.Write(formatCode);
                    bw.Write(count);
                    // The source size and time fill header offsets 28 and 36, which brings the
                    // header to 44 bytes.
                    bw.Write(sourceSize);
                    bw.Write(sourceTime);
                    for (int i = 0; i < count; i++)
                    {
                        bw.Write(outX[i]); bw.Write(outY[i]);
                        bw.Write(sw[i]); bw.Write(sh[i]);
                        bw.Write(frames[start + i].Delay);
                    }
                    bw.Write(bytes);
                }
                if (File.Exists(pagePath)) { File.Delete(pagePath); }
                File.Move(tmp, pagePath);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
        /// <summary>
        /// Returns frames ready to draw, or null while a bake or a multi-page load is still in
        /// progress, so callers must call again later. As a side effect it starts a background bake
        /// when the file exists, has no atlas and is not marked failed.
        /// </summary>
        internal static GifFrame[] GetFrames(string path)
        {
            GifFrame[] frames;
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // The failed-bake map is keyed by full path, so the path is normalised before
                    // the check.
                    string full = Path.GetFullPath(path);
                    string atlas = AtlasPath(path);
                    if (!string.IsNullOrEmpty(atlas) && !File.Exists(atlas)
                        && !s_atlasBakeFailed.ContainsKey(full))
                    {
                        BeginAtlasBake(path);
                    }
                }
            }
            catch { /* raw dispose */ }

            // The lookup uses the path exactly as given; multi-page results are stored under the
            // full path and the file name.
            if (s_cache.TryGetValue(path, out frames)) { return frames; }

            // A single-page atlas is cached under the given path. A multi-page atlas returns null
            // here and is cached later by FinishAtlasPreload.
            frames = TryLoadAtlas(path);
            if (frames != null && frames.Length > 0)
            {
                s_cache[path] = frames;
                s_cacheOrder.Enqueue(path);
                return frames;
            }

            return null;
        }

        /// <summary>
        /// Picks target frames spread evenly across source. Each chosen frame's delay becomes the
        /// sum of the delays it stands for, so the total play time is kept. Example: 300 frames to
        /// 120 gives ratio 2.5; output 0 takes frame 0 with the delays of 0 and 1, and output 1
        /// takes frame 2 with the delays of 2, 3 and 4.
        /// </summary>
        private static GifFrame[] SampleFullDuration(GifFrame[] source, int target)
        {
            try
            {
                if (source == null || source.Length <= target || target <= 0) { return source; }
                GifFrame[] outFrames = new GifFrame[target];
                // The ratio is above 1 here, because shorter inputs have already returned
                // unchanged.
                double ratio = (double)source.Length / target;
                for (int i = 0; i < target; i++)
                {
                    int src = (int)Math.Floor(i * ratio);
                    int nextSrc = (int)Math.Floor((i + 1) * ratio);
                    if (nextSrc <= src) { nextSrc = src + 1; }
                    if (src >= source.Length) { src = source.Length - 1; }
                    if (nextSrc > source.Length) { nextSrc = source.Length; }
                    GifFrame chosen = source[src];
                    float sum = 0f;
                    for (int j = src; j < nextSrc; j++)
                    {
                        if (source[j] != null) { sum += Mathf.Max(0f, source[j].Delay); }
                    }
                    // The chosen frame object is changed in place, and its summed delay can exceed
                    // 2 s until TryLoadAtlasFile clamps it when loading.
                    if (sum > 0f) { chosen.Delay = sum; }
                    outFrames[i] = chosen;
                }
                return outFrames;
            }
            catch { return source; }
        }

        /// <summary>
        /// Composes each GIF image onto a full-screen RGBA canvas and returns a snapshot of the
        /// canvas per image. It handles per-image colour tables, transparency, interlacing and
        /// disposal modes 2 and 3. Malformed or unexpected data ends decoding early and keeps the
        /// frames already made; no frames at all gives null.
        /// </summary>
        private static GifFrame[] Decode(byte[] data, int maxFrames, bool createTextures)
        {
            if (data == null || data.Length < 13)
            {
                return null;
            }
            string header = Encoding.ASCII.GetString(data, 0, 6);
            if (header != "GIF87a" && header != "GIF89a")
            {
                return null;
            }

            // The logical screen width and height are little-endian 16-bit values at bytes 6 to 9.
            int screenW = data[6] | (data[7] << 8);
            int screenH = data[8] | (data[9] << 8);
            int decodeLimit = 4096;
            try
            {
                // The setting can only raise the 4096 limit, never lower it.
                if (SprayPaintPlugin.CfgGifMaxTextureSize != null && SprayPaintPlugin.CfgGifMaxTextureSize.Value > decodeLimit)
                {
                    decodeLimit = SprayPaintPlugin.CfgGifMaxTextureSize.Value;
                }
            }
            catch { /* cfg missing at pass time */ }
            if (screenW <= 0 || screenH <= 0 || screenW > decodeLimit || screenH > decodeLimit)
            {
                SprayPaintPlugin.LogSource.LogWarning(
                    "[SprayPaint] GIF dimensions too large: " + screenW + "x" + screenH + " (decode limit " + decodeLimit + ")");
                return null;
            }

            // Bit 7 of the packed byte flags a global colour table, and the low 3 bits give its
            // size. Decoding starts at byte 13, after the 6-byte header and the 7-byte screen
            // descriptor.
            int packed = data[10];
            int pos = 13;

            byte[] globalTable = null;
            if ((packed & 0x80) != 0)
            {
                // A table has 2^(n+1) entries of 3 bytes each. Example: low bits 7 give 256
                // entries and 768 bytes.
                int gctSize = 1 << ((packed & 0x07) + 1);
                globalTable = ReadColorTable(data, ref pos, gctSize);
            }

            // The canvas starts all zero, which is transparent black, and carries pixels over from
            // frame to frame.
            byte[] canvas = new byte[screenW * screenH * 4];
            List<GifFrame> frames = new List<GifFrame>();
            int disposal = 0;
            int transparent = 0;
            int delayCs = 0;
            bool hasTransparency = false;
            bool hasGce = false;

            // Blocks are read by their introducer byte: 0x3B ends the file, 0x21 starts an
            // extension, and 0x2C starts an image.
            while (pos < data.Length)
            {
                byte label = data[pos++];
                if (label == 0x3B) // trailer
                {
                    break;
                }
                if (label == 0x21) // extension
                {
                    if (pos >= data.Length) { break; }
                    int extLabel = data[pos++];
                    if (extLabel == 0xF9) // GCE
                    {
                        // A Graphic Control Extension applies only to the next image. Its fields
                        // are the flags, a little-endian delay in hundredths of a second, and the
                        // transparent colour index.
                        int blockSize = data[pos++];
                        if (blockSize >= 4 && pos + blockSize <= data.Length)
                        {
                            // Flag bits 2 to 4 hold the disposal method, and bit 0 says whether
                            // the transparent index is used.
                            int flags = data[pos];
                            disposal = (flags >> 2) & 0x07;
                            delayCs = data[pos + 1] | (data[pos + 2] << 8);
                            transparent = data[pos + 3];
                            hasTransparency = (flags & 0x01) != 0;
                            pos += blockSize;
                            hasGce = true;
                            SkipSubBlocks(data, ref pos);
                        }
                        else
                        {
                            // Malformed GCE: stop decoding frames but keep what was already good.
                            if (frames.Count > 0) { return frames.ToArray(); }
                            return null;
                        }
                    }
                    else
                    {
                        // Other extensions, such as comments and application blocks, are skipped
                        // over.
                        SkipSubBlocks(data, ref pos);
                    }
                    continue;
                }
                // Any other introducer stops decoding, and the frames made so far are kept.
                if (label != 0x2C) // image descriptor
                {
                    break;
                }

                if (pos + 9 > data.Length) { break; }
                int left = data[pos] | (data[pos + 1] << 8);
                int top = data[pos + 2] | (data[pos + 3] << 8);
                int width = data[pos + 4] | (data[pos + 5] << 8);
                int height = data[pos + 6] | (data[pos + 7] << 8);
                int iflags = data[pos + 8];
                pos += 9;

                // An image larger than the logical screen stops decoding.
                if (width <= 0 || height <= 0 || width > screenW || height > screenH)
                {
                    break;
                }

                // A local colour table replaces the global one for this image only.
                byte[] localTable = globalTable;
                if ((iflags & 0x80) != 0)
                {
                    int lctSize = 1 << ((iflags & 0x07) + 1);
                    localTable = ReadColorTable(data, ref pos, lctSize);
                }
                if (localTable == null) { break; }

                // The minimum code size byte comes before the image's data sub-blocks.
                int lzwMin = data[pos++];
                byte[] lzw = ReadSubBlocks(data, ref pos);
                // DecodeLzw returns null unless it produces exactly width * height indices.
                byte[] indices = DecodeLzw(lzw, lzwMin, width * height);
                if (indices == null) { break; }

                if ((iflags & 0x40) != 0) // interlace
                {
                    indices = Deinterlace(indices, width, height);
                }

                // Save canvas before drawing; GIF disposal 3 (restore previous) restores it after the frame.
                byte[] savedCanvas = null;
                // Disposal counts only when a control extension came right before this image;
                // otherwise it is treated as 0.
                int applyDisposal = hasGce ? disposal : 0;
                if (applyDisposal == 3)
                {
                    savedCanvas = (byte[])canvas.Clone();
                }

                for (int yy = 0; yy < height; yy++)
                {
                    int cy = top + yy;
                    if (cy < 0 || cy >= screenH) { continue; }
                    for (int xx = 0; xx < width; xx++)
                    {
                        int cx = left + xx;
                        if (cx < 0 || cx >= screenW) { continue; }
                        int ci = indices[yy * width + xx];
                        // Transparent pixels leave the canvas as it is, so the previous frame
                        // shows through.
                        if (hasGce && hasTransparency && ci == transparent) { continue; }
                        int ci3 = ci * 3;
                        // Indices past the end of a short colour table are skipped instead of read
                        // out of range.
                        if (ci3 + 2 >= localTable.Length) { continue; }
                        int dst = (cy * screenW + cx) * 4;
                        canvas[dst] = localTable[ci3];
                        canvas[dst + 1] = localTable[ci3 + 1];
                        canvas[dst + 2] = localTable[ci3 + 2];
                        canvas[dst + 3] = 255;
                    }
                }

                // The delay converts hundredths of a second to seconds, clamped to 0.02..2 s;
                // images without a control extension get 0.1 s. Example: a delay of 3 gives 0.03
                // s.
                float frameDelay = Mathf.Clamp((hasGce ? delayCs : 10) / 100f, 0.02f, 2f);
                int minDelayMs = 50;
                try
                {
                    if (SprayPaintPlugin.CfgGifMinFrameDelayMs != null)
                    {
                        minDelayMs = SprayPaintPlugin.CfgGifMinFrameDelayMs.Value;
                    }
                }
                catch { /* cfg missing at pass time */ }
                if (minDelayMs > 0)
                {
                    // The minimum delay, 50 ms by default and clamped to 0.02..0.5 s, raises short
                    // delays. Example: 0.03 s becomes 0.05 s.
                    frameDelay = Mathf.Max(frameDelay, Mathf.Clamp(minDelayMs / 1000f, 0.02f, 0.5f));
                }
                // Tile-style GIFs use many duplicate frames; merge identical consecutive frames.
                ulong hash = Hash64(canvas);
                // Frames count as identical when their 64-bit canvas hashes are equal; the pixels
                // are not compared. Merged frames do not count toward maxFrames.
                bool merged = false;
                if (!createTextures && frames.Count > 0)
                {
                    GifFrame prev = frames[frames.Count - 1];
                    if (prev.Width == screenW && prev.Height == screenH
                        && prev.Rgba != null && prev.Rgba.Length == canvas.Length
                        && prev.Hash == hash)
                    {
                        prev.Delay = Mathf.Clamp(prev.Delay + frameDelay, 0.02f, 2f);
                        merged = true;
                    }
                }
                if (!merged)
                {
                    GifFrame frame = new GifFrame { Delay = frameDelay, Hash = hash };
                    // With createTextures, each frame gets its own non-readable RGBA32 texture and
                    // keeps no CPU pixels, so no merge check runs in that mode.
                    if (createTextures)
                    {
                        Texture2D tex = new Texture2D(screenW, screenH, TextureFormat.RGBA32, false);
                        tex.name = "SprayGifFrame_" + frames.Count;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        tex.SetPixels32(ToColors32(canvas, screenW, screenH));
                        tex.Apply(false, true);
                        frame.Texture = tex;
                    }
                    else
                    {
                        // The canvas is cloned because drawing and disposal keep changing it after
                        // this frame.
                        frame.Rgba = (byte[])canvas.Clone();
                        frame.Width = screenW;
                        frame.Height = screenH;
                    }
                    frames.Add(frame);
                    // This early return happens before disposal, which no longer matters once
                    // decoding stops.
                    if (maxFrames > 0 && frames.Count >= maxFrames) { return frames.ToArray(); }
                }

                // apply disposal for next frame
                if (applyDisposal == 2)
                {
                    // clear to transparent
                    for (int yy = 0; yy < height; yy++)
                    {
                        // Disposal 2 clears only this image's rectangle to transparent, not the
                        // whole canvas.
                        int cy = top + yy;
                        if (cy < 0 || cy >= screenH) { continue; }
                        for (int xx = 0; xx < width; xx++)
                        {
                            int cx = left + xx;
                            if (cx < 0 || cx >= screenW) { continue; }
                            int dst = (cy * screenW + cx) * 4;
                            canvas[dst] = 0;
                            canvas[dst + 1] = 0;
                            canvas[dst + 2] = 0;
                            canvas[dst + 3] = 0;
                        }
                    }
                }
                else if (applyDisposal == 3 && savedCanvas != null)
                {
                    // Disposal 3 puts back the canvas as it was before this image was drawn.
                    Buffer.BlockCopy(savedCanvas, 0, canvas, 0, canvas.Length);
                }

                // The control extension state is reset, so the next image uses disposal 0 and the
                // default delay unless it has its own extension.
                hasGce = false;
                disposal = 0;
            }

            // A file with no decodable image returns null instead of an empty array.
            if (frames.Count <= 0)
            {
                return null;
            }
            return frames.ToArray();
        }

        /// <summary>
        /// Copies size * 3 bytes and moves pos past them. Returns null without moving pos when the
        /// data is too short.
        /// </summary>
        private static byte[] ReadColorTable(byte[] data, ref int pos, int size)
        {
            int bytes = size * 3;
            if (pos + bytes > data.Length) { return null; }
            byte[] table = new byte[bytes];
            Buffer.BlockCopy(data, pos, table, 0, bytes);
            pos += bytes;
            return table;
        }

        /// <summary>
        /// Skips length-prefixed sub-blocks up to and including the zero-length terminator. On
        /// truncated data, pos can end past the array, which ends the outer loops.
        /// </summary>
        private static void SkipSubBlocks(byte[] data, ref int pos)
        {
            while (pos < data.Length)
            {
                int size = data[pos++];
                if (size == 0) { break; }
                pos += size;
            }
        }

        /// <summary>
        /// Joins the data sub-blocks into one LZW byte stream and leaves pos after the terminator.
        /// </summary>
        private static byte[] ReadSubBlocks(byte[] data, ref int pos)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                while (pos < data.Length)
                {
                    int size = data[pos++];
                    if (size == 0) { break; }
                    // A truncated block is dropped, and pos stays just after its length byte.
                    if (pos + size > data.Length) { break; }
                    ms.Write(data, pos, size);
                    pos += size;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Uses the 64-bit FNV-1a scheme: xor each byte in, then multiply by the FNV prime.
        /// </summary>
        private static ulong Hash64(byte[] data)
        {
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < data.Length; i++)
            {
                h ^= data[i];
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>
        /// Converts top-down RGBA bytes into bottom-up Color32 rows for Unity and applies
        /// brightness and gamma to the colour channels; alpha is copied unchanged. Brightness is
        /// clamped to 0.05..1 and gamma to 0.1..5.
        /// </summary>
        private static Color32[] ToColors32(byte[] rgba, int width, int height)
        {
            Color32[] colors = new Color32[width * height];
            float brightness = 1f;
            float gamma = 1f;
            try
            {
                if (SprayPaintPlugin.CfgImageBrightness != null)
                {
                    brightness = Mathf.Clamp(SprayPaintPlugin.CfgGifBrightness.Value, 0.05f, 1f);
                }
                if (SprayPaintPlugin.CfgImageGamma != null)
                {
                    gamma = Mathf.Clamp(SprayPaintPlugin.CfgGifGamma.Value, 0.1f, 5f);
                }
            }
            catch { /* cfg missing at pass time */ }

            for (int y = 0; y < height; y++)
            {
                int srcRow = y * width;
                // Source row y goes to row height-1-y. Example: in a 100-row image, row 0 lands in
                // row 99.
                int dstRow = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int si = (srcRow + x) * 4;
                    int di = dstRow + x;
                    colors[di] = new Color32(
                        Correct(rgba[si], brightness, gamma),
                        Correct(rgba[si + 1], brightness, gamma),
                        Correct(rgba[si + 2], brightness, gamma),
                        rgba[si + 3]);
                }
            }
            return colors;
        }

        /// <summary>
        /// Computes (value / 255 * brightness) ^ gamma * 255 and truncates it to a byte. Example:
        /// 128 with brightness 1 and gamma 2.2 gives about 0.2195 * 255 = 55.97, which becomes 55.
        /// </summary>
        private static byte Correct(byte value, float brightness, float gamma)
        {
            return (byte)Mathf.Clamp(Mathf.Pow(value / 255f * brightness, gamma) * 255f, 0f, 255f);
        }

        /// <summary>
        /// Restores the row order of an interlaced GIF. The stored rows come in four passes: every
        /// 8th row from 0, every 8th from 4, every 4th from 2, then every 2nd from 1. Example: with
        /// 8 rows, stored rows 0 to 7 land at 0, 4, 2, 6, 1, 3, 5 and 7.
        /// </summary>
        private static byte[] Deinterlace(byte[] src, int width, int height)
        {
            byte[] outp = new byte[src.Length];
            // passStart and passStep give each pass's first row and row step.
            int[] passStart = new int[] { 0, 4, 2, 1 };
            int[] passStep = new int[] { 8, 8, 4, 2 };
            int srcRow = 0;
            for (int pass = 0; pass < 4; pass++)
            {
                int row = passStart[pass];
                while (row < height)
                {
                    Buffer.BlockCopy(src, srcRow * width, outp, row * width, width);
                    srcRow++;
                    row += passStep[pass];
                }
            }
            return outp;
        }

        /// <summary>
        /// Decodes GIF variable-width LZW codes, packed least-significant bit first, into colour
        /// indices. Returns null unless exactly pixelCount indices come out. Example: with
        /// minCodeSize 2, the clear code is 4, the end code is 5, codes start 3 bits wide, the
        /// first new entry is 6, and codes widen to 4 bits once 8 entries exist.
        /// </summary>
        private static byte[] DecodeLzw(byte[] data, int minCodeSize, int pixelCount)
        {
            if (minCodeSize < 2 || minCodeSize > 11 || data == null || data.Length == 0)
            {
                return null;
            }

            // The clear code follows the literal codes, and the end code follows the clear code.
            int clearCode = 1 << minCodeSize;
            int endCode = clearCode + 1;
            int codeSize = minCodeSize + 1;
            int dictSize = endCode + 1;

            // Each dictionary entry is the full byte sequence it expands to, so emitting a code is
            // a plain copy.
            List<byte[]> dict = new List<byte[]>(4096);
            for (int i = 0; i < clearCode; i++)
            {
                dict.Add(new byte[] { (byte)i });
            }
            // The two nulls reserve the clear and end slots, so new entries start at endCode + 1.
            dict.Add(null);
            dict.Add(null);

            byte[] outBuf = new byte[pixelCount];
            int outPos = 0;
            int bitPos = 0;
            int totalBits = data.Length * 8;
            byte[] prev = null;

            while (outPos < pixelCount)
            {
                if (bitPos + codeSize > totalBits) { break; }
                int code = 0;
                for (int i = 0; i < codeSize; i++)
                {
                    // Bits are read one at a time, least-significant first, so a code can span
                    // byte boundaries.
                    int bit = (data[(bitPos + i) >> 3] >> ((bitPos + i) & 7)) & 1;
                    code |= bit << i;
                }
                bitPos += codeSize;

                // A clear code resets the width and the dictionary, and the next code adds no
                // entry because prev is null.
                if (code == clearCode)
                {
                    codeSize = minCodeSize + 1;
                    dictSize = endCode + 1;
                    dict.Clear();
                    for (int i = 0; i < clearCode; i++)
                    {
                        dict.Add(new byte[] { (byte)i });
                    }
                    dict.Add(null);
                    dict.Add(null);
                    prev = null;
                    continue;
                }
                if (code == endCode) { break; }

                byte[] entry;
                if (code < dict.Count && dict[code] != null)
                {
                    entry = dict[code];
                }
                else if (code == dictSize && prev != null)
                {
                    // A code that is not yet in the dictionary must be the one about to be added:
                    // the previous string plus its own first byte.
                    entry = new byte[prev.Length + 1];
                    Buffer.BlockCopy(prev, 0, entry, 0, prev.Length);
                    entry[prev.Length] = prev[0];
                }
                else
                {
                    break;
                }

                for (int i = 0; i < entry.Length && outPos < pixelCount; i++)
                {
                    outBuf[outPos++] = entry[i];
                }

                // Each code after the first adds prev plus the first byte of the current entry. At
                // 4096 entries the dictionary stops growing and the width stays at 12 bits.
                if (prev != null && dictSize < 4096)
                {
                    byte[] add = new byte[prev.Length + 1];
                    Buffer.BlockCopy(prev, 0, add, 0, prev.Length);
                    add[prev.Length] = entry[0];
                    dict.Add(add);
                    dictSize++;
                    // The code width grows when the next code to assign needs one more bit.
                    if (dictSize == (1 << codeSize) && codeSize < 12)
                    {
                        codeSize++;
                    }
                }
                prev = entry;
            }

            // Short or broken streams that stop before filling the image return null, which makes
            // Decode stop.
            if (outPos != pixelCount) { return null; }
            return outBuf;
        }
    }
}
