/*
 * Keeps a shared, reference-counted cache of parsed SVG documents, keyed by full path plus last
 * write time. TryResolveFile checks a user-entered path and returns the normalized full path that
 * Acquire expects, because Acquire compares paths as exact strings. Each successful Acquire must
 * be paired with one Release of the returned instance. A newer write time creates a new entry and
 * disposes unreferenced older versions of that path. Trim then evicts the least recently used
 * unreferenced entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// .svg ファイルから解析した <see cref="SvgDocument"/> のアプリ共有キャッシュ。
    /// 同じファイルに複数の SVG ソースノードが紐づいても解析は 1 回で済む（エントリは参照カウント）。
    /// エントリのキーはパスだけでなく書き込み時刻にも束縛する。外部ツールの上書き保存を、
    /// ファイルを開き直すだけで拾えるようにするため。新バージョンが入ったら参照されていない
    /// 古い版を剥がし、古い版がまだ参照されている間は孤児として残す。
    /// </summary>
    internal static class SvgDocumentCache
    {
        /// <summary>
        /// One cached version of a file. references counts outstanding Acquire calls, and lastUsed
        /// holds the clock value of the entry's latest hit or insertion, which sets eviction order.
        /// </summary>
        private sealed class Entry
        {
            public string path;
            public DateTime writeTimeUtc;
            public SvgDocument document;
            public int references;
            public long lastUsed;
        }

        /// <summary>受け付けるファイルの拡張子（.svg のみ）。</summary>
        private const string Extension = ".svg";

        private const int MaxEntries = 8;
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Counter bumped on every hit or insert, so a larger value means more recently used.
        /// </summary>
        private static long clock;

        internal static int EntryCount { get { return entries.Count; } }

        /// <summary>
        /// File 欄に入ったパスを「使えるかどうか」で検査する：(a) パスが空でなく、使えない文字を
        /// 含まず、拡張子が .svg で実在する (b) Skia が生きている。
        /// キャッシュはしない（後段の描画経路が Acquire し直す）。
        /// </summary>
        public static bool TryResolveFile(string raw, out string fullPath, out string status)
        {
            fullPath = null;
            status = null;

            // Surrounding whitespace and quotes are stripped, so a pasted path wrapped in quotes
            // resolves like the bare path.
            string trimmed = (raw ?? string.Empty).Trim().Trim('"');
            if (trimmed.Length == 0) { status = "File が空（SVG をドロップ）"; return false; }
            if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0) { status = "パスに使えない文字がある"; return false; }
            if (!string.Equals(Path.GetExtension(trimmed), Extension, StringComparison.OrdinalIgnoreCase))
            {
                status = "SVG ファイルではない（.svg のみ）"; return false;
            }
            if (!File.Exists(trimmed)) { status = "ファイルが無い"; return false; }
            // A throwaway path checks whether Skia can be used. A null result from the guarded
            // call is reported as Skia missing, and a successful probe is disposed at once.
            SKPath probe = SkiaNative.Guarded(() => new SKPath());
            if (probe == null) { status = "Skia 無し（SVG ノードは使えない）"; return false; }
            probe.Dispose();

            fullPath = Path.GetFullPath(trimmed);
            return true;
        }

        /// <summary>
        /// 解析済み文書を 1 参照として払い出す。同じパス・同じ書き込み時刻のエントリがあれば再利用、
        /// なければ File.ReadAllText → [SvgDocument].Parse。
        /// 解析失敗は null と人間向けメッセージ。
        /// </summary>
        public static SvgDocument Acquire(string fullPath, out DateTime writeTimeUtc, out string error)
        {
            error = null;
            // Read before the lookup so that a file saved again since its last Acquire no longer
            // matches the old entry's time and gets parsed afresh.
            writeTimeUtc = File.GetLastWriteTimeUtc(fullPath);

            foreach (Entry entry in entries)
            {
                if (entry.writeTimeUtc == writeTimeUtc && entry.path == fullPath)
                {
                    entry.references++;
                    entry.lastUsed = ++clock;
                    return entry.document;
                }
            }

            string markup = File.ReadAllText(fullPath);
            SvgDocument document = SvgDocument.Parse(markup, out error);
            // A failed parse adds no entry, so the next Acquire of the same file tries parsing
            // again.
            if (document == null) return null;
            document.BaseDirectory = Path.GetDirectoryName(fullPath);

            // 同じパスの古い版のうち、参照ゼロのものはここで剥がす。古い版を参照しているノードは
            // 同じ束縛のまま描き続ける（孤児扱い）。
            DropStaleVersions(fullPath);

            entries.Add(new Entry
            {
                path = fullPath,
                writeTimeUtc = writeTimeUtc,
                document = document,
                references = 1,
                lastUsed = ++clock,
            });
            // Runs after the add. The new entry holds one reference, so it can't be the one
            // evicted.
            Trim();
            return document;
        }

        /// <summary>1 参照を返す。参照ゼロになったエントリは、同じパスの別の版があれば破棄し、
        /// なければデコード画像だけ落として DOM を残す（数の管理は LRU 上限で行う）。</summary>
        public static void Release(SvgDocument document)
        {
            if (document == null) return;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                // Lookup is by instance, so callers must pass the exact document that Acquire
                // returned.
                if (entry.document != document) continue;
                entry.references--;
                if (entry.references > 0) return;           // 他のノードがまだ参照している

                // An extra Release can push the count below zero, and this clamps it back to zero.
                entry.references = 0;
                if (HasOtherVersion(entry))
                {
                    // 同じパスの別の版がある。使い終わったこの版は破棄するだけ。
                    entries.RemoveAt(i);
                    // The method returns right after the removal, so the shifted indices are never
                    // used.
                    entry.document.Dispose();
                }
                else
                {
                    // この版が唯一。重いデコード画像だけ落とし、DOM は残す。
                    entry.document.ReleaseDecodedImages();
                    // The entry has just become evictable, so the size limit is enforced now
                    // rather than at the next Acquire.
                    Trim();
                }
                return;
            }
            Debug.LogError("[SvgDocumentCache] キャッシュに無い文書が Release された（二重 Release の疑い）");
        }

        private static void DropStaleVersions(string fullPath)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry entry = entries[i];
                // Only other versions reach here, because Acquire returns earlier on a same-time
                // match. Referenced versions stay as orphans until their last Release.
                if (entry.path != fullPath || entry.references > 0) continue;
                entries.RemoveAt(i);
                entry.document.Dispose();
            }
        }

        /// <summary>
        /// True when the same path is also cached under a different write time. Release then
        /// disposes the target instead of keeping it.
        /// </summary>
        private static bool HasOtherVersion(Entry target)
        {
            foreach (Entry entry in entries)
            {
                if (entry != target && entry.path == target.path
                    && entry.writeTimeUtc != target.writeTimeUtc) return true;
            }
            return false;
        }

        private static void Trim()
        {
            while (entries.Count > MaxEntries)
            {
                int evict = -1;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].references > 0) continue;
                    if (evict < 0 || entries[i].lastUsed < entries[evict].lastUsed) evict = i;
                }
                // Every remaining entry is referenced, so nothing can be evicted. MaxEntries is
                // therefore a soft limit: with nine documents all in use, the list stays at nine.
                if (evict < 0) return;
                Entry target = entries[evict];
                entries.RemoveAt(evict);
                target.document.Dispose();
            }
        }
    }
}
