/*
 * Holds process-wide spray-painting settings and the concurrent queues and dictionaries through
 * which previews, decoded images, static BC7 compression jobs and results, waiting sprays, image
 * removals, prewarm and texture requests, and incoming network sprays are passed along. Being
 * concurrent collections, they can be filled and drained from more than one thread. The nested
 * types are the plain records those queues carry. `Key`, `Color` and `NextSpray` are ordinary
 * mutable statics with no locking.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace SprayPaint;

internal static class SprayPaintState
{
    internal static KeyCode Key = KeyCode.V;
    internal static Color Color = new Color(1f, 0.55f, 0f, 1f);
    internal static float NextSpray;
    internal static readonly ConcurrentQueue<PreviewResult> PreviewResults = new ConcurrentQueue<PreviewResult>();
    /// <summary>
    /// Used as a set: the byte value carries nothing beyond presence, and keys compare
    /// case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, byte> PreviewJobs = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    internal static readonly ConcurrentQueue<DecodedImage> DecodedImages = new ConcurrentQueue<DecodedImage>();
    internal static readonly ConcurrentQueue<StaticBc7Job> StaticBc7Jobs = new ConcurrentQueue<StaticBc7Job>();
    internal static readonly ConcurrentQueue<StaticBc7Result> StaticBc7Results = new ConcurrentQueue<StaticBc7Result>();
    /// <summary>
    /// Starts at one and caps at one, so at most one caller holds the gate at a time.
    /// </summary>
    internal static readonly SemaphoreSlim StaticBc7Gate = new SemaphoreSlim(1, 1);
    internal static readonly ConcurrentQueue<WaitingSpray> WaitingSprays = new ConcurrentQueue<WaitingSpray>();
    internal static readonly ConcurrentQueue<RemoveImageRequest> PendingRemoveImages = new ConcurrentQueue<RemoveImageRequest>();
    internal static readonly ConcurrentQueue<string> PrewarmQueue = new ConcurrentQueue<string>();
    internal static readonly ConcurrentQueue<string> AsyncTextureQueue = new ConcurrentQueue<string>();
    /// <summary>
    /// Also a set with case-insensitive keys; a name differing only in case counts as already
    /// present.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, byte> AsyncTextureQueued = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    internal sealed class PreviewResult
    {
        internal string Path;
        internal int Width;
        internal int Height;
        internal Color32[] Colors;
        internal string Error;
    }

    internal sealed class DecodedImage
    {
        internal string Image;
        internal int Width;
        internal int Height;
        internal byte[] Rgba;
        internal Color32[] Colors;
        internal string Error;
    }

    internal sealed class StaticBc7Job
    {
        internal string Image;
        internal int Width;
        internal int Height;
        internal Color32[] Pixels;
        internal int Generation;
        internal string CachePath;
    }

    internal sealed class StaticBc7Result
    {
        internal string Image;
        internal string Error;
        internal int Width;
        internal int Height;
        internal byte[] Raw;
        internal int Generation;
    }

    internal sealed class WaitingLocalSpray
    {
        internal SprayData Data;
        internal Transform Source;
        internal float StartTime;
        internal float FileReadyAt;
        internal GameObject Placeholder;
    }

    /// <summary>
    /// A struct, unlike the local variant above, so each dequeue yields a copy, and changing it
    /// does not alter any other copy.
    /// </summary>
    internal struct WaitingSpray
    {
        internal SprayData Data;
        internal ulong Sender;
        internal float StartTime;
        internal float FileReadyAt;
        internal GameObject Placeholder;
    }

    internal struct RemoveImageRequest
    {
        internal ulong Sender;
        internal string Image;
    }

    internal readonly static ConcurrentQueue<Pending> PendingNetwork = new ConcurrentQueue<Pending>();
    /// <summary>
    /// Pairs received spray data with the sender's 64-bit id; as a struct it is copied into and out
    /// of the queue.
    /// </summary>
    internal struct Pending { internal SprayData Data; internal ulong Sender; }
}
