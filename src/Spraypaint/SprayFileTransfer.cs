/*
 * Moves spray images and GIF atlas snapshots between players over three free-sized network events:
 * a request, a data chunk, and an acknowledgement bitmap. The network callbacks only parse
 * payloads into concurrent queues. Update drains those queues on its own thread: it serves
 * requests by splitting files into 4096-byte chunks, paces uploads with a token bucket, and
 * reassembles downloads. When a download stalls, the receiver broadcasts a bitmap of the chunks it
 * holds, and the uploader re-queues only the missing ones, for up to 45 seconds after it finished
 * sending. Images recorded through NoteMissing are re-requested every 3 seconds until six counted
 * attempts are used. All state is static; ResetSession clears it, and CancelDownloads clears the
 * download side.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GTFO.API;
using SNetwork;
using UnityEngine;

namespace SprayPaint
{
    /// <summary>
    /// All members are static. Only the three ConcurrentQueues and s_missingImages are concurrent
    /// collections; every other Dictionary, HashSet and Queue is touched from Update and the
    /// internal entry points.
    /// </summary>
    internal static class SprayFileTransfer
    {
        internal static bool DownloadsPaused { get { return false; } }
        /// <summary>
        /// Returns true only after TryRegisterNetwork has succeeded, and only when the network
        /// setting is absent or enabled. An exception while reading the setting counts as disabled.
        /// </summary>
        internal static bool CanTransfer()
        {
            try { return s_registered && (SprayPaintPlugin.CfgNetwork == null || SprayPaintPlugin.CfgNetwork.Value); }
            catch { return false; }
        }
        /// <summary>
        /// Counts active downloads plus queued upload jobs. Finished uploads held in
        /// s_completedOutgoing while they wait for acks are not counted.
        /// </summary>
        internal static int PendingCount { get { return s_incoming.Count + s_outgoing.Count; } }
        internal static int MissingCount { get { return s_missingImages.Count; } }
        /// <summary>
        /// Averages the whole-number percentages of the active downloads. For example, downloads at
        /// 10/40 and 30/40 give 25 + 75 = 100, and 100 / 2 shows "50%". A download with Total 0
        /// adds nothing but still counts in the divisor. With no downloads but queued uploads the
        /// text is "sending"; otherwise, or on any exception, it is empty.
        /// </summary>
        internal static string ProgressText()
        {
            try
            {
                int pct = 0;
                foreach (KeyValuePair<ulong, Incoming> kv in s_incoming)
                {
                    Incoming inc = kv.Value;
                    if (inc != null && inc.Total > 0) pct += (inc.Received * 100) / inc.Total;
                }
                if (s_incoming.Count > 0) return (pct / Mathf.Max(1, s_incoming.Count)) + "%";
                if (s_outgoing.Count > 0) return "sending";
                return "";
            }
            catch { return ""; }
        }
        internal static void ToggleDownloadsPaused()
        {
        }

        /// <summary>
        /// Copies the concurrent map of sanitized name to expected hash into a plain list, so a
        /// caller can iterate it while RetryMissing and CompleteIncoming keep changing the map.
        /// </summary>
        internal static List<KeyValuePair<string, string>> MissingSnapshot()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            foreach (var kv in s_missingImages)
                list.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
            return list;
        }
        internal static void MarkSprayed(string image)
        {
        }

        /// <summary>
        /// Each event is registered only if it is not already registered, so calling again after a
        /// partial failure completes the rest. s_registered is set only after all three
        /// registrations succeed, and exceptions are swallowed so a later call can retry.
        /// </summary>
        internal static void TryRegisterNetwork()
        {
            if (s_registered) return;
            try
            {
                if (!NetworkAPI.IsEventRegistered(RequestEvent))
                    NetworkAPI.RegisterFreeSizedEvent(RequestEvent, OnRequest);
                if (!NetworkAPI.IsEventRegistered(ChunkEvent))
                    NetworkAPI.RegisterFreeSizedEvent(ChunkEvent, OnChunk);
                if (!NetworkAPI.IsEventRegistered(AckEvent))
                    NetworkAPI.RegisterFreeSizedEvent(AckEvent, OnAck);
                s_registered = true;
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] file transfer registered");
            }
            catch { }
        }

        /// <summary>
        /// Clears all download-side state. This includes queued chunk, request and ack messages
        /// that Update has not yet handled, so unhandled requests from other players are dropped
        /// too. Upload jobs, completed-upload records, token buckets and the hash cache are kept,
        /// so sending to others continues.
        /// </summary>
        internal static void CancelDownloads()
        {
            try
            {
                s_requests.Clear(); s_chunks.Clear(); s_acks.Clear();
                s_incoming.Clear(); s_localRequests.Clear(); s_requested.Clear();
                s_missingImages.Clear(); s_missingSender.Clear(); s_lastRequestAt.Clear();
                s_requestAttempts.Clear(); s_atlasRequestCooldown.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Clears everything CancelDownloads clears, plus upload jobs, completed-upload records and
        /// all token-bucket state. Only s_hashCache and s_nextRetryAt survive.
        /// </summary>
        internal static void ResetSession()
        {
            try
            {
                s_requests.Clear(); s_chunks.Clear(); s_acks.Clear();
                s_incoming.Clear(); s_localRequests.Clear(); s_outgoing.Clear(); s_completedOutgoing.Clear();
                s_requested.Clear(); s_missingImages.Clear(); s_missingSender.Clear(); s_lastRequestAt.Clear();
                s_requestAttempts.Clear(); s_atlasRequestCooldown.Clear();
                s_transferTokens = 0f; s_lastTokenAt = 0f;
                s_peerTokens.Clear(); s_peerTokenAt.Clear();
            }
            catch { }
        }

        /// <summary>
        /// The order matters. Timed-out downloads are dropped before new chunks are applied. Acks
        /// are built after chunk handling, so chunks that just arrived refresh LastChunkAt and
        /// suppress an ack. Incoming acks are handled before SendOutgoing, so any re-send jobs they
        /// create start in the same call.
        /// </summary>
        internal static void Update()
        {
            if (!s_registered) return;
            try
            {
                CleanupIncoming();
                int budget = MaxChunksPerFrame;
                ChunkMessage chunk;
                while (budget-- > 0 && s_chunks.TryDequeue(out chunk)) HandleChunk(chunk);
                RequestMessage request;
                while (s_requests.TryDequeue(out request)) HandleRequest(request);
                SendMissingAcks();
                AckMessage ack;
                while (s_acks.TryDequeue(out ack)) HandleAck(ack);
                SendOutgoing();
                RebroadcastPending();
                RetryMissing();
                CleanupLocalRequests();
                CleanupCompleted();
            }
            catch { }
        }

        /// <summary>
        /// Only a sanitized name with an image extension is recorded. A null hash is stored as an
        /// empty string, and a later call overwrites the hash. A sender of 0 leaves any previously
        /// recorded sender in place.
        /// </summary>
        internal static void NoteMissing(string image, string hash, ulong sender = 0)
        {
            try { string safe = SafeFileName(image); if (string.IsNullOrEmpty(safe) || !IsImageFile(safe)) return; s_missingImages[safe] = hash ?? ""; if (sender != 0) s_missingSender[safe] = sender; }
            catch { }
        }

        /// <summary>
        /// Requests the selected image only when it does not resolve to a local path. It sends no
        /// hash, so any version the other side holds is accepted. If no sender was recorded, the
        /// lookup is 0 and the request is broadcast.
        /// </summary>
        internal static void RequestCurrent()
        {
            try
            {
                string safe = SafeFileName(SprayPaintPlugin.SelectedImage);
                if (string.IsNullOrEmpty(safe)) return;
                // A non-empty resolved path is taken to mean the file is already present locally,
                // here and in Request.
                if (!string.IsNullOrEmpty(SprayPaintPlugin.ResolveImagePath(safe))) return;
                ulong sender; s_missingSender.TryGetValue(safe, out sender);
                Request(safe, "", sender);
            }
            catch { }
        }

        /// <summary>
        /// Removing the name from s_requested and s_requestAttempts lets a manual request pass the
        /// duplicate check and the six-attempt limit in RetryMissing, and restarts the count at 1.
        /// A request already in flight still blocks it, through HasPendingRequest inside Request.
        /// </summary>
        internal static void RequestMissingOne(string image, string hash, ulong sender = 0)
        {
            try
            {
                string safe = SafeFileName(image); if (string.IsNullOrEmpty(safe)) return;
                if (sender == 0) s_missingSender.TryGetValue(safe, out sender);
                s_requested.Remove(safe); s_requestAttempts.Remove(safe);
                Request(safe, hash ?? "", sender);
            }
            catch { }
        }

        /// <summary>
        /// Trims the name and keeps only its last path segment, so "../sprays/a.png" becomes
        /// "a.png". It returns "" for empty, "." or "..", invalid file-name characters, a trailing
        /// space or dot, or any exception. Callers treat "" as a rejection.
        /// </summary>
        internal static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            try
            {
                string result = Path.GetFileName(name.Trim());
                if (string.IsNullOrEmpty(result) || result == "." || result == "..") return "";
                if (result.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "";
                if (result.EndsWith(" ") || result.EndsWith(".")) return "";
                return result;
            }
            catch { return ""; }
        }

        /// <summary>
        /// The extension is compared in lower case, so "A.PNG" passes. A null name is treated as
        /// having no extension.
        /// </summary>
        internal static bool IsImageFile(string name)
        {
            string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
            return ext == ".gif" || ext == ".png" || ext == ".jpg" || ext == ".jpeg"
                || ext == ".jfif" || ext == ".bmp" || ext == ".tga";
        }

        /// <summary>
        /// Produces the lowercase hex SHA-256 of the file contents. The cache key joins full path,
        /// length and last-write ticks, so a file rewritten in place is hashed again. The cache is
        /// cleared wholesale once it holds more than 512 entries. Any failure returns "", which
        /// never matches a non-empty expected hash.
        /// </summary>
        internal static string HashFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                string cacheKey = info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                string cached;
                if (s_hashCache.TryGetValue(cacheKey, out cached)) return cached;
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    string result = sb.ToString();
                    if (s_hashCache.Count > 512) s_hashCache.Clear();
                    s_hashCache[cacheKey] = result;
                    return result;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Drops every cached hash for the path, whatever its size or time stamp, comparing
        /// case-insensitively. Keys are collected first because a Dictionary cannot be modified
        /// while it is being enumerated.
        /// </summary>
        internal static void ForgetPath(string fullPath)
        {
            try
            {
                string fullName = Path.GetFullPath(fullPath);
                List<string> stale = null;
                foreach (string key in s_hashCache.Keys)
                {
                    if (key.StartsWith(fullName + "|", StringComparison.OrdinalIgnoreCase))
                    {
                        if (stale == null) stale = new List<string>();
                        stale.Add(key);
                    }
                }
                if (stale != null) for (int i = 0; i < stale.Count; i++) s_hashCache.Remove(stale[i]);
            }
            catch { }
        }

        /// <summary>
        /// The result depends only on whether fileName resolves to an existing file. targetPath is
        /// set either way.
        /// </summary>
        internal static bool MaterializeHash(string hash, string fileName, out string targetPath)
        {
            targetPath = SprayPaintPlugin.ResolveImagePath(fileName);
            return !string.IsNullOrEmpty(targetPath) && File.Exists(targetPath);
        }

        /// <summary>
        /// The gates run in order: transfer allowed, safe image name, not already present, not in
        /// flight, and not already requested. Each counted attempt feeds the six-attempt limit in
        /// RetryMissing. The name stays in s_requested until the download completes, fails its hash
        /// check, its request goes stale, or RetryMissing or RequestMissingOne clears it.
        /// </summary>
        internal static void Request(string fileName, string hash, ulong senderLookup)
        {
            try
            {
                if (!CanTransfer()) return;
                fileName = SafeFileName(fileName);
                if (string.IsNullOrEmpty(fileName) || !IsImageFile(fileName)) return;
                if (!string.IsNullOrEmpty(SprayPaintPlugin.ResolveImagePath(fileName))) return;
                // Pipeline: разрешён параллельный запрос файлов разным отправителям, но не
                // одного файла дважды (иначе два независимых прогресса и пара одинаковых записей).
                if (HasPendingRequest(fileName)) return;
                if (s_requested.Contains(fileName)) return;
                s_requested.Add(fileName);
                s_lastRequestAt[fileName] = Time.unscaledTime;
                int attempts; s_requestAttempts.TryGetValue(fileName, out attempts);
                s_requestAttempts[fileName] = attempts + 1;
                SendRequestPayload(fileName, hash, senderLookup);
            }
            catch { }
        }

        /// <summary>
        /// Asks for the prebuilt atlas of a GIF only when the source GIF is present locally and its
        /// atlas file is not. The 8-second cooldown is stamped before the duplicate checks, so even
        /// a blocked call restarts it. The "atlas:" prefix lets this travel as an ordinary request.
        /// The hash of the local source GIF is sent, so a peer answers only if its GIF has
        /// identical content. These requests are not counted in s_requestAttempts.
        /// </summary>
        internal static void RequestAtlas(string image, ulong senderLookup)
        {
            try
            {
                if (!CanTransfer()) return;
                string fileName = SafeFileName(image);
                if (string.IsNullOrEmpty(fileName) || !SprayDecalFactory.IsGifImage(fileName)) return;
                string sourcePath = SprayPaintPlugin.ResolveImagePath(fileName);
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) return;
                string atlasPath = GifDecoder.AtlasPath(sourcePath);
                if (!string.IsNullOrEmpty(atlasPath) && File.Exists(atlasPath)) return;
                float lastRequest;
                if (s_atlasRequestCooldown.TryGetValue(fileName, out lastRequest) && Time.unscaledTime - lastRequest < 8f) return;
                s_atlasRequestCooldown[fileName] = Time.unscaledTime;

                string requestName = AtlasRequestPrefix + fileName;
                if (HasPendingRequest(requestName) || s_requested.Contains(requestName)) return;
                s_requested.Add(requestName);
                SendRequestPayload(requestName, HashFile(sourcePath), senderLookup);
            }
            catch { }
        }

        /// <summary>
        /// The payload is a UInt64 request id, then the name and the hash as BinaryWriter
        /// length-prefixed UTF-8 strings, matching OnRequest. The id mixes the current ticks with a
        /// random value.
        /// </summary>
        private static void SendRequestPayload(string requestName, string hash, ulong senderLookup)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                ulong requestId = (ulong)DateTime.UtcNow.Ticks ^ (ulong)UnityEngine.Random.Range(1, int.MaxValue);
                bw.Write(requestId);
                bw.Write(requestName);
                bw.Write(hash ?? "");
                byte[] payload = ms.ToArray();
                bool targeted = false;
                // A known sender is asked directly. If the sender is unknown or the direct send
                // throws, the request is broadcast to everyone.
                SNet_Player target = FindPlayer(senderLookup);
                if (target != null)
                {
                    try { NetworkAPI.InvokeFreeSizedEvent(RequestEvent, payload, target, SNet_ChannelType.GameNonCritical); targeted = true; }
                    catch { targeted = false; }
                }
                // Registering the id lets HandleChunk accept chunks that carry it. Broadcasted
                // stays false after a direct send, so RebroadcastPending can broadcast once if no
                // chunk arrives within 3 seconds.
                s_localRequests[requestId] = new LocalRequest
                {
                    FileName = requestName,
                    Hash = hash ?? "",
                    Payload = payload,
                    LastBroadcast = Time.unscaledTime,
                    Broadcasted = !targeted,
                    CreatedAt = Time.unscaledTime
                };
                if (!targeted) NetworkAPI.InvokeFreeSizedEvent(RequestEvent, payload, SNet_ChannelType.GameNonCritical);
                SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] requested file=" + requestName + " from=" + senderLookup + " targeted=" + targeted);
            }
        }

        /// <summary>
        /// Compares names case-insensitively across both requests still waiting for a first chunk
        /// and downloads already receiving. It returns false if an exception interrupts the scan.
        /// </summary>
        private static bool HasPendingRequest(string fileName)
        {
            try
            {
                foreach (var kv in s_localRequests)
                    if (kv.Value != null && string.Equals(kv.Value.FileName, fileName, StringComparison.OrdinalIgnoreCase)) return true;
                foreach (var kv in s_incoming)
                    if (kv.Value != null && string.Equals(kv.Value.FileName, fileName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        private static bool IsAtlasRequest(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(AtlasRequestPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips the prefix and sanitizes the rest, so "atlas:anim.gif" gives "anim.gif". A name
        /// without the prefix gives "".
        /// </summary>
        private static string AtlasImageName(string name)
        {
            if (!IsAtlasRequest(name)) return "";
            return SafeFileName(name.Substring(AtlasRequestPrefix.Length));
        }

        /// <summary>
        /// A lookup of 0 means "unknown" and yields null. Callers then fall back to broadcasting.
        /// </summary>
        private static SNet_Player FindPlayer(ulong lookup)
        {
            try
            {
                SNet_Player player;
                if (lookup != 0 && SNet.TryGetPlayer(lookup, out player)) return player;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs in the network callback and only parses and enqueues the request. Requests are
        /// ignored unless serving files is enabled at the moment they arrive. A truncated payload
        /// throws while being read and is dropped.
        /// </summary>
        private static void OnRequest(ulong senderLookup, byte[] payload)
        {
            try
            {
                if (!CanTransfer() || payload == null) return;
                if (SprayPaintPlugin.CfgServeFiles == null || !SprayPaintPlugin.CfgServeFiles.Value) return;
                using (MemoryStream ms = new MemoryStream(payload))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    s_requests.Enqueue(new RequestMessage
                    {
                        Sender = senderLookup,
                        RequestId = br.ReadUInt64(),
                        FileName = br.ReadString(),
                        Hash = br.ReadString()
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the layout written by BuildChunkPayload: request id, total chunk count, index,
        /// data length, data, then an optional transfer hash. The hash is optional because
        /// BuildChunkPayload omits it when it is empty, so it is read only if bytes remain.
        /// </summary>
        private static void OnChunk(ulong senderLookup, byte[] payload)
        {
            try
            {
                if (!CanTransfer() || payload == null) return;
                using (MemoryStream ms = new MemoryStream(payload))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    ulong requestId = br.ReadUInt64();
                    int total = br.ReadInt32();
                    int index = br.ReadInt32();
                    int len = br.ReadInt32();
                    // These bounds are checked before any data is read, which limits the
                    // allocation. A transfer may have at most 1024 * 8 = 8192 chunks, which is 32
                    // MiB at 4096 bytes each, and a chunk may carry at most 4096 bytes.
                    if (total <= 0 || total > MaxChunksPerTransfer || index < 0 || index >= total || len < 0 || len > ChunkSize) return;
                    byte[] data = br.ReadBytes(len);
                    string transferHash = null;
                    try { if (br.BaseStream.Position < br.BaseStream.Length) transferHash = br.ReadString(); }
                    catch { }
                    s_chunks.Enqueue(new ChunkMessage
                    {
                        Sender = senderLookup,
                        RequestId = requestId,
                        Total = total,
                        Index = index,
                        Data = data,
                        TransferHash = transferHash
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// The bitmap is capped at 1024 bytes, which covers the 8192-chunk limit. Total is not
        /// checked here; HandleAck compares it with the finished upload.
        /// </summary>
        private static void OnAck(ulong senderLookup, byte[] payload)
        {
            try
            {
                if (!CanTransfer() || payload == null) return;
                using (MemoryStream ms = new MemoryStream(payload))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    ulong requestId = br.ReadUInt64();
                    int total = br.ReadInt32();
                    int bitmapLen = br.ReadInt32();
                    if (bitmapLen < 0 || bitmapLen > MaxAckBitmapBytes) return;
                    byte[] bitmap = br.ReadBytes(bitmapLen);
                    s_acks.Enqueue(new AckMessage { Sender = senderLookup, RequestId = requestId, Total = total, Bitmap = bitmap });
                }
            }
            catch { }
        }

        /// <summary>
        /// Serves a request. Atlas requests skip the image-extension check because the served data
        /// is the atlas pack, not the image. A non-empty requested hash must equal the hash of the
        /// local source file; for atlas requests that is the source GIF. An empty requested hash
        /// accepts any version. A player lookup that fails leaves Target null, and the chunks are
        /// then broadcast.
        /// </summary>
        private static void HandleRequest(RequestMessage request)
        {
            try
            {
                string requested = request.FileName ?? "";
                bool atlasRequest = IsAtlasRequest(requested);
                string fileName = atlasRequest ? AtlasImageName(requested) : SafeFileName(requested);
                if (string.IsNullOrEmpty(fileName)) return;
                if (!atlasRequest && !IsImageFile(fileName)) return;
                string sourcePath = SprayPaintPlugin.ResolveImagePath(fileName);
                if (!File.Exists(sourcePath)) return;
                string hash = HashFile(sourcePath);
                if (!string.IsNullOrEmpty(request.Hash) && !string.Equals(hash, request.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] hash mismatch: " + fileName);
                    return;
                }
                byte[] bytes = atlasRequest ? BuildAtlasPack(sourcePath, fileName) : File.ReadAllBytes(sourcePath);
                if (bytes == null || bytes.Length == 0) return;
                // This is the hash of the exact bytes being sent, which for atlases is the pack.
                // The receiver checks it against the assembled download.
                string transferHash = HashBytes(bytes);
                // Ceiling division. For example, 10000 bytes gives (10000 + 4095) / 4096 = 3
                // chunks of 4096, 4096 and 1808 bytes.
                int totalChunks = (bytes.Length + ChunkSize - 1) / ChunkSize;
                if (totalChunks <= 0) return;
                byte[][] chunks = new byte[totalChunks][];
                for (int chunk = 0; chunk < totalChunks; chunk++)
                {
                    int offset = chunk * ChunkSize;
                    int count = Mathf.Min(ChunkSize, bytes.Length - offset);
                    chunks[chunk] = new byte[count];
                    Buffer.BlockCopy(bytes, offset, chunks[chunk], 0, count);
                }
                s_outgoing.Enqueue(new Outgoing
                {
                    Target = FindPlayer(request.Sender),
                    RequestId = request.RequestId,
                    Chunks = chunks,
                    NextIndex = 0,
                    TransferHash = transferHash,
                    PeerId = request.Sender
                });
                SprayPaintPlugin.LogSource.LogInfo((atlasRequest ? "[SprayPaint] sending atlas=" : "[SprayPaint] sending image=") + fileName + " chunks=" + totalChunks + " to=" + request.Sender);
            }
            catch (Exception ex)
            {
                SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] handle request failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A download record is created on its first chunk, and only if the id belongs to one of
        /// this player's requests. Chunks answering other players' broadcast requests are ignored.
        /// The first chunk fixes Total and Sender, so when a broadcast request is answered by two
        /// players, only the first sender's chunks are kept.
        /// </summary>
        private static void HandleChunk(ChunkMessage chunk)
        {
            try
            {
                Incoming incoming;
                if (!s_incoming.TryGetValue(chunk.RequestId, out incoming))
                {
                    LocalRequest local;
                    if (!s_localRequests.TryGetValue(chunk.RequestId, out local)) return;
                    incoming = new Incoming
                    {
                        FileName = local.FileName,
                        Hash = local.Hash,
                        TransferHash = chunk.TransferHash,
                        Total = chunk.Total,
                        Chunks = new byte[chunk.Total][],
                        Sender = chunk.Sender,
                        StartedAt = Time.unscaledTime
                    };
                    s_incoming[chunk.RequestId] = incoming;
                }
                if (incoming.Total != chunk.Total || incoming.Sender != chunk.Sender) return;
                if (string.IsNullOrEmpty(incoming.TransferHash) && !string.IsNullOrEmpty(chunk.TransferHash))
                    incoming.TransferHash = chunk.TransferHash;
                // A chunk index that has already been filled is ignored, so Received counts
                // distinct chunks, and chunks re-sent after an ack cannot inflate it.
                if (incoming.Chunks[chunk.Index] != null) return;
                incoming.Chunks[chunk.Index] = chunk.Data;
                incoming.Received++;
                incoming.LastChunkAt = Time.unscaledTime;
                if (incoming.Received % 25 == 0 || incoming.Received == incoming.Total)
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] receiving " + incoming.FileName + " chunks=" + incoming.Received + "/" + incoming.Total);
                if (incoming.Received < incoming.Total) return;
                CompleteIncoming(chunk.RequestId, incoming);
            }
            catch { }
        }

        /// <summary>
        /// Concatenates the chunks in index order. If any chunk is null, the download record is
        /// discarded. Atlas packs go to InstallAtlasPack. Other files are written as a ".part" file
        /// in SprayFolder, checked against the transfer hash when one was sent, and moved into
        /// ReceivedFolder. The bookkeeping for the name is then cleared, and the file is queued for
        /// prewarming.
        /// </summary>
        private static void CompleteIncoming(ulong requestId, Incoming incoming)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    for (int i = 0; i < incoming.Total; i++)
                    {
                        byte[] chunk = incoming.Chunks[i];
                        if (chunk == null)
                        {
                            s_incoming.Remove(requestId);
                            return;
                        }
                        ms.Write(chunk, 0, chunk.Length);
                    }
                    byte[] bytes = ms.ToArray();
                    if (bytes.Length == 0) return;
                    if (IsAtlasRequest(incoming.FileName))
                    {
                        InstallAtlasPack(bytes, AtlasImageName(incoming.FileName));
                        s_incoming.Remove(requestId);
                        s_localRequests.Remove(requestId);
                        s_requested.Remove(incoming.FileName);
                        return;
                    }
                    string fileName = SafeFileName(incoming.FileName);
                    if (string.IsNullOrEmpty(fileName)) return;
                    // The bytes are hashed from the written file through HashFile, so the check
                    // covers what actually reached disk.
                    string partial = Path.Combine(SprayPaintPlugin.SprayFolder, fileName + ".part");
                    File.WriteAllBytes(partial, bytes);
                    string actualHash = HashFile(partial);
                    string expectedHash = incoming.TransferHash;
                    if (!string.IsNullOrEmpty(expectedHash) && !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(partial);
                        s_incoming.Remove(requestId);
                        s_localRequests.Remove(requestId);
                        s_requested.Remove(incoming.FileName);
                        SprayPaintPlugin.LogSource.LogWarning("[SprayPaint] hash mismatch downloaded " + fileName);
                        return;
                    }
                    Directory.CreateDirectory(SprayPaintPlugin.ReceivedFolder);
                    string finalPath = Path.Combine(SprayPaintPlugin.ReceivedFolder, fileName);
                    // File.Move throws when the destination already exists, so an older copy is
                    // deleted first.
                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    File.Move(partial, finalPath);
                    // Stores the sending player's lookup id as text next to the image. A failure
                    // here does not undo the download.
                    try { File.WriteAllText(finalPath + ".source.txt", incoming.Sender.ToString()); } catch { }
                    s_incoming.Remove(requestId);
                    s_localRequests.Remove(requestId);
                    s_requested.Remove(incoming.FileName);
                    string ignored;
                    s_missingImages.TryRemove(incoming.FileName, out ignored);
                    s_lastRequestAt.Remove(incoming.FileName);
                    s_requestAttempts.Remove(incoming.FileName);
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] downloaded image=" + fileName + " bytes=" + bytes.Length);
                    SprayPaintState.PrewarmQueue.Enqueue(fileName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects the atlas file and its ".p1" to ".p64" parts, stopping at the first missing
        /// one; any empty part aborts. The pack layout is an 8-byte ASCII magic with a trailing
        /// NUL, int32 version 1, the image name, int32 part count, int64 source length, int64
        /// source last-write ticks, then each part as an int32 length followed by its bytes.
        /// </summary>
        private static byte[] BuildAtlasPack(string sourcePath, string image)
        {
            try
            {
                string atlasPath = GifDecoder.AtlasPath(sourcePath);
                if (string.IsNullOrEmpty(atlasPath) || !File.Exists(atlasPath)) return null;
                List<byte[]> files = new List<byte[]>();
                for (int part = 0; part <= 64; part++)
                {
                    string path = part == 0 ? atlasPath : atlasPath + ".p" + part;
                    if (!File.Exists(path)) break;
                    if (new FileInfo(path).Length <= 0) return null;
                    files.Add(File.ReadAllBytes(path));
                }
                // The loop can collect up to 65 files, through ".p64". A set that large is
                // rejected here, matching the 64-part limit in InstallAtlasPack.
                if (files.Count == 0 || files.Count > 64) return null;
                FileInfo source = new FileInfo(sourcePath);
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix, so the
                    // magic takes exactly 8 bytes. Write(1) writes an int32.
                    bw.Write(Encoding.ASCII.GetBytes("SPGATP1\0"));
                    bw.Write(1);
                    bw.Write(image);
                    bw.Write(files.Count);
                    bw.Write(source.Length);
                    bw.Write(source.LastWriteTimeUtc.Ticks);
                    for (int i = 0; i < files.Count; i++)
                    {
                        bw.Write(files[i].Length);
                        bw.Write(files[i]);
                    }
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Unpacks a pack built by BuildAtlasPack. It requires the source GIF locally, a matching
        /// magic and version, an embedded name equal to the expected image, and a part count from 1
        /// to 64. The two int64 source stamps are read and skipped. Each part's length is checked
        /// against the remaining stream before it is read, and each part is written to ".part" and
        /// then moved over its target.
        /// </summary>
        private static bool InstallAtlasPack(byte[] bytes, string image)
        {
            try
            {
                if (bytes == null || bytes.Length < 16 || string.IsNullOrEmpty(image)) return false;
                string sourcePath = SprayPaintPlugin.ResolveImagePath(image);
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) return false;
                using (MemoryStream ms = new MemoryStream(bytes))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    string magic = Encoding.ASCII.GetString(br.ReadBytes(8));
                    if (magic != "SPGATP1\0") return false;
                    int version = br.ReadInt32();
                    if (version != 1) return false;
                    string packedImage = SafeFileName(br.ReadString());
                    if (!string.Equals(packedImage, image, StringComparison.OrdinalIgnoreCase)) return false;
                    int count = br.ReadInt32();
                    if (count <= 0 || count > 64) return false;
                    br.ReadInt64();
                    br.ReadInt64();
                    string atlasPath = GifDecoder.AtlasPath(sourcePath);
                    if (string.IsNullOrEmpty(atlasPath)) return false;
                    string dir = Path.GetDirectoryName(atlasPath);
                    if (string.IsNullOrEmpty(dir)) return false;
                    Directory.CreateDirectory(dir);
                    for (int i = 0; i < count; i++)
                    {
                        int len = br.ReadInt32();
                        if (len <= 0 || br.BaseStream.Position + len > br.BaseStream.Length) return false;
                        byte[] file = br.ReadBytes(len);
                        if (file == null || file.Length != len) return false;
                        string target = i == 0 ? atlasPath : atlasPath + ".p" + i;
                        string partial = target + ".part";
                        File.WriteAllBytes(partial, file);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(partial, target);
                    }
                    // Deletes higher-numbered parts left by an earlier, larger atlas. For example,
                    // a count of 3 writes the atlas, ".p1" and ".p2", then deletes ".p3" through
                    // ".p64" if they exist.
                    for (int i = count; i <= 64; i++)
                    {
                        string stale = atlasPath + ".p" + i;
                        try { if (File.Exists(stale)) File.Delete(stale); } catch { }
                    }
                    GifDecoder.OnAtlasInstalled(sourcePath);
                    SprayPaintPlugin.LogSource.LogInfo("[SprayPaint] atlas snapshot installed " + image);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Paces uploads with a token bucket. Elapsed time is clamped to 0–0.2 s, and 0.016 s is
        /// used on the first call. A limit of 0 or less means unlimited. Otherwise the rate is
        /// clamped to 64–2048 KB/s and capped at MaxTransferBytesPerSecond, and the bucket holds a
        /// quarter second of rate. At the default 256 KB/s that is 262144 B/s with a 65536-byte
        /// cap, or 16 full chunks, and a 0.016 s frame adds about 4194 bytes, roughly one chunk.
        /// </summary>
        private static void SendOutgoing()
        {
            try
            {
                float now = Time.unscaledTime;
                float delta = s_lastTokenAt <= 0f ? 0.016f : Mathf.Clamp(now - s_lastTokenAt, 0f, 0.2f);
                s_lastTokenAt = now;
                int limitKB = 256;
                try { if (SprayPaintPlugin.CfgUploadLimitKB != null) limitKB = SprayPaintPlugin.CfgUploadLimitKB.Value; }
                catch { }
                bool unlimited = limitKB <= 0; // «шейпинг выкл»: упираемся в свой канал, не искусственный потолок
                float aggregate = unlimited ? 0f : Mathf.Min(Mathf.Clamp(limitKB, 64, 2048) * 1024f, MaxTransferBytesPerSecond);
                bool perPeer = SprayPaintPlugin.CfgPerPlayerUpload != null && SprayPaintPlugin.CfgPerPlayerUpload.Value;
                // Когда шейпинг выключен, токены не ограничивают никого; общий счётчик пополняем
                // только в активном режиме (иначе на вечной сессии он уходил бы в огромные числа).
                if (!perPeer && !unlimited)
                    s_transferTokens = Mathf.Min(s_transferTokens + delta * aggregate, aggregate * 0.25f);
                int chunksThisFrame = unlimited ? UnlimitedChunksPerFrame : MaxChunksPerFrame;
                // Takes a snapshot of the queue length so each job is visited at most once per
                // call. An unfinished job goes back to the tail, so several uploads share the
                // per-call chunk cap of 12, or 64 when unlimited, in round-robin order.
                int batch = s_outgoing.Count;
                for (int i = 0; i < batch && chunksThisFrame > 0; i++)
                {
                    Outgoing outgoing = s_outgoing.Dequeue();
                    if (outgoing == null) continue;
                    ulong peer = outgoing.PeerId;
                    // In per-player mode each peer has its own bucket, refilled by the time since
                    // that peer was last served. A second job for the same peer in the same call
                    // gets no extra refill.
                    if (perPeer && !unlimited)
                    {
                        float peerLast; s_peerTokenAt.TryGetValue(peer, out peerLast);
                        float peerDelta = peerLast <= 0f ? delta : Mathf.Clamp(now - peerLast, 0f, 0.2f);
                        s_peerTokenAt[peer] = now;
                        float tokens; s_peerTokens.TryGetValue(peer, out tokens);
                        tokens = Mathf.Min(tokens + peerDelta * aggregate, aggregate * 0.25f);
                        s_peerTokens[peer] = tokens;
                    }
                    int sent = 0;
                    int total = outgoing.Indices != null ? outgoing.Indices.Length : outgoing.Chunks.Length;
                    while (sent < chunksThisFrame && outgoing.NextIndex < total)
                    {
                        float available = perPeer ? (unlimited ? float.MaxValue : s_peerTokens[peer]) : s_transferTokens;
                        // A send needs a full ChunkSize of tokens, even for a short final chunk,
                        // but only the chunk's actual length is deducted afterward.
                        if (!unlimited && available < ChunkSize) break;
                        int chunkIndex = outgoing.Indices != null ? outgoing.Indices[outgoing.NextIndex] : outgoing.NextIndex;
                        byte[] data = outgoing.Chunks[chunkIndex];
                        byte[] payload = BuildChunkPayload(outgoing.RequestId, outgoing.Chunks.Length, chunkIndex, data, outgoing.TransferHash);
                        try
                        {
                            if (outgoing.Target != null) NetworkAPI.InvokeFreeSizedEvent(ChunkEvent, payload, outgoing.Target, SNet_ChannelType.GameNonCritical);
                            else NetworkAPI.InvokeFreeSizedEvent(ChunkEvent, payload, SNet_ChannelType.GameNonCritical);
                        }
                        catch { }
                        if (!unlimited)
                        {
                            if (perPeer) s_peerTokens[peer] = s_peerTokens[peer] - data.Length;
                            else s_transferTokens -= data.Length;
                        }
                        outgoing.NextIndex++; sent++; chunksThisFrame--;
                    }
                    // A finished job is kept under its request id so a later ack can ask for
                    // re-sends. A finished re-send job replaces that entry and restarts its
                    // 45-second window in CleanupCompleted.
                    if (outgoing.NextIndex >= total)
                    {
                        outgoing.CompletedAt = now;
                        s_completedOutgoing[outgoing.RequestId] = outgoing;
                        continue;
                    }
                    s_outgoing.Enqueue(outgoing);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the layout OnChunk reads. Callers pass the full chunk count as total even on
        /// re-sends, so the receiver's Total check still matches.
        /// </summary>
        private static byte[] BuildChunkPayload(ulong requestId, int total, int index, byte[] data, string transferHash)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(requestId); bw.Write(total); bw.Write(index);
                bw.Write(data != null ? data.Length : 0);
                if (data != null) bw.Write(data);
                if (!string.IsNullOrEmpty(transferHash)) bw.Write(transferHash);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Uses the same lowercase hex format as HashFile, so CompleteIncoming can compare the
        /// sender's byte hash with the hash of the written file. Any failure returns "".
        /// </summary>
        private static string HashBytes(byte[] bytes)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(bytes);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sends at most one ack per call, for the first incomplete download that has gone 1.5 s
        /// without a chunk and 1.5 s without an ack. Bit i is set when chunk i is held. For
        /// example, Total 10 needs 2 bytes, and holding chunks 0, 1, 2 and 9 gives 0x07 and 0x02.
        /// The ack is broadcast, and senders match it by request id.
        /// </summary>
        private static void SendMissingAcks()
        {
            try
            {
                if (s_incoming.Count == 0) return;
                float now = Time.unscaledTime;
                foreach (KeyValuePair<ulong, Incoming> kv in s_incoming)
                {
                    Incoming inc = kv.Value;
                    if (inc == null || inc.Total <= 0 || inc.Received >= inc.Total) continue;
                    if (now - inc.LastChunkAt < 1.5f || now - inc.LastAckAt < 1.5f) continue;
                    byte[] bitmap = new byte[(inc.Total + 7) / 8];
                    for (int i = 0; i < inc.Total; i++)
                        if (i < inc.Chunks.Length && inc.Chunks[i] != null) bitmap[i / 8] |= (byte)(1 << (i & 7));
                    using (MemoryStream ms = new MemoryStream())
                    using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
                    {
                        bw.Write(kv.Key); bw.Write(inc.Total);
                        bw.Write(bitmap.Length); bw.Write(bitmap);
                        byte[] payload = ms.ToArray();
                        try { NetworkAPI.InvokeFreeSizedEvent(AckEvent, payload, SNet_ChannelType.GameNonCritical); }
                        catch { }
                    }
                    inc.LastAckAt = now;
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Acks are honored only for uploads that have finished sending; one still in s_outgoing is
        /// not matched. Any bit that is clear, including bits past the end of a short bitmap,
        /// queues that chunk for re-sending to the acking player. An ack with every chunk present
        /// drops the record.
        /// </summary>
        private static void HandleAck(AckMessage ack)
        {
            try
            {
                Outgoing done;
                if (!s_completedOutgoing.TryGetValue(ack.RequestId, out done) || done == null) return;
                if (ack.Total != done.Chunks.Length || ack.Bitmap == null) return;
                List<int> missing = new List<int>();
                for (int i = 0; i < done.Chunks.Length; i++)
                {
                    bool received = i / 8 < ack.Bitmap.Length && (ack.Bitmap[i / 8] & (1 << (i & 7))) != 0;
                    if (!received) missing.Add(i);
                }
                if (missing.Count == 0)
                {
                    s_completedOutgoing.Remove(ack.RequestId);
                    return;
                }
                s_outgoing.Enqueue(new Outgoing
                {
                    Target = FindPlayer(ack.Sender),
                    RequestId = ack.RequestId,
                    Chunks = done.Chunks,
                    Indices = missing.ToArray(),
                    NextIndex = 0,
                    TransferHash = done.TransferHash,
                    PeerId = ack.Sender
                });
            }
            catch { }
        }

        /// <summary>
        /// A request that was sent directly and has received no chunk within 3 seconds is broadcast
        /// once to everyone. Broadcasted then stays true, so it is never broadcast again. Requests
        /// that were broadcast from the start are skipped.
        /// </summary>
        private static void RebroadcastPending()
        {
            try
            {
                if (s_localRequests.Count == 0) return;
                float now = Time.unscaledTime;
                foreach (KeyValuePair<ulong, LocalRequest> kv in s_localRequests)
                {
                    LocalRequest local = kv.Value;
                    if (local == null || local.Broadcasted || local.Payload == null || s_incoming.ContainsKey(kv.Key)) continue;
                    if (now - local.LastBroadcast < 3f) continue;
                    try
                    {
                        NetworkAPI.InvokeFreeSizedEvent(RequestEvent, local.Payload, SNet_ChannelType.GameNonCritical);
                        local.Broadcasted = true;
                        local.LastBroadcast = now;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs at most every 3 seconds. The timer advances even when auto-download is off. Each
        /// missing image that is not present and not in flight is requested again, and Request
        /// counts the attempt. Once six counted attempts are reached, the image is dropped from all
        /// missing-image tracking.
        /// </summary>
        private static void RetryMissing()
        {
            try
            {
                if (Time.unscaledTime < s_nextRetryAt) return;
                s_nextRetryAt = Time.unscaledTime + 3f;
                if (SprayPaintPlugin.CfgAutoDownload != null && !SprayPaintPlugin.CfgAutoDownload.Value) return;
                List<string> giveUp = null;
                foreach (KeyValuePair<string, string> kv in s_missingImages)
                {
                    string image = kv.Key;
                    if (string.IsNullOrEmpty(image) || File.Exists(SprayPaintPlugin.ResolveImagePath(image)) || HasPendingRequest(image)) continue;
                    int attempts; s_requestAttempts.TryGetValue(image, out attempts);
                    if (attempts >= 6)
                    {
                        if (giveUp == null) giveUp = new List<string>();
                        giveUp.Add(image);
                        continue;
                    }
                    // Clearing the name lets Request pass its s_requested check. Without this, an
                    // earlier attempt that never completed would block every retry.
                    s_requested.Remove(image);
                    ulong sender; s_missingSender.TryGetValue(image, out sender);
                    Request(image, kv.Value, sender);
                }
                if (giveUp != null)
                {
                    for (int i = 0; i < giveUp.Count; i++)
                    {
                        string ignored;
                        s_missingImages.TryRemove(giveUp[i], out ignored);
                        s_missingSender.Remove(giveUp[i]);
                        s_requested.Remove(giveUp[i]);
                        s_requestAttempts.Remove(giveUp[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops requests 120 s after they were created, whether or not data is flowing. Their
        /// names are released from s_requested so they can be requested again. A download that has
        /// already started keeps going, because HandleChunk looks in s_incoming first.
        /// </summary>
        private static void CleanupLocalRequests()
        {
            try
            {
                if (s_localRequests.Count == 0) return;
                float now = Time.unscaledTime;
                List<ulong> stale = null;
                foreach (KeyValuePair<ulong, LocalRequest> kv in s_localRequests)
                {
                    if (kv.Value == null || now - kv.Value.CreatedAt > IncomingTimeout)
                    {
                        if (stale == null) stale = new List<ulong>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale == null) return;
                for (int i = 0; i < stale.Count; i++)
                {
                    LocalRequest local;
                    if (s_localRequests.TryGetValue(stale[i], out local) && local != null) s_requested.Remove(local.FileName);
                    s_localRequests.Remove(stale[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops downloads that have received no chunk for 120 s, together with their request
        /// record, so late chunks for that id are ignored.
        /// </summary>
        private static void CleanupIncoming()
        {
            try
            {
                if (s_incoming.Count == 0) return;
                float now = Time.unscaledTime;
                List<ulong> stale = null;
                foreach (KeyValuePair<ulong, Incoming> kv in s_incoming)
                {
                    if (kv.Value == null || now - kv.Value.LastChunkAt > IncomingTimeout)
                    {
                        if (stale == null) stale = new List<ulong>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale == null) return;
                for (int i = 0; i < stale.Count; i++)
                {
                    s_incoming.Remove(stale[i]);
                    s_localRequests.Remove(stale[i]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finished uploads stay answerable to acks for 45 s after their last chunk was sent.
        /// </summary>
        private static void CleanupCompleted()
        {
            try
            {
                if (s_completedOutgoing.Count == 0) return;
                float now = Time.unscaledTime;
                List<ulong> stale = null;
                foreach (KeyValuePair<ulong, Outgoing> kv in s_completedOutgoing)
                {
                    if (kv.Value == null || now - kv.Value.CompletedAt > 45f)
                    {
                        if (stale == null) stale = new List<ulong>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale != null) for (int i = 0; i < stale.Count; i++) s_completedOutgoing.Remove(stale[i]);
            }
            catch { }
        }

        /// <summary>
        /// These three queues are filled by the network callbacks and drained only in Update.
        /// </summary>
        private static readonly ConcurrentQueue<RequestMessage> s_requests = new ConcurrentQueue<RequestMessage>();
        private static readonly ConcurrentQueue<ChunkMessage> s_chunks = new ConcurrentQueue<ChunkMessage>();
        private static readonly ConcurrentQueue<AckMessage> s_acks = new ConcurrentQueue<AckMessage>();
        /// <summary>
        /// Downloads in progress, keyed by this player's request id.
        /// </summary>
        private static readonly Dictionary<ulong, Incoming> s_incoming = new Dictionary<ulong, Incoming>();
        /// <summary>
        /// This player's outstanding requests, keyed by request id and used to accept first chunks.
        /// </summary>
        private static readonly Dictionary<ulong, LocalRequest> s_localRequests = new Dictionary<ulong, LocalRequest>();
        /// <summary>
        /// Upload jobs served round-robin by SendOutgoing.
        /// </summary>
        private static readonly Queue<Outgoing> s_outgoing = new Queue<Outgoing>();
        private static readonly Dictionary<ulong, Outgoing> s_completedOutgoing = new Dictionary<ulong, Outgoing>();
        /// <summary>
        /// Names already requested, including "atlas:"-prefixed ones, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> s_requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a sanitized image name to its expected hash, which may be empty; RetryMissing
        /// retries from here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> s_missingImages = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ulong> s_missingSender = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> s_lastRequestAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counted request attempts per name, checked against the limit of six in RetryMissing.
        /// </summary>
        private static readonly Dictionary<string, int> s_requestAttempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> s_hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> s_atlasRequestCooldown = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private const string RequestEvent = "SprayPaint.FileRequest";
        private const string ChunkEvent = "SprayPaint.FileChunk";
        private const string AckEvent = "SprayPaint.FileAck";
        /// <summary>
        /// ChunkSize also sets the token threshold for each send in SendOutgoing.
        /// </summary>
        private const int ChunkSize = 4096;
        private const int MaxAckBitmapBytes = 1024;
        /// <summary>
        /// 1024 bitmap bytes hold 8192 bits, one per chunk.
        /// </summary>
        private const int MaxChunksPerTransfer = MaxAckBitmapBytes * 8;
        private const int MaxChunksPerFrame = 12;
        private const int UnlimitedChunksPerFrame = 64;
        private const float DefaultTransferBytesPerSecond = 262144f; // 256 KB/s
        private const float MaxTransferBytesPerSecond = 2097152f;
        /// <summary>
        /// Shared by CleanupIncoming and CleanupLocalRequests, measured in seconds of unscaled
        /// time.
        /// </summary>
        private const float IncomingTimeout = 120f;
        private const string AtlasRequestPrefix = "atlas:";
        private static bool s_registered;
        /// <summary>
        /// Shared bucket in bytes, refilled only when shaping is on and per-player mode is off.
        /// </summary>
        private static float s_transferTokens;
        private static float s_lastTokenAt;
        private static float s_nextRetryAt;
        /// <summary>
        /// Per-peer token balances and the time each peer was last refilled, keyed by player lookup
        /// id.
        /// </summary>
        private static readonly Dictionary<ulong, float> s_peerTokens = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> s_peerTokenAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Chunks is indexed by chunk number and holds null until that chunk arrives; Received
        /// counts the non-null entries.
        /// </summary>
        private sealed class Incoming
        {
            internal string FileName;
            internal string Hash;
            internal string TransferHash;
            internal int Total;
            internal int Received;
            internal byte[][] Chunks;
            internal ulong Sender;
            internal float StartedAt;
            internal float LastChunkAt;
            internal float LastAckAt;
        }
        /// <summary>
        /// Payload keeps the serialized request so RebroadcastPending can resend it unchanged.
        /// </summary>
        private sealed class LocalRequest
        {
            internal string FileName;
            internal string Hash;
            internal byte[] Payload;
            internal float LastBroadcast;
            internal bool Broadcasted;
            internal float CreatedAt;
        }
        /// <summary>
        /// Indices is null on the first pass, when chunks go out in order 0 to n-1. On a re-send it
        /// lists the missing chunk numbers, and NextIndex steps through it.
        /// </summary>
        private sealed class Outgoing
        {
            internal SNet_Player Target;
            internal ulong RequestId;
            internal byte[][] Chunks;
            internal int[] Indices;
            internal int NextIndex;
            internal string TransferHash;
            internal float CompletedAt;
            internal ulong PeerId;
        }
        /// <summary>
        /// Plain records copied out of the network callbacks for Update to process.
        /// </summary>
        private struct AckMessage { internal ulong Sender; internal ulong RequestId; internal int Total; internal byte[] Bitmap; }
        private struct ChunkMessage { internal ulong Sender; internal ulong RequestId; internal int Total; internal int Index; internal byte[] Data; internal string TransferHash; }
        private struct RequestMessage { internal ulong Sender; internal ulong RequestId; internal string FileName; internal string Hash; }
    }
}
