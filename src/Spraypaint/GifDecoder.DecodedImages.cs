/*
 * Decodes animated GIF files into per-frame Unity textures and keeps them in a process-wide cache
 * keyed by file path, ignoring case. EnsureDecoded claims a cache entry and compares the file's
 * size and last-write time with what was last decoded. Only when they differ does it read and
 * decode, outside the lock. DecodeInto then swaps the new frame list in and destroys the old
 * textures. Each GifDecodedImage is its own lock object, and Version rises whenever its frames are
 * replaced or a decode attempt ends, so a reader can compare versions to notice new frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine;

namespace SprayPaint
{
    internal sealed class GifDecodedFrame
    {
        public int Width;
        public int Height;
        public float DelaySeconds;
        public Texture2D Texture;
    }

    internal sealed class GifDecodedImage
    {
        public string FilePath;
        public long FileLength;
        public long FileTicks;
        /// <summary>
        /// Raised under the image's lock on every frame swap, every clear and every finished decode
        /// attempt; a successful decode raises it twice.
        /// </summary>
        public int Version;
        /// <summary>
        /// True while one caller is reading and decoding; other callers for the same path return at
        /// once instead of decoding it again.
        /// </summary>
        public bool Busy;
        public List<GifDecodedFrame> Frames = new List<GifDecodedFrame>();
    }

    internal static partial class GifDecoder
    {
        private static readonly ConcurrentDictionary<string, GifDecodedImage> Cache = new ConcurrentDictionary<string, GifDecodedImage>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the path was never passed to EnsureDecoded or the cache has been
        /// cleared since.
        /// </summary>
        public static GifDecodedImage GetCached(string filePath)
        {
            GifDecodedImage image;
            return Cache.TryGetValue(filePath, out image) ? image : null;
        }

        public static void EnsureDecoded(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            FileInfo info = new FileInfo(filePath);
            // GetOrAdd gives concurrent callers for one path a single shared entry, which then
            // serves as the lock.
            GifDecodedImage image = Cache.GetOrAdd(filePath, path => new GifDecodedImage { FilePath = path });
            lock (image)
            {
                // Size and write time are recorded before decoding starts, so a file that failed
                // to decode is not tried again until either of them changes.
                if (image.Busy || (image.FileLength == info.Length && image.FileTicks == info.LastWriteTimeUtc.Ticks))
                {
                    return;
                }

                image.Busy = true;
                image.FileLength = info.Length;
                image.FileTicks = info.LastWriteTimeUtc.Ticks;
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                DecodeInto(image, bytes);
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] Failed to decode GIF " + filePath + ": " + ex.Message);
            }
            finally
            {
                lock (image)
                {
                    image.Busy = false;
                    image.Version++;
                }
            }
        }

        public static void ClearCache()
        {
            foreach (GifDecodedImage image in Cache.Values)
            {
                ClearImage(image);
            }
            Cache.Clear();
        }

        private static void DecodeInto(GifDecodedImage target, byte[] bytes)
        {
            StbImageSharp.ImageResult animation = StbImageSharp.ImageResult.FromMemoryAnimation(bytes, 4);
            if (animation.Frames == null || animation.Frames.Count == 0)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] GIF has no frames: " + target.FilePath);
                return;
            }

            List<GifDecodedFrame> frames = ConvertGifFramesToUnity(animation);
            List<GifDecodedFrame> oldFrames;
            lock (target)
            {
                // Only the reference swap happens under the lock; the old textures are destroyed
                // after it is released.
                oldFrames = target.Frames;
                target.Frames = frames;
                target.Version++;
            }
            DestroyTextures(oldFrames);
            SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] Decoded GIF frames=" + frames.Count + " file=" + Path.GetFileName(target.FilePath));
        }

        private static void DestroyTextures(List<GifDecodedFrame> frames)
        {
            if (frames == null)
            {
                return;
            }
            foreach (GifDecodedFrame frame in frames)
            {
                if (frame != null && frame.Texture != null)
                {
                    UnityEngine.Object.Destroy(frame.Texture);
                }
            }
        }

        private static void ClearImage(GifDecodedImage image)
        {
            lock (image)
            {
                DestroyTextures(image.Frames);
                image.Frames = new List<GifDecodedFrame>();
                image.Version++;
            }
        }
    }
}
