/*
 * Copies video files from the host to clients over Netcode named messages. The host sends a
 * catalog of names and sizes, and rebroadcasts it whenever its file list changes. A client that
 * opted in, by config or by accepting an offer, asks for one file from a resume offset. The host
 * then streams 16 KB chunks from Tick, with at most a configured window of unconfirmed bytes per
 * client. The client appends each in-order chunk to a .part file, acks the new offset, and on
 * completion renames the file into the received folder, tells the halls and starts the next queued
 * file. Register must run before messages arrive, Unregister drops all per-session state, and Tick
 * must be called regularly on both ends.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CinemaMod
{
    internal static class CinemaTransfer
    {
        /// <summary>
        /// Host and client register the same four strings, so a message reaches the handler of the
        /// same name on the other end.
        /// </summary>
        const string CatalogMsg  = "dradetix.cinemamod.catalog";
        const string DownloadMsg = "dradetix.cinemamod.download";
        const string ChunkMsg    = "dradetix.cinemamod.chunk";
        const string AckMsg      = "dradetix.cinemamod.ack";
        /// <summary>
        /// Largest payload per chunk message. OnChunk rejects anything longer, and SendBuffer is
        /// sized to match.
        /// </summary>
        const int ChunkSize      = 16 * 1024;

        static NetworkManager Net => NetworkManager.Singleton;
        public static string ReceivedDir => Path.Combine(Plugin.VideoDir, "_received");

        // ---------------------------------------------------------------
        // Host side: uploads in progress, one per client
        // ---------------------------------------------------------------
        static readonly Dictionary<ulong, Upload> Uploads = new Dictionary<ulong, Upload>();

        /// <summary>
        /// Upload state for one client. Sent is the next file position to read and send, Acked is
        /// the highest offset the client confirmed, and Sent minus Acked is the data in flight that
        /// the transfer window limits.
        /// </summary>
        class Upload
        {
            public string Name;
            public FileStream Stream;
            public long Sent;
            public long Acked;
        }

        // ---------------------------------------------------------------
        // Client side: catalog, then file by file: ask, count, save, tell the hall
        // ---------------------------------------------------------------
        public static readonly Dictionary<string, long> HostCatalog = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase); // name -> size
        /// <summary>
        /// Catalog keys sorted case-insensitively, rebuilt on every catalog message.
        /// </summary>
        public static string[] HostCatalogNames { get; private set; } = new string[0];
        /// <summary>
        /// Host-side list of names joined as a string, compared every 5 seconds. Resetting it to
        /// empty makes the next check rebroadcast whenever any video is listed.
        /// </summary>
        static string _lastCatalogSignature = "";

        /// <summary>
        /// One buffer shared by all uploads. Each chunk's bytes are copied into its writer before
        /// the next Read overwrites them.
        /// </summary>
        static readonly byte[] SendBuffer = new byte[ChunkSize];
        /// <summary>
        /// Last percent shown as a tip. In C#, -1 / 25 is 0, so a fresh download shows its first
        /// tip only once it reaches 25%.
        /// </summary>
        static int _lastTipPercent = -1;

        /// <summary>
        /// Names accepted this session. They let MayDownload pass even when ReceiveVideos is off.
        /// </summary>
        static readonly HashSet<string> Accepted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Files waiting behind the active download, in request order, with no case-insensitive
        /// duplicates.
        /// </summary>
        static readonly List<string> DownloadQueue = new List<string>();
        /// <summary>
        /// Time of the last chunk or of the download start. Tick treats more than 10 seconds
        /// without progress as a stall.
        /// </summary>
        static float _lastChunkTime;
        /// <summary>
        /// Unscaled time after which the host next compares its file list.
        /// </summary>
        static float _nextCatalogCheck;

        // Incoming file currently being written
        static string _dlName;
        /// <summary>
        /// Expected size taken from the host's catalog.
        /// </summary>
        static long _dlSize;
        /// <summary>
        /// Bytes already in the .part file, which is also the only chunk offset OnChunk accepts.
        /// </summary>
        static long _dlOffset;
        static FileStream _dlStream;

        /// <summary>
        /// Only one download runs at a time, and this compares against that single active name.
        /// </summary>
        public static bool IsDownloading(string name)
            => _dlName != null && string.Equals(_dlName, name, System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Long arithmetic keeps large files from overflowing. For example, 5 MB written of 20 MB
        /// gives 25.
        /// </summary>
        public static int DownloadPercent => _dlSize > 0 ? (int)(_dlOffset * 100 / _dlSize) : 0;

        /// <summary>
        /// Binds each message name to its handler on this peer's messaging manager.
        /// </summary>
        public static void Register(CustomMessagingManager mm)
        {
            mm.RegisterNamedMessageHandler(CatalogMsg, OnCatalog);
            mm.RegisterNamedMessageHandler(DownloadMsg, OnDownloadRequest);
            mm.RegisterNamedMessageHandler(ChunkMsg, OnChunk);
            mm.RegisterNamedMessageHandler(AckMsg, OnAck);
        }

        /// <summary>
        /// The null-conditional calls allow teardown after the manager is gone. The active .part
        /// file is kept, not deleted, so a later session can resume it.
        /// </summary>
        public static void Unregister(CustomMessagingManager mm)
        {
            mm?.UnregisterNamedMessageHandler(CatalogMsg);
            mm?.UnregisterNamedMessageHandler(DownloadMsg);
            mm?.UnregisterNamedMessageHandler(ChunkMsg);
            mm?.UnregisterNamedMessageHandler(AckMsg);

            foreach (var u in Uploads.Values) u.Stream?.Dispose();
            Uploads.Clear();

            CloseDownload(false);
            DownloadQueue.Clear();
            HostCatalog.Clear();
            HostCatalogNames = new string[0];
            _lastCatalogSignature = "";
            Accepted.Clear();
            PendingOffer = null;
        }

        /// <summary>A file that came from the host, if it's here in full (otherwise null).</summary>
        public static string FindReceived(string name)
        {
            // SafeName strips directory parts, so a name with a path is judged only by its last
            // segment.
            if (!IsVideoName(SafeName(name))) return null;
            string safe = Path.Combine(ReceivedDir, SafeName(name));
            if (!File.Exists(safe)) return null;
            long size;
            if (HostCatalog.TryGetValue(name, out size) && new FileInfo(safe).Length != size)
                return null; // a copy that got cut short doesn't count
            return safe;
        }

        static string SafeName(string name) => Path.GetFileName(name ?? "");
        /// <summary>
        /// Config megabytes turned into bytes, with a floor of 1 MB. For example, a value of 0 or
        /// less gives 1048576, and the 1024L keeps the product in long.
        /// </summary>
        static long MaxBytes => Mathf.Max(1, Plugin.MaxReceiveMB.Value) * 1024L * 1024L;

        // ---------------------------------------------------------------
        // Opt-in: the host's movies are only downloaded by players who said yes
        // ---------------------------------------------------------------
        public static string PendingOffer { get; private set; }

        /// <summary>
        /// Rounds down but never below 1, so a 300 KB file shows 1 MB. It gives 0 when nothing is
        /// pending or the name has left the catalog.
        /// </summary>
        public static long OfferSizeMB
        {
            get
            {
                long size;
                if (PendingOffer == null || !HostCatalog.TryGetValue(PendingOffer, out size)) return 0;
                return System.Math.Max(1, size / (1024 * 1024));
            }
        }

        public static bool IsVideoName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200) return false;
            // only a plain file name, never a path
            if (name != Path.GetFileName(name) || name.StartsWith(".") || name.Contains("..")) return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // GetInvalidFileNameChars differs between platforms, so the separators and the colon
            // are rejected on every platform here.
            if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            // Matches the lower-cased extension against CinemaScreen.Extensions, so "Film.MKV" is
            // checked as ".mkv".
            return System.Array.IndexOf(CinemaScreen.Extensions, Path.GetExtension(name).ToLowerInvariant()) >= 0;
        }

        // Checks the file header:
        // MP4/MOV have "ftyp" near the start, Matroska/WebM start with the EBML header.
        static bool LooksLikeVideo(byte[] head, int n)
        {
            if (n >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
                return true; // MKV / WebM (EBML)
            // ISO media files start with a 4-byte box size and then a 4-character box type at
            // bytes 4 to 7. Fewer than 8 bytes cannot hold one.
            if (n < 8) return false;
            string four = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            return four == "ftyp" || four == "moov" || four == "mdat" || four == "wide" || four == "free" || four == "skip";
        }

        /// <summary>
        /// Reads at most the first 12 bytes. A file that can't be opened counts as not a video.
        /// </summary>
        static bool FileLooksLikeVideo(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] head = new byte[12];
                    int n = fs.Read(head, 0, head.Length);
                    return LooksLikeVideo(head, n);
                }
            }
            catch { return false; }
        }

        public static bool MayDownload(string name) => Plugin.ReceiveVideos.Value || Accepted.Contains(SafeName(name));

        /// <summary>Remembers the host's file as the pending offer and describes it.</summary>
        public static string Offer(string name)
        {
            // Here the size rounds down with no floor, so a file under 1 MB is described as 0 MB.
            name = SafeName(name);
            PendingOffer = name;
            long size;
            long mb = (HostCatalog.TryGetValue(name, out size) ? size : 0) / (1024 * 1024);
            return $"The host is playing \"{name}\" ({mb} MB), which you don't have. " +
                   $"Accept it on the laptop in the hall, or type 'cinema accept' at the terminal.";
        }

        /// <summary>Accepts the pending offer and starts the download.</summary>
        public static string AcceptPending()
        {
            if (string.IsNullOrEmpty(PendingOffer))
                return "There's no video from the host waiting for you.";

            // The offer is cleared before the checks, so a refused accept does not stay pending.
            string name = PendingOffer;
            PendingOffer = null;

            long size;
            if (!IsVideoName(name) || !HostCatalog.TryGetValue(name, out size))
                return "That video isn't available from the host anymore.";
            // The client's size limit is checked before the name is remembered as accepted.
            if (size > MaxBytes)
                return $"\"{name}\" is bigger than your limit ({Plugin.MaxReceiveMB.Value} MB, config Sharing.MaxReceiveMB).";

            // StartDownload checks MayDownload again, so without this entry it would return at
            // once whenever ReceiveVideos is off.
            Accepted.Add(name);
            StartDownload(name);
            return $"Downloading \"{name}\" from the host into Cinema/_received. It starts as soon as it's in.";
        }

        /// <summary>Host: "here is what I have, you may come and get it".</summary>
        public static void SendCatalog(IReadOnlyList<ulong> targets)
        {
            // Only the host sends catalogs, and an empty target list sends nothing.
            if (Net == null || !Net.IsServer || targets.Count == 0) return;

            string[] names = CinemaScreen.ListVideos(true);
            // The writer starts at 1 KB and may grow to 1 MB (1 << 20). A longer list of names
            // would make WriteValueSafe throw.
            using (var writer = new FastBufferWriter(1024, Allocator.Temp, 1 << 20))
            {
                writer.WriteValueSafe(names.Length);
                foreach (string name in names)
                {
                    writer.WriteValueSafe(name);
                    // Each size is read from disk when the catalog is built.
                    long size = new FileInfo(Path.Combine(Plugin.VideoDir, name)).Length;
                    writer.WriteValueSafe(size);
                }
                Net.CustomMessagingManager.SendNamedMessage(CatalogMsg, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        public static void BroadcastCatalog()
        {
            if (Net == null || !Net.IsServer) return;
            // Every connected client except the host's own id.
            SendCatalog(Net.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList());
        }

        static void OnCatalog(ulong sender, FastBufferReader r)
        {
            // Catalogs are taken only from the server, and only by a peer that is not itself the
            // server.
            if (sender != NetworkManager.ServerClientId || Net == null || Net.IsServer) return;

            r.ReadValueSafe(out int count);
            // Each catalog fully replaces the previous one.
            HostCatalog.Clear();
            // Reads at most 5000 entries. Invalid names and sizes of 0 or less are still read,
            // which keeps the reader aligned, but they are not stored.
            for (int i = 0; i < count && i < 5000; i++)
            {
                r.ReadValueSafe(out string name);
                r.ReadValueSafe(out long size);
                if (IsVideoName(name) && size > 0) HostCatalog[name] = size;
            }
            HostCatalogNames = HostCatalog.Keys.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase).ToArray();

            // The hall may have been waiting for exactly this file
            foreach (var hall in CinemaScreen.Halls)
                if (hall != null && !string.IsNullOrEmpty(hall.CurrentFile) && CinemaScreen.FindLocalFile(hall.CurrentFile) == null)
                    hall.OnFileArrived(hall.CurrentFile);
        }

        /// <summary>Client: pull one of the host's files into Cinema/_received.</summary>
        public static void StartDownload(string name)
        {
            name = SafeName(name);
            // Hosts never download. A repeat call for the file already downloading does nothing.
            if (Net == null || Net.IsServer || IsDownloading(name)) return;

            long size;
            // The name must be valid, listed with a positive size, and within MaxBytes.
            if (!IsVideoName(name) || !HostCatalog.TryGetValue(name, out size) || size <= 0 || size > MaxBytes)
                return;
            if (!MayDownload(name)) return;

            // While another file is downloading, this one waits in the queue instead.
            if (_dlName != null)
            {
                if (!DownloadQueue.Contains(name, System.StringComparer.OrdinalIgnoreCase)) DownloadQueue.Add(name);
                return;
            }

            // Taken out of the queue so StartNextQueued won't fetch it again.
            DownloadQueue.RemoveAll(q => string.Equals(q, name, System.StringComparison.OrdinalIgnoreCase));

            CloseDownload(false);
            Directory.CreateDirectory(ReceivedDir);
            string part = Path.Combine(ReceivedDir, name + ".part");

            _dlName = name;
            _dlSize = size;
            // OpenOrCreate keeps earlier bytes. For example, a 3 MB .part of a 10 MB file makes
            // the request start at offset 3145728.
            _dlStream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            _dlOffset = _dlStream.Length; // resume where we stopped last time
            // A .part file longer than the catalog size is truncated, and the download starts
            // again from 0.
            if (_dlSize > 0 && _dlOffset > _dlSize) { _dlStream.SetLength(0); _dlOffset = 0; }
            _dlStream.Position = _dlOffset;
            _lastTipPercent = -1;
            _lastChunkTime = Time.unscaledTime;

            // A .part that is already complete is finished without asking the host.
            if (_dlSize > 0 && _dlOffset == _dlSize)
            {
                FinishDownload();
                return;
            }

            using (var writer = new FastBufferWriter(512, Allocator.Temp))
            {
                writer.WriteValueSafe(name);
                writer.WriteValueSafe(_dlOffset);
                // The request carries the resume offset, and the host's chunks start there.
                Net.CustomMessagingManager.SendNamedMessage(DownloadMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                Plugin.Log.LogInfo($"Downloading {name} from host (starting at {_dlOffset} bytes)");
            }
        }

        static void OnChunk(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out string name);
            r.ReadValueSafe(out long offset);
            r.ReadValueSafe(out long total);
            r.ReadValueSafe(out int length);
            // The length is bounded before the byte array is allocated. Chunks from anyone but the
            // server are dropped.
            if (sender != NetworkManager.ServerClientId || length < 0 || length > ChunkSize) return;

            if (!IsDownloading(name) || offset != _dlOffset) return; // old or out of order: the host waits for an ack anyway
            // A total that differs from the catalog size, or a chunk that runs past it, ends the
            // download.
            if (total != _dlSize || offset + length > total) { Reject(name, "size doesn't match the host's list"); return; }

            byte[] data = new byte[length];
            if (length > 0) r.ReadBytesSafe(ref data, length);
            // Only the chunk at offset 0 has its header checked here.
            if (offset == 0 && !LooksLikeVideo(data, length)) { Reject(name, "it isn't a video file"); return; }

            _dlStream.Write(data, 0, length);
            _dlOffset += length;

            // The ack reports the new offset, which lets the host move its window forward.
            using (var ack = new FastBufferWriter(64, Allocator.Temp))
            {
                ack.WriteValueSafe(_dlOffset);
                Net.CustomMessagingManager.SendNamedMessage(AckMsg, NetworkManager.ServerClientId, ack, NetworkDelivery.ReliableSequenced);
            }

            int percent = DownloadPercent;
            // The tip repeats only when the percent crosses into a new 25-point band. For example,
            // going from 24 to 26 shows one tip, and 100 shows none because FileArrived's tip
            // follows.
            if (percent / 25 != _lastTipPercent / 25 && percent < 100)
            {
                _lastTipPercent = percent;
                CinemaScreen.Tip("Cinema", $"Getting \"{name}\" from the host: {percent}%", false);
            }
            _lastChunkTime = Time.unscaledTime;
            if (_dlOffset >= _dlSize) FinishDownload();
        }

        /// <summary>
        /// Removing the name from Accepted stops it from restarting on its own while ReceiveVideos
        /// is off. The partial file is deleted so a resume cannot reuse its bytes.
        /// </summary>
        static void Reject(string name, string why)
        {
            Plugin.Log.LogWarning($"Refused \"{name}\" from the host: {why}");
            CinemaScreen.Tip("Cinema", $"Refused \"{name}\" from the host: {why}.", true);
            Accepted.Remove(name);
            CloseDownload(deletePart: true);
            StartNextQueued();
        }

        static void FinishDownload()
        {
            // The name is captured first because CloseDownload clears _dlName.
            string name = _dlName;
            CloseDownload(false);

            string part = Path.Combine(ReceivedDir, name + ".part");
            // The whole file is checked again, because a resumed download never gets the offset-0
            // check in OnChunk.
            if (!FileLooksLikeVideo(part))
            {
                try { File.Delete(part); } catch { }
                Plugin.Log.LogWarning($"Refused \"{name}\" from the host: it isn't a video file");
                CinemaScreen.Tip("Cinema", $"Refused \"{name}\": it isn't a video file.", true);
                StartNextQueued();
                return;
            }

            try
            {
                string final = Path.Combine(ReceivedDir, name);
                // An older copy with the same name is replaced.
                if (File.Exists(final)) File.Delete(final);
                File.Move(part, final);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Could not save {name}: {ex.Message}");
                // If the rename fails, the .part file stays and the queue still moves on.
                StartNextQueued();
                return;
            }

            Plugin.Log.LogInfo($"Finished downloading {name}");
            CinemaScreen.Tip("Cinema", $"\"{name}\" received, joining the show.", false);
            CinemaScreen.FileArrived(name);
            StartNextQueued();
        }

        /// <summary>
        /// Loops because StartDownload may refuse an entry. Entries are popped until one starts or
        /// the queue is empty, and an entry is skipped when no hall wants it or a local copy
        /// already exists.
        /// </summary>
        static void StartNextQueued()
        {
            while (_dlName == null && DownloadQueue.Count > 0)
            {
                // Queued earlier and nobody is watching that movie anymore? Skip it
                string next = DownloadQueue[0];
                DownloadQueue.RemoveAt(0);
                if (CinemaScreen.AnyHallWants(next) && CinemaScreen.FindLocalFile(next) == null)
                    StartDownload(next);
            }
        }

        /// <summary>
        /// With deletePart false the bytes on disk stay, so the next StartDownload for that name
        /// resumes from them.
        /// </summary>
        static void CloseDownload(bool deletePart)
        {
            if (_dlStream != null)
            {
                string path = _dlStream.Name;
                _dlStream.Dispose();
                if (deletePart && File.Exists(path)) File.Delete(path);
            }
            _dlStream = null;
            _dlName = null;
        }

        /// <summary>Host: asked for a file. Stream a local copy if it's allowed, resume where asked.</summary>
        static void OnDownloadRequest(ulong sender, FastBufferReader r)
        {
            if (!Net.IsServer) return;

            r.ReadValueSafe(out string name);
            r.ReadValueSafe(out long offset);
            name = SafeName(name);

            // With sharing off, the request is dropped without a reply. The client's Tick treats
            // this as a stall and asks again after 10 seconds.
            if (!Plugin.ShareVideos.Value) return;

            // a new request replaces the client's previous upload
            if (Uploads.TryGetValue(sender, out var old)) { old.Stream?.Dispose(); Uploads.Remove(sender); }

            // A file is served only if its name is in ListVideos(true). The name has already been
            // reduced to a plain file name.
            string have = CinemaScreen.ListVideos(true)
                .Contains(name, System.StringComparer.OrdinalIgnoreCase)
                ? Path.Combine(Plugin.VideoDir, name) : null;
            if (have == null || !File.Exists(have)) return;

            var stream = new FileStream(have, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Clamps the offset to the file. For example, -5 becomes 0, and an offset past the end
            // becomes the length, so the next Tick closes the upload as complete.
            offset = System.Math.Max(0, System.Math.Min(offset, stream.Length));
            Uploads[sender] = new Upload { Name = name, Stream = stream, Sent = offset, Acked = offset };
            Plugin.Log.LogInfo($"Sending {name} to client {sender}");
        }

        static void OnAck(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out long offset);
            // Max keeps a late or repeated ack from moving the confirmed offset backwards.
            if (Uploads.TryGetValue(sender, out var u)) u.Acked = System.Math.Max(u.Acked, offset);
        }

        /// <summary>Both ends: move data along, a little per call.</summary>
        public static void Tick()
        {
            if (Net == null || !Net.IsListening) return;

            if (!Net.IsServer)
            {
                // Is the whole thing stuck (the host disappeared)? No word for 10 seconds: ask again,
                // but only for a file a hall still wants; otherwise drop it and move on.
                if (_dlName != null && Time.unscaledTime - _lastChunkTime > 10)
                {
                    string stuck = _dlName;
                    // A stalled file that no hall wants is dropped, and the queue moves on.
                    if (!CinemaScreen.AnyHallWants(stuck))
                    { CloseDownload(false); StartNextQueued(); }
                    else
                    {
                        Plugin.Log.LogWarning($"Download of {stuck} stalled, asking the host again");
                        // Closing without deleting keeps the part, so StartDownload asks the host
                        // again from the bytes already saved.
                        CloseDownload(false);
                        StartDownload(stuck);
                    }
                }
                return;
            }

            // Host: every 5 seconds check whether the files changed, and if so send everybody the new catalog
            if (Time.unscaledTime > _nextCatalogCheck)
            {
                _nextCatalogCheck = Time.unscaledTime + 5f;
                // The signature is just the names joined by "|", so only a change in the list
                // triggers a broadcast.
                string signature = string.Join("|", CinemaScreen.ListVideos(false));
                if (signature != _lastCatalogSignature)
                {
                    _lastCatalogSignature = signature;
                    BroadcastCatalog();
                }
            }

            if (Uploads.Count == 0 || !Plugin.ShareVideos.Value) return;

            // The window in bytes, at least 1 KB. For example, 64 KB lets four 16 KB chunks go out
            // before an ack is needed.
            long limit = System.Math.Max(1, Plugin.TransferWindowKB.Value) * 1024L;

            foreach (ulong id in Uploads.Keys.ToList())
            {
                var u = Uploads[id];
                // An upload ends once its client disconnects or has confirmed every byte.
                if (!Net.ConnectedClientsIds.Contains(id) || u.Acked >= u.Stream.Length)
                {
                    u.Stream.Dispose();
                    Uploads.Remove(id);
                    continue;
                }

                // Keep a few chunks going out, but never more than the window past what the client confirmed
                int quota = 16; // at most 16 chunks per call for each upload
                while (u.Sent < u.Stream.Length && u.Sent - u.Acked < limit && quota-- > 0)
                {
                    // A resumed upload opens its stream at 0 while Sent holds the resume offset,
                    // so the position is set before each read.
                    u.Stream.Position = u.Sent;
                    int n = u.Stream.Read(SendBuffer, 0, ChunkSize);
                    if (n <= 0) break;

                    using (var writer = new FastBufferWriter(ChunkSize + 512, Allocator.Temp))
                    {
                        writer.WriteValueSafe(u.Name);
                        writer.WriteValueSafe(u.Sent);
                        // The total lets the client compare it with the catalog size.
                        writer.WriteValueSafe(u.Stream.Length);
                        writer.WriteValueSafe(n);
                        writer.WriteBytesSafe(SendBuffer, n);
                        Net.CustomMessagingManager.SendNamedMessage(ChunkMsg, id, writer, NetworkDelivery.ReliableFragmentedSequenced);
                        // Sent moves forward only after the chunk was handed to the messaging
                        // manager.
                        u.Sent += n;
                    }
                }
            }
        }
    }
}
