using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.Audio.LipSync
{
    /// <summary>
    /// Manages partitioned hash tables indexed by fingerprint profile.
    /// Each profile has its own hash table so that dropdown query tracks
    /// only search their respective partition.
    /// Structure: FingerprintProfileId -> HashTable<uint, List<(trackId, frame)>>
    /// </summary>
    public class FingerprintDatabase
    {
        [Serializable]
        public class TrackInfo
        {
            public int TrackId;
            public string FilePath;
            public string FileName;
            public float DurationSeconds;
            public int TotalFrames;
            // File fingerprint of the audio source at fingerprint time. This is what
            // UPSERT/Skip/re-fingerprint decisions key off of.
            // stampTicks: LastWriteTime.Ticks; length: FileInfo.Length.
            public long SourceStampTicks;
            public long SourceLength;
        }

        // Each profile partition: hash -> list of (trackId, frame)
        private Dictionary<string, Dictionary<uint, List<(int trackId, int frame)>>> _partitions
            = new Dictionary<string, Dictionary<uint, List<(int, int)>>>();

        // Chroma hash table: quantized chroma per window -> list of (trackId, frame)
        private Dictionary<uint, List<(int trackId, int frame)>> _chromaTable
            = new Dictionary<uint, List<(int, int)>>();

        // Track metadata
        private Dictionary<int, TrackInfo> _tracks = new Dictionary<int, TrackInfo>();
        private int _nextTrackId = 0;

        // Path -> trackinfo lookup, lazily built from _tracks. Invalidated whenever _tracks
        // is mutated directly (deserialize, RemoveTrack, Clear). Keeps IsUpToDate O(1)
        // regardless of how many tracks are in the database.
        private Dictionary<string, TrackInfo> _tracksByPath;
        private Dictionary<string, TrackInfo> TracksByPath
        {
            get
            {
                if (_tracksByPath == null)
                {
                    _tracksByPath = new Dictionary<string, TrackInfo>(StringComparer.Ordinal);
                    foreach (TrackInfo t in _tracks.Values)
                    {
                        if (!string.IsNullOrEmpty(t.FilePath))
                        {
                            _tracksByPath[t.FilePath] = t;
                        }
                    }
                }
                return _tracksByPath;
            }
        }

        private void InvalidatePathIndex() => _tracksByPath = null;

        /// <summary>Get the hash table for a specific profile.</summary>
        public Dictionary<uint, List<(int trackId, int frame)>> GetHashTable(string profileId)
        {
            return _partitions.TryGetValue(profileId, out var ht) ? ht : null;
        }

        /// <summary>Get the chroma table (profile-agnostic, chroma ignores EQ).</summary>
        public Dictionary<uint, List<(int trackId, int frame)>> ChromaTable => _chromaTable;

        /// <summary>Add a track with hashes for multiple profiles.</summary>
        public int AddTrack(string filePath, float durationSeconds,
            Dictionary<string, List<AudioFingerprinter.HashEntry>> hashesByProfile,
            List<ChromaFingerprinter.ChromaHashEntry> chromaHashes,
            long sourceStampTicks = 0, long sourceLength = 0)
        {
            // Deduplicate: if same file already registered, replace it
            if (!string.IsNullOrEmpty(filePath)
                && TracksByPath.TryGetValue(filePath, out var existing))
            {
                Debug.Log($"[FingerprintDB] Track already registered: {filePath}, removing old data.");
                // Removing first means a re-fingerprinted file keeps no stale hashes from its
                // previous version, and its new entry gets a fresh id rather than reusing the old
                // one.
                RemoveTrack(existing.TrackId);
            }

            // Ids only grow within a session, so a removed track's id is not reused until Clear or
            // a reload resets the counter from the highest id present.
            int trackId = _nextTrackId++;

            // Compute total frames from the highest frame across all profiles' hashes
            int maxFrame = 0;
            // TotalFrames is the highest frame seen in any profile plus one; with frames 0..412 it
            // is 413. With no hashes at all it is still 1, not 0.
            foreach (var hashes in hashesByProfile.Values)
                foreach (var entry in hashes)
                    if (entry.Frame > maxFrame) maxFrame = entry.Frame;

            var info = new TrackInfo
            {
                TrackId = trackId,
                FilePath = filePath,
                FileName = Path.GetFileNameWithoutExtension(filePath),
                DurationSeconds = durationSeconds,
                TotalFrames = maxFrame + 1,
                SourceStampTicks = sourceStampTicks,
                SourceLength = sourceLength,
            };
            // The track is recorded before any hashes are indexed, so every (trackId, frame) entry
            // points at a track that exists.
            _tracks[trackId] = info;
            // AddTrack mutates _tracks too, so the path index is dropped here as well; otherwise
            // IsUpToDate would not see the new track until the next rebuild.
            InvalidatePathIndex();

            // Index hashes per profile
            int totalHashCount = 0;
            foreach (var kvp in hashesByProfile)
            {
                string profileId = kvp.Key;
                List<AudioFingerprinter.HashEntry> hashes = kvp.Value;

                // Partitions are created on first use, so a profile id that never had hashes has
                // no table and GetHashTable returns null for it rather than an empty table.
                if (!_partitions.TryGetValue(profileId, out var hashTable))
                {
                    hashTable = new Dictionary<uint, List<(int, int)>>();
                    _partitions[profileId] = hashTable;
                }

                foreach (var entry in hashes)
                {
                    if (!hashTable.TryGetValue(entry.Hash, out var list))
                    {
                        list = new List<(int, int)>();
                        hashTable[entry.Hash] = list;
                    }
                    // Duplicate hashes within one track are kept as separate entries, one per
                    // frame, so a bucket can hold the same trackId more than once.
                    list.Add((trackId, entry.Frame));
                }

                totalHashCount += hashes.Count;
            }

            // Index chroma hashes separately
            int chromaCount = 0;
            // Chroma is optional; a null list leaves the chroma table untouched and reports zero
            // chroma hashes.
            if (chromaHashes is not null)
            {
                foreach (var entry in chromaHashes)
                {
                    if (!_chromaTable.TryGetValue(entry.Hash, out var list))
                    {
                        list = new List<(int, int)>();
                        _chromaTable[entry.Hash] = list;
                    }
                    list.Add((trackId, entry.Frame));
                    chromaCount++;
                }
            }

            Debug.Log($"[FingerprintDB] Added track {trackId}: {info.FileName} ({totalHashCount} peak hashes, {chromaCount} chroma hashes, {durationSeconds:F1}s)");
            return trackId;
        }

        /// <summary>
        /// True if a track for <paramref name="filePath"/> is already in the database AND
        /// its recorded source-file stamp/length match the arguments. False if the path
        /// is unknown, if the stamp is 0, or if the source file has changed on disk since
        /// the track was fingerprinted.
        /// </summary>
        public bool IsUpToDate(string filePath, long stampTicks, long length)
        {
            // A zero stamp is the default AddTrack stores when no file stamp was given, so it is
            // treated as unknown and never counts as up to date, even against a track stored with
            // zero.
            if (string.IsNullOrEmpty(filePath) || stampTicks == 0) return false;
            if (!TracksByPath.TryGetValue(filePath, out var t)) return false;
            // Both the write time and the byte length must match; either changing forces a
            // re-fingerprint.
            return t.SourceStampTicks == stampTicks && t.SourceLength == length;
        }

        /// <summary>Add a track with hashes for multiple profiles and no chroma hashes.</summary>
        public int AddTrack(string filePath, float durationSeconds,
            Dictionary<string, List<AudioFingerprinter.HashEntry>> hashesByProfile)
        {
            return AddTrack(filePath, durationSeconds, hashesByProfile, null, 0, 0);
        }

        /// <summary>Convenience overload: register hashes under "balanced" profile only (backward compat).</summary>
        public int AddTrack(string filePath, float durationSeconds, List<AudioFingerprinter.HashEntry> hashes)
        {
            var byProfile = new Dictionary<string, List<AudioFingerprinter.HashEntry>>
            {
                { FingerprintProfile.Balanced.Id, hashes }
            };
            return AddTrack(filePath, durationSeconds, byProfile);
        }

        /// <summary>Remove a track and all its hashes.</summary>
        public void RemoveTrack(int trackId)
        {
            // Unknown ids are ignored, so removing twice is harmless.
            if (!_tracks.ContainsKey(trackId)) return;

            // Remove from all profile partitions
            foreach (var hashTable in _partitions.Values)
            {
                // Empty buckets are collected and dropped after the loop because a Dictionary
                // cannot have keys removed while it is being enumerated.
                var keysToRemove = new List<uint>();
                foreach (var kvp in hashTable)
                {
                    kvp.Value.RemoveAll(e => e.trackId == trackId);
                    // Emptied buckets are deleted so hash lookups never return an empty list and
                    // the saved file does not carry dead buckets.
                    if (kvp.Value.Count == 0) keysToRemove.Add(kvp.Key);
                }
                // This scans every bucket in every partition, so removal costs time in proportion
                // to the whole database, not to the size of the track.
                foreach (var key in keysToRemove) hashTable.Remove(key);
            }

            // Remove from chroma table
            var chromaKeysToRemove = new List<uint>();
            foreach (var kvp in _chromaTable)
            {
                kvp.Value.RemoveAll(e => e.trackId == trackId);
                if (kvp.Value.Count == 0) chromaKeysToRemove.Add(kvp.Key);
            }
            foreach (var key in chromaKeysToRemove) _chromaTable.Remove(key);

            _tracks.Remove(trackId);
            InvalidatePathIndex();
            Debug.Log($"[FingerprintDB] Removed track {trackId}");
        }

        /// <summary>Get track info by ID.</summary>
        public TrackInfo GetTrackInfo(int trackId)
        {
            return _tracks.TryGetValue(trackId, out var info) ? info : null;
        }

        /// <summary>Get all tracks.</summary>
        public IEnumerable<TrackInfo> GetAllTracks() => _tracks.Values;

        /// <summary>Total number of registered tracks.</summary>
        public int TrackCount => _tracks.Count;

        /// <summary>Total number of stored peak hash entries across all profiles.</summary>
        public int TotalHashes
        {
            get
            {
                int count = 0;
                foreach (var ht in _partitions.Values)
                    foreach (var list in ht.Values)
                        count += list.Count;
                return count;
            }
        }

        /// <summary>Total number of stored chroma hash entries.</summary>
        public int TotalChromaHashes
        {
            get
            {
                int count = 0;
                foreach (var list in _chromaTable.Values)
                    count += list.Count;
                return count;
            }
        }

        /// <summary>Number of profile partitions.</summary>
        public int ProfileCount => _partitions.Count;

        /// <summary>Clear all data.</summary>
        public void Clear()
        {
            _partitions.Clear();
            _chromaTable.Clear();
            _tracks.Clear();
            InvalidatePathIndex();
            // Resetting the counter is only valid because every hash entry was cleared with the
            // tracks; otherwise new ids could collide with old entries.
            _nextTrackId = 0;
        }

        /// <summary>Save database to a file.</summary>
        public void SaveToFile(string path)
        {
            WriteSerialized(BuildSerialized(), path);
        }

        /// <summary>
        /// Async variant of SaveToFile. Snapshots the database on the caller's thread
        /// (must be main thread, since the snapshot walks Dictionary references), then
        /// off-threads the JSON serialize + file write. The snapshot keeps subsequent
        /// main-thread mutations of the database from racing the off-thread serializer.
        /// </summary>
        public async UniTask SaveToFileAsync(string path)
        {
            var serialized = BuildSerialized();
            // The snapshot is taken before the await so later main-thread edits cannot reach the
            // copy being written. TrackInfo objects themselves are shared with the live database,
            // not copied.
            await UniTask.RunOnThreadPool(() => WriteSerialized(serialized, path));
        }

        // ================================================================
        // JSON snapshot types
        // ================================================================

        [Serializable] private class SerializedDb
        {
            public List<TrackInfo> tracks = new List<TrackInfo>();
            public List<SerializedProfilePartition> partitions = new List<SerializedProfilePartition>();
            public List<SerializedHashBucket> chromaBuckets = new List<SerializedHashBucket>();
        }
        [Serializable] private class SerializedProfilePartition
        {
            public string profileId;
            public List<SerializedHashBucket> buckets = new List<SerializedHashBucket>();
        }
        [Serializable] private class SerializedHashBucket
        {
            public uint hash;
            public List<SerializedHashEntry> entries = new List<SerializedHashEntry>();
        }
        [Serializable] private class SerializedHashEntry
        {
            public int trackId;
            public int frame;
        }

        private SerializedDb BuildSerialized()
        {
            var serialized = new SerializedDb();
            foreach (var kvp in _tracks)
                serialized.tracks.Add(kvp.Value);
            foreach (var profileKvp in _partitions)
            {
                var sp = new SerializedProfilePartition { profileId = profileKvp.Key };
                foreach (var hashKvp in profileKvp.Value)
                {
                    var bucket = new SerializedHashBucket { hash = hashKvp.Key };
                    foreach (var entry in hashKvp.Value)
                    {
                        // Value tuples are not serialized by JsonUtility, so each entry is copied
                        // into a serializable class.
                        bucket.entries.Add(new SerializedHashEntry { trackId = entry.trackId, frame = entry.frame });
                    }
                    sp.buckets.Add(bucket);
                }
                serialized.partitions.Add(sp);
            }
            foreach (var hashKvp in _chromaTable)
            {
                var bucket = new SerializedHashBucket { hash = hashKvp.Key };
                foreach (var entry in hashKvp.Value)
                {
                    bucket.entries.Add(new SerializedHashEntry { trackId = entry.trackId, frame = entry.frame });
                }
                serialized.chromaBuckets.Add(bucket);
            }
            return serialized;
        }

        private static void WriteSerialized(SerializedDb serialized, string path)
        {
            string json = JsonUtility.ToJson(serialized);
            string dir = Path.GetDirectoryName(path);
            // An empty directory name means a bare file name, which is written relative to the
            // working directory with nothing to create.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Write-then-rename so a crash mid-write can't leave a truncated .db that fails
            // to parse on next load. The .tmp and the target live in the same folder, so
            // File.Replace / File.Move is an atomic same-volume rename.
            string tmpPath = path + ".tmp";
            // A leftover .tmp from an earlier failed run is simply overwritten here.
            File.WriteAllText(tmpPath, json);
            if (File.Exists(path))
                File.Replace(tmpPath, path, null);
            else
                File.Move(tmpPath, path);
            Debug.Log($"[FingerprintDB] Saved to {path} ({serialized.tracks.Count} tracks, {serialized.partitions.Count} profiles, {json.Length / 1024}KB)");
        }

        public static FingerprintDatabase LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.Log($"[FingerprintDB] No database file found at {path}, creating new.");
                return new FingerprintDatabase();
            }
            try
            {
                return LoadFromFileUnchecked(path);
            }
            catch (Exception ex)
            {
                // A corrupt/incompatible database must never break the app on startup —
                // fall back to an empty database and move the bad file aside so the next
                // save writes a fresh one instead of triggering this again.
                Debug.LogWarning($"[FingerprintDB] Failed to load {path} ({ex.GetType().Name}: {ex.Message}). Starting with an empty database.");
                try
                {
                    // Only one backup is kept; an older .bak is deleted so that File.Move does not
                    // fail on an existing target.
                    string backup = path + ".bak";
                    if (File.Exists(backup))
                        File.Delete(backup);
                    // If this move fails, the broken file stays in place and the next load fails
                    // the same way, but the app still starts with an empty database.
                    File.Move(path, backup);
                    Debug.LogWarning($"[FingerprintDB] Broken database moved to {backup}");
                }
                catch (Exception moveEx)
                {
                    Debug.LogWarning($"[FingerprintDB] Could not move broken database aside: {moveEx.Message}");
                }
                return new FingerprintDatabase();
            }
        }

        private static FingerprintDatabase LoadFromFileUnchecked(string path)
        {
            string json = File.ReadAllText(path);
            // JsonUtility leaves fields absent from the file at their initializer values, so older
            // files without partitions or chroma still load.
            var serialized = JsonUtility.FromJson<SerializedDb>(json);

            var db = new FingerprintDatabase();

            if (serialized == null || serialized.tracks is null)
                throw new InvalidDataException("Deserialized database is empty or has no track list.");

            int maxTrackId = -1;
            foreach (var info in serialized.tracks)
            {
                db._tracks[info.TrackId] = info;
                // The lazily built path index must not be left from any earlier state once tracks
                // are inserted directly.
                db.InvalidatePathIndex();
                if (info.TrackId > maxTrackId) maxTrackId = info.TrackId;
            }
            // The counter continues after the highest stored id, so ids from the file stay unique;
            // an empty track list gives 0.
            db._nextTrackId = maxTrackId + 1;

            if (serialized.partitions is not null)
            {
                foreach (var profilePartition in serialized.partitions)
                {
                    var hashTable = new Dictionary<uint, List<(int, int)>>();
                    foreach (var bucket in profilePartition.buckets)
                    {
                        // Entries are loaded as stored, with no check that each trackId exists in
                        // the track list.
                        var list = new List<(int, int)>(bucket.entries.Count);
                        foreach (var entry in bucket.entries)
                        {
                            list.Add((entry.trackId, entry.frame));
                        }
                        hashTable[bucket.hash] = list;
                    }
                    // A repeated profileId in the file replaces the earlier partition instead of
                    // merging with it.
                    db._partitions[profilePartition.profileId] = hashTable;
                }
            }

            if (serialized.chromaBuckets is not null)
            {
                foreach (var bucket in serialized.chromaBuckets)
                {
                    var list = new List<(int, int)>(bucket.entries.Count);
                    foreach (var entry in bucket.entries)
                    {
                        list.Add((entry.trackId, entry.frame));
                    }
                    db._chromaTable[bucket.hash] = list;
                }
            }

            Debug.Log($"[FingerprintDB] Loaded from {path} ({db._tracks.Count} tracks, {db._partitions.Count} profiles, {db.TotalHashes} peak hashes, {db.TotalChromaHashes} chroma hashes)");
            return db;
        }
    }
}
