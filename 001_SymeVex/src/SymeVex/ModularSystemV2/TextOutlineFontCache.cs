/*
 * Maps font names to outline fonts for CPU-side text outlines, caching each result under a
 * case-insensitive name. Resolve first returns null while SkiaNative reports missing, and drops
 * the whole cache whenever the library's catalog version changes. A name is then looked up in the
 * cache, or resolved in turn from an enabled bundled font's baked outlines, a registered font
 * file, and an OS family match. Failures fall back to the Auto font, which is resolved once per
 * refresh. Baked fonts are kept in recency order so that only the last BakedKeep of them stay
 * cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>フォント名 → 輪郭フォント。fontName 空は Auto（既定フォントへのフォールバック）。同梱フォントは単純化済み輪郭アセットから引く。HalftoneTextGenerator のキャッシュと同じ流儀（Text 3D 等が CPU 到達でき、Skia 消灯で空メッシュ）。</summary>
    internal static class TextOutlineFontCache
    {
        /// <summary>
        /// A null value records a name that failed to resolve, so later lookups go straight to the
        /// Auto font without retrying the sources.
        /// </summary>
        static readonly Dictionary<string, TextOutlineFont> byName = new Dictionary<string, TextOutlineFont>(StringComparer.OrdinalIgnoreCase);
        const char CjkProbe = 'あ';
        static TextOutlineFont autoFont;
        /// <summary>
        /// Separates "not tried yet" from "tried and got null", so a failed default lookup is not
        /// repeated until Refresh clears it.
        /// </summary>
        static bool autoResolved;
        static int seenCatalogVersion;

        // 同梱フォントを相乗りさせたスロットで切り替え続けても、常駐は直近 BakedKeep 書体ぶんに抑える。
        // 超えたぶんはキャッシュから外し、要求で再ロードする。
        const int BakedKeep = 8;
        /// <summary>
        /// Names of cached baked fonts, oldest first; TouchBaked moves a name to the end and evicts
        /// from the front.
        /// </summary>
        static readonly List<string> bakedOrder = new List<string>();

        public static bool NativeMissing => SkiaNative.Missing;

        public static TextOutlineFont Resolve(string fontName)
        {
            if (SkiaNative.Missing) return null;

            // Any change of catalog version clears every cached font before the lookup, so fonts
            // registered, removed or disabled since then resolve again.
            if (seenCatalogVersion != AppTextRenderFontLibrary.CatalogVersion)
            {
                seenCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
                Refresh();
            }
            if (string.IsNullOrEmpty(fontName)) return ResolveAuto();

            if (byName.TryGetValue(fontName, out var cached))
            {
                // A cache hit on a baked font refreshes its recency so it is not the next one
                // evicted.
                if (cached is BakedOutlineFont) TouchBaked(fontName);
                // A cached null means this name failed before.
                return cached ?? ResolveAuto();
            }

            TextOutlineFont font = null;
            // 同梱優先（有効な同梱書体）→ ユーザー登録ファイル → OS 別名の順。
            if (AppTextRenderFontLibrary.TryGetBundled(fontName, out var bundled)
                && AppTextRenderFontLibrary.IsBundledEnabled(bundled))
            {
                font = FromBundled(bundled);
            }
            if (font == null
                && AppTextRenderFontLibrary.TryGetFilePath(fontName, out var path)
                && System.IO.File.Exists(path))
            {
                font = FromTypeface(Guarded(() => SkiaSharp.SKTypeface.FromFile(path)));
            }
            if (font == null)
            {
                var family = AppTextRenderFontLibrary.DisplayName(fontName);
                font = FromTypeface(Guarded(() => SkiaSharp.SKFontManager.Default.MatchFamily(family)));
            }
            // If the native library went missing during the attempts, return before anything is
            // stored.
            if (SkiaNative.Missing) return null;

            // Stored even when null, so a failing name is not searched again until the next
            // Refresh.
            byName[fontName] = font;
            if (font is BakedOutlineFont) TouchBaked(fontName);
            if (font == null)
            {
                Debug.LogWarning($"[Text3D] フォント '{fontName}' のアウトラインを解決できないため Auto にフォールバック");
                return ResolveAuto();
            }
            return font;
        }

        public static void Refresh()
        {
            byName.Clear();
            bakedOrder.Clear();
            autoFont = null;
            autoResolved = false;
        }

        static TextOutlineFont ResolveAuto()
        {
            if (autoResolved) return autoFont;
            autoResolved = true;
            // Matching a CJK character prefers a typeface that can draw Japanese; the family match
            // is only tried when that returns null.
            var tf = Guarded(() => SkiaSharp.SKFontManager.Default.MatchCharacter(CjkProbe))
                     ?? Guarded(() => SkiaSharp.SKFontManager.Default.MatchFamily(null));
            autoFont = FromTypeface(tf);
            if (autoFont == null && !SkiaNative.Missing)
                Debug.LogWarning("[Text3D] アウトライン用の既定フォントを Skia から取得できなかった（Text 3D は空メッシュになる）");
            return autoFont;
        }

        static TextOutlineFont FromTypeface(SkiaSharp.SKTypeface typeface)
            => typeface != null ? Guarded(() => new SkiaOutlineFont(typeface)) : null;

        static TextOutlineFont FromBundled(BundledFontDatabase.BundledFontEntry entry)
        {
            // An entry without an outline resource gives null, and Resolve then tries the file
            // path and OS family.
            if (string.IsNullOrEmpty(entry.outlineResourcePath)) return null;
            var outlines = Resources.Load<BundledGlyphOutlines>(entry.outlineResourcePath);
            if (outlines == null)
            {
                Debug.LogError($"[Text3D] 同梱フォントの輪郭が見つからない: {entry.fontId}"
                               + $"（Resources/{entry.outlineResourcePath}、BundledFontBaker で焼き直す）");
                return null;
            }
            var baked = Guarded(() => new BakedOutlineFont(outlines));
            // 焼き済みストアは BakedOutlineFont 生成後に参照しない → 即アンロード。
            Resources.UnloadAsset(outlines);
            return baked;
        }

        static void TouchBaked(string fontName)
        {
            bakedOrder.Remove(fontName);
            bakedOrder.Add(fontName);
            // With BakedKeep 8, touching a ninth distinct baked font removes the oldest name from
            // both bakedOrder and byName, so the next request for it loads its outlines again.
            while (bakedOrder.Count > BakedKeep)
            {
                byName.Remove(bakedOrder[0]);
                bakedOrder.RemoveAt(0);
            }
        }

        static T Guarded<T>(Func<T> create) where T : class => SkiaNative.Guarded(create);
    }
}
