/*
 * Keeps a tab-separated index under the spray folder's .cache directory that pairs each image's
 * full source path with a full cache path built from it, and uses it and directory scans to delete
 * caches whose images are gone. Register appends pairs; CachesFor and RemoveIndexEntries read the
 * index back by comparing normalized source paths. CleanupDeletedImages runs only after a watched
 * folder's write time changes, prunes the index, then calls PurgeOrphanImageCaches, which sweeps
 * atlas, texture cache, gif cache and received-metadata files by checking the folders directly.
 * CleanupMissingImages does a full index pass and deletes unlisted cache files, and
 * DeleteImageAndCaches removes one image with everything recorded for it. I/O errors are caught
 * throughout, so a failed delete leaves the file in place rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SprayPaint
{
    /// <summary>
    /// Связывает файл спрея со всеми текстурными кешами, созданными из него.
    /// Файл сопоставляется с кешем по записи в ".cache/index.tsv".
    /// </summary>
    internal static class SprayCacheIndex
    {
        /// <summary>
        /// Held around the read-check-append in Register and the index rewrite in
        /// CleanupDeletedImages; CachesFor, RemoveIndexEntries and CleanupMissingImages read or
        /// rewrite the index without taking it.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Set before the purge work starts, so PurgeLegacyCaches does its work at most once per
        /// process, even if that run throws or some deletes fail.
        /// </summary>
        private static bool s_legacyPurged;
        /// <summary>
        /// Folder write times seen on the last CleanupDeletedImages run; starting at MinValue makes
        /// the first call proceed, unless reading both folder times fails and both fall back to
        /// MinValue as well.
        /// </summary>
        private static DateTime s_lastSprayWriteUtc = DateTime.MinValue;
        private static DateTime s_lastReceivedWriteUtc = DateTime.MinValue;

        // Старые версии хранили кеши в ".texturecache", ".sendcache" и кеши ".gifcache" внутри ".cache".
        // Всё это удаляется один раз за запуск.
        private static void PurgeLegacyCaches()
        {
            if (s_legacyPurged) return;
            s_legacyPurged = true;
            try
            {
                int count = 0;
                // PurgeLegacyCaches is called only from CleanupMissingImages when index.tsv does
                // not exist, so every file in .texturecache and .sendcache is removed, whatever
                // its extension.
                string dir = SprayPaintPlugin.SprayFolder;
                string[] legacyFolders =
                {
                    Path.Combine(dir, ".texturecache"),
                    Path.Combine(dir, ".sendcache")
                };
                for (int f = 0; f < legacyFolders.Length; f++)
                {
                    if (!Directory.Exists(legacyFolders[f])) continue;
                    string[] files = Directory.GetFiles(legacyFolders[f]);
                    for (int i = 0; i < files.Length; i++)
                    {
                        // A file that cannot be deleted is skipped, and count includes only
                        // successful deletes, so the log line reports what was actually removed.
                        try { File.Delete(files[i]); count++; } catch { }
                    }
                }
                // В .cache раньше лежали кеши ".gifcache"; они удаляются здесь.
                string legacyDir = Path.Combine(dir, ".cache");
                if (Directory.Exists(legacyDir))
                {
                    // Only *.gifcache files are matched here, so index.tsv in the same folder is
                    // left alone.
                    string[] caches = Directory.GetFiles(legacyDir, "*.gifcache");
                    for (int i = 0; i < caches.Length; i++)
                    {
                        try { File.Delete(caches[i]); count++; } catch { }
                    }
                }
                if (count > 0)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] cleared legacy image caches=" + count
                        + " (index will be rebuilt)");
            }
            catch { }
        }

        /// <summary>
        /// Creates the .cache directory as a side effect even for read-only callers; on any failure
        /// it returns null, which every caller treats as having no index.
        /// </summary>
        private static string IndexPath()
        {
            try
            {
                string dir = Path.Combine(SprayPaintPlugin.SprayFolder, ".cache");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "index.tsv");
            }
            catch { return null; }
        }

        /// <summary>
        /// Normalizes to an absolute path so index entries written from different relative forms
        /// still compare equal; null or empty gives "", and a path GetFullPath rejects is returned
        /// unchanged so it can still be compared as text.
        /// </summary>
        private static string Full(string path)
        {
            try { return string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path); }
            catch { return path ?? ""; }
        }

        internal static void Register(string sourcePath, string cachePath)
        {
            try
            {
                // Missing arguments are ignored silently rather than writing a half-empty line
                // that later cleanups would drop.
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(cachePath)) return;
                string index = IndexPath();
                if (string.IsNullOrEmpty(index)) return;
                string src = Full(sourcePath);
                string cache = Full(cachePath);
                lock (s_lock)
                {
                    string line = src + "\t" + cache;
                    if (File.Exists(index))
                    {
                        // Duplicates are detected by comparing the whole "source<TAB>cache" line
                        // ignoring case: registering the same pair twice leaves one line, but the
                        // same source with a second cache path adds a second line.
                        string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                        for (int i = 0; i < lines.Length; i++)
                            if (string.Equals(lines[i], line, StringComparison.OrdinalIgnoreCase))
                                return;
                    }
                    // AppendAllText creates index.tsv if it does not exist yet, so no separate
                    // create step is needed for the first registration.
                    File.AppendAllText(index, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        internal static List<string> CachesFor(string sourcePath)
        {
            var result = new List<string>();
            try
            {
                string index = IndexPath();
                if (string.IsNullOrEmpty(index) || !File.Exists(index)) return result;
                // The stored source column is normalized again with Full before comparing, so an
                // entry matches whether the caller passes a relative or a full path; the cache
                // column is returned exactly as stored.
                string src = Full(sourcePath);
                string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    if (parts.Length >= 2 && string.Equals(Full(parts[0]), src, StringComparison.OrdinalIgnoreCase))
                        result.Add(parts[1]);
                }
            }
            catch { }
            // An empty list means no index, no matching entries or a read error; callers cannot
            // tell these apart.
            return result;
        }

        private static void RemoveIndexEntries(string sourcePath)
        {
            try
            {
                string index = IndexPath();
                if (string.IsNullOrEmpty(index) || !File.Exists(index)) return;
                string src = Full(sourcePath);
                string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                var kept = new List<string>(lines.Length);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    // Lines with fewer than two columns are kept here, unlike the cleanup passes,
                    // which drop them; only entries for this source disappear.
                    if (parts.Length < 2 || !string.Equals(Full(parts[0]), src, StringComparison.OrdinalIgnoreCase))
                        kept.Add(lines[i]);
                }
                File.WriteAllLines(index, kept, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Удаляет кеши ".texcache" из .texturecache и ".gifcache" из .cache, которых нет в known.
        /// </summary>
        private static void PurgeUnindexedImageCaches(HashSet<string> known)
        {
            try
            {
                // known must hold paths already passed through Full, because each enumerated file
                // is normalized the same way before the lookup.
                int removed = 0;
                string dir = SprayPaintPlugin.SprayFolder;

                string textureCacheDir = Path.Combine(dir, ".texturecache");
                if (Directory.Exists(textureCacheDir))
                {
                    string[] texCacheFiles = Directory.GetFiles(textureCacheDir, "*.texcache");
                    for (int i = 0; i < texCacheFiles.Length; i++)
                    {
                        // A .texcache file survives only if its normalized path is listed in
                        // known; the caller builds known from index.tsv, so caches that were never
                        // registered are deleted even when their image still exists.
                        if (known.Contains(Full(texCacheFiles[i]))) continue;
                        try { File.Delete(texCacheFiles[i]); removed++; } catch { }
                    }
                }

                string gifCacheDir = Path.Combine(dir, ".cache");
                if (Directory.Exists(gifCacheDir))
                {
                    string[] files = Directory.GetFiles(gifCacheDir, "*.gifcache");
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (known.Contains(Full(files[i]))) continue;
                        try { File.Delete(files[i]); removed++; } catch { }
                    }
                }

                if (removed > 0)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] removed unindexed image caches=" + removed);
            }
            catch { }
        }

        internal static void PurgeOrphanImageCaches()
        {
            try
            {
                // Атласы, исходного файла которых нет ни в одной папке.
                string atlasDir = Path.Combine(SprayPaintPlugin.SprayFolder, ".gifatlas");
                // removed collects the source names of deleted atlas files; only its count is
                // logged at the end.
                List<string> removed = new List<string>();
                if (Directory.Exists(atlasDir))
                {
                    string[] atlasFiles = Directory.GetFiles(atlasDir, "*.gifatlas*");
                    for (int i = 0; i < atlasFiles.Length; i++)
                    {
                        string name = Path.GetFileName(atlasFiles[i]);
                        // The atlas name up to ".gifatlas" is taken as the source file name; for
                        // example "cat.gif.gifatlas" yields "cat.gif", and the atlas is kept if
                        // that file exists in the spray or received folder.
                        int m = name.IndexOf(".gifatlas", StringComparison.OrdinalIgnoreCase);
                        // A match at position 0 would leave an empty source name, so such files
                        // are skipped instead of being checked against the folder itself.
                        if (m <= 0) continue;
                        string source = name.Substring(0, m);
                        string srcPath = Path.Combine(SprayPaintPlugin.SprayFolder, source);
                        string recvPath = Path.Combine(SprayPaintPlugin.ReceivedFolder, source);
                        if (File.Exists(srcPath) || File.Exists(recvPath)) continue;
                        try { File.Delete(atlasFiles[i]); removed.Add(source); } catch { }
                    }
                }

                // Unlike CleanupMissingImages, the keep-set here is not read from index.tsv: it
                // holds the texture and static BC7 cache paths that SprayDecalFactory computes for
                // every image file currently in either folder.
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string[] dirs = { SprayPaintPlugin.SprayFolder, SprayPaintPlugin.ReceivedFolder };
                    for (int d = 0; d < dirs.Length; d++)
                    {
                        if (!Directory.Exists(dirs[d])) continue;
                        string[] sources = Directory.GetFiles(dirs[d]);
                        for (int i = 0; i < sources.Length; i++)
                        {
                            string name = Path.GetFileName(sources[i]);
                            if (!SprayFileTransfer.IsImageFile(name)) continue;
                            string texCache = SprayDecalFactory.TextureCachePath(name);
                            if (!string.IsNullOrEmpty(texCache)) known.Add(Full(texCache));
                            string bcCache = SprayDecalFactory.StaticBc7CachePath(name);
                            if (!string.IsNullOrEmpty(bcCache)) known.Add(Full(bcCache));
                        }
                    }
                }
                catch { }
                var textureCacheDir = Path.Combine(SprayPaintPlugin.SprayFolder, ".texturecache");
                if (Directory.Exists(textureCacheDir))
                {
                    int removedCache = 0;
                    // Every file in .texturecache is checked, with no extension filter, so
                    // anything not derived from a present image is removed.
                    string[] cacheFiles = Directory.GetFiles(textureCacheDir);
                    for (int i = 0; i < cacheFiles.Length; i++)
                    {
                        if (known.Contains(Full(cacheFiles[i]))) continue;
                        try { File.Delete(cacheFiles[i]); removedCache++; } catch { }
                    }
                    if (removedCache > 0)
                        SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] removed orphan texture caches=" + removedCache);
                }

                var cacheDir = Path.Combine(SprayPaintPlugin.SprayFolder, ".cache");
                if (Directory.Exists(cacheDir))
                {
                    // All .gifcache files are deleted here unconditionally, without consulting the
                    // index or known; these deletions are neither counted nor logged.
                    string[] caches = Directory.GetFiles(cacheDir, "*.gifcache");
                    for (int i = 0; i < caches.Length; i++)
                    {
                        try { File.Delete(caches[i]); } catch { }
                    }
                }

                // Сведения об источнике в .received удаляются, если файла нет ни в одной из папок.
                if (Directory.Exists(SprayPaintPlugin.ReceivedFolder))
                {
                    string[] meta = Directory.GetFiles(SprayPaintPlugin.ReceivedFolder, "*.source.txt");
                    for (int i = 0; i < meta.Length; i++)
                    {
                        string metaName = Path.GetFileName(meta[i]);
                        // The image name is the metadata name minus the ".source.txt" suffix; for
                        // example "cat.png.source.txt" yields "cat.png", which is looked for in
                        // both folders.
                        string imageName = metaName.Substring(0, metaName.Length - ".source.txt".Length);
                        string srcPath = Path.Combine(SprayPaintPlugin.SprayFolder, imageName);
                        string recvPath = Path.Combine(SprayPaintPlugin.ReceivedFolder, imageName);
                        if (File.Exists(srcPath) || File.Exists(recvPath)) continue;
                        try { File.Delete(meta[i]); } catch { }
                    }
                }

                // Кеши в памяти для пропавших файлов тоже сбрасываются.
                SprayDecalFactory.PurgeMissingMemoryCaches();

                // Only atlas removals are counted in this message; texture caches are logged
                // separately above.
                if (removed.Count > 0)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] removed orphan atlas caches=" + removed.Count);
            }
            catch { }
        }

        /// <summary>
        /// Если исходный файл удалён из любой папки, убирает его кеши по записям index.tsv и затем
        /// чистит осиротевшие кеши. Папки проверяются по времени последней записи, поэтому без изменений
        /// в них index.tsv не перечитывается.
        /// </summary>
        internal static void CleanupDeletedImages()
        {
            try
            {
                DateTime sprayStamp;
                // A folder whose write time cannot be read counts as MinValue, so a folder that
                // stays unreadable keeps looking unchanged.
                try { sprayStamp = Directory.GetLastWriteTimeUtc(SprayPaintPlugin.SprayFolder); }
                catch { sprayStamp = DateTime.MinValue; }
                DateTime recvStamp;
                try { recvStamp = Directory.GetLastWriteTimeUtc(SprayPaintPlugin.ReceivedFolder); }
                catch { recvStamp = DateTime.MinValue; }
                // The expensive pass runs only when either folder's write time has moved; adding
                // or removing a file in a folder normally updates that time on common file
                // systems.
                if (sprayStamp == s_lastSprayWriteUtc && recvStamp == s_lastReceivedWriteUtc) return;
                // Stamps are stored before the index check, so if index.tsv is missing this change
                // is consumed without PurgeOrphanImageCaches running.
                s_lastSprayWriteUtc = sprayStamp;
                s_lastReceivedWriteUtc = recvStamp;
                string index = IndexPath();
                if (string.IsNullOrEmpty(index) || !File.Exists(index)) return;
                int removed = 0;
                lock (s_lock)
                {
                    string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                    var kept = new List<string>(lines.Length);
                    // Duplicates are compared as whole lines ignoring case, so the first copy is
                    // kept and the rest are dropped from the rewritten file.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool changed = false;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Повторяющиеся строки отбрасываются.
                        if (!seen.Add(lines[i]))
                        {
                            changed = true;
                            continue;
                        }
                        string[] parts = lines[i].Split('\t');
                        if (parts.Length < 2)
                        {
                            changed = true;
                            continue;
                        }
                        // Paths are used as stored, without Full; Register always stores
                        // normalized paths, so these are normally absolute.
                        string src = parts[0];
                        string cache = parts[1];
                        // A missing source means its cache is deleted and the line dropped;
                        // removed counts only caches that existed and were deleted.
                        if (!File.Exists(src))
                        {
                            try { if (File.Exists(cache)) { File.Delete(cache); removed++; } } catch { }
                            changed = true;
                            continue;
                        }
                        // A present source with a missing cache only loses its index line; the
                        // image itself is never touched here.
                        if (!File.Exists(cache))
                        {
                            changed = true;
                            continue;
                        }
                        kept.Add(lines[i]);
                    }
                    // The file is rewritten only if a line was dropped, so an unchanged index
                    // costs a read but no write.
                    if (changed) File.WriteAllLines(index, kept, Encoding.UTF8);
                }
                if (removed > 0)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] auto-removed caches for deleted images=" + removed);
                // Runs outside the lock, after each detected folder change that found an index, to
                // catch caches the index never recorded.
                PurgeOrphanImageCaches();
            }
            catch { }
        }

        /// <summary>
        /// Полная сверка: записи index.tsv без исходного файла или без кеша удаляются вместе с кешем,
        /// затем через PurgeUnindexedImageCaches удаляются кеши, которых нет в index.tsv.
        /// </summary>
        internal static void CleanupMissingImages()
        {
            try
            {
                string index = IndexPath();
                if (string.IsNullOrEmpty(index)) return;
                // With no index there is nothing to reconcile, so the legacy folders are cleared
                // once and the directory-based orphan sweep decides what stays.
                if (!File.Exists(index))
                {
                    PurgeLegacyCaches();
                    PurgeOrphanImageCaches();
                    return;
                }
                string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                var kept = new List<string>(lines.Length);
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!seen.Add(lines[i])) { changed = true; continue; }
                    string[] parts = lines[i].Split('\t');
                    if (parts.Length < 2) { changed = true; continue; }
                    string src = parts[0];
                    string cache = parts[1];
                    // An entry is dropped if either side is missing, and its cache is deleted if
                    // it still exists; this pass takes no lock and counts nothing.
                    if (!File.Exists(src) || !File.Exists(cache))
                    {
                        try { if (File.Exists(cache)) File.Delete(cache); } catch { }
                        changed = true;
                        continue;
                    }
                    kept.Add(lines[i]);
                    // Only caches of surviving entries, normalized with Full, go into known, which
                    // is what PurgeUnindexedImageCaches keeps.
                    known.Add(Full(cache));
                }
                if (changed) File.WriteAllLines(index, kept, Encoding.UTF8);
                PurgeUnindexedImageCaches(known);
            }
            catch { }
        }

        /// <summary>
        /// Удаляет исходное изображение и все его кеши. Возвращает false, если файла нет или
        /// удаление не удалось.
        /// </summary>
        internal static bool DeleteImageAndCaches(string image)
        {
            try
            {
                if (string.IsNullOrEmpty(image)) return false;
                // The given name is resolved to a path first; a name that does not resolve to an
                // existing file returns false with nothing deleted.
                string src = SprayPaintPlugin.ResolveImagePath(image);
                if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
                string full = Full(src);
                // Caches recorded in the index are removed first, then those SprayDecalFactory
                // tracks by image name, then decoder and transfer state keyed by the full path.
                List<string> cachePaths = CachesFor(full);
                for (int i = 0; i < cachePaths.Count; i++)
                {
                    try { if (File.Exists(cachePaths[i])) File.Delete(cachePaths[i]); }
                    catch { }
                }
                SprayDecalFactory.DeleteImageCaches(image);
                SprayDecalFactory.DeleteComputedCacheFiles(image);
                GifDecoder.PurgeImage(full);
                try { SprayFileTransfer.ForgetPath(full); } catch { }
                // Index entries are dropped before the source file is deleted; if File.Delete
                // throws, the catch below returns false with the caches and entries already gone
                // and the source still present.
                RemoveIndexEntries(full);
                File.Delete(src);
                // The selection is compared with the name passed in, not the resolved path; on a
                // match the configured image is cleared and the config saved.
                if (string.Equals(SprayPaintPlugin.SelectedImage, image, StringComparison.OrdinalIgnoreCase))
                {
                    SprayPaintPlugin.CfgImageFile.Value = "";
                    try { SprayPaintPlugin.SaveConfig(); } catch { }
                }
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] deleted image+caches: " + image);
                return true;
            }
            catch (Exception e)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] delete image failed: " + e.Message);
                return false;
            }
        }
    }
}
