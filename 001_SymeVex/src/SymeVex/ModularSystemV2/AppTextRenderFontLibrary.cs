/*
 * Maps a font name to a TextMeshPro font asset so that text can render with it, and lists the
 * names that can be chosen. The name can be a bundled font ID, a package font reference, a font
 * file name without its extension, or an installed OS family name. A lazily built catalog
 * (pathByName plus sortedNames) feeds Resolve, which tries the bundled entry, then the file path,
 * then the family name, and falls back to ResolveAuto. Every result, failures included, is cached
 * in assetByName until Refresh, a terms change or a package change clears it. Bundled assets are
 * reference-counted through Acquire and Release so that idle atlases can be unloaded and reloaded
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SymeVex.Content;
using TMPro;
using UnityEngine;
using SymeVex.Serialize;
using UnityEngine.TextCore.LowLevel;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// AppTextRender のフォント名解決。
    /// フォント名（同梱フォント ID・パッケージ参照名・OS フォントファイル名・ファミリ名）を
    /// 実在フォントの TMP_FontAsset へ解決し、TMP_Text.OnFontAssetRequest から引けるようにする。
    /// 結果はセッション内でキャッシュする。
    /// </summary>
    internal static class AppTextRenderFontLibrary
    {
        public const string UnspecifiedFontName = "";
        /// <summary>
        /// Resources path loaded by LoadDefaultFont whenever neither the requested name nor the
        /// automatic search yields an asset.
        /// </summary>
        private const string DefaultFontResourceName = "Fonts & Materials/LiberationSans SDF";

        /// <summary>
        /// Compared against the lowercased extension in EnumerateFontFiles, so entries must stay
        /// lowercase for matching to ignore case.
        /// </summary>
        private static readonly string[] FontFileExtensions = { ".ttf", ".otf", ".ttc", ".otc" };

        /// <summary>OS フォントを TMP_FontAsset へ変換するときのサンプリングサイズ。</summary>
        private const int SamplingPointSize = 90;
        /// <summary>
        /// Padding and atlas size apply only to assets built from files in CreateFromFile;
        /// family-based creation passes only the sampling size.
        /// </summary>
        private const int AtlasPadding = 9;
        private const int AtlasSize = 4096;

        /// <summary>
        /// Tried in this order by the first step of ResolveAuto through CreateFromFamily, and the
        /// first one that yields an asset wins.
        /// </summary>
        private static readonly string[] CjkFamilyCandidates =
        {
            "Yu Gothic UI", "Yu Gothic", "游ゴシック",
            "Meiryo UI", "Meiryo", "メイリオ",
            "BIZ UDGothic", "MS UI Gothic",
            "Hiragino Sans", "Hiragino Kaku Gothic ProN"
        };

        /// <summary>
        /// Looked up as catalog keys (file names without extension), so these match only fonts
        /// found by the directory scan; the lookup ignores case.
        /// </summary>
        private static readonly string[] CjkFileCandidates =
        {
            // Windows
            "YuGothM", "meiryo", "BIZ-UDGothicR", "msgothic",
            // Mac
            "ヒラギノ角ゴシック W3", "Hiragino Sans GB", "Arial Unicode"
        };

        /// <summary>フォント名 → OS フォントファイルパス。空文字はファミリ名から作る。</summary>
        private static Dictionary<string, string> pathByName;
        /// <summary>フォントプルダウンの選択肢（同梱フォント → その他の名前順）。</summary>
        private static List<string> sortedNames;

        /// <summary>フォント名 → 解決済み asset（解決失敗は null）。</summary>
        private static readonly Dictionary<string, TMP_FontAsset> assetByName =
            new Dictionary<string, TMP_FontAsset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// autoFontResolved is kept apart from autoFont so that a search that found nothing is not
        /// repeated; Refresh resets both.
        /// </summary>
        private static TMP_FontAsset autoFont;
        private static bool autoFontResolved;

        /// <summary>同梱フォント ID → 定義。</summary>
        private static readonly Dictionary<string, BundledFontDatabase.BundledFontEntry> bundledById =
            new Dictionary<string, BundledFontDatabase.BundledFontEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>利用条件の確認が必要な作者名 → 作者情報。</summary>
        private static readonly Dictionary<string, BundledFontDatabase.BundledFontCreator> collabCreatorByName =
            new Dictionary<string, BundledFontDatabase.BundledFontCreator>(StringComparer.Ordinal);

        /// <summary>未参照のままアトラスを残しておく同梱フォントの数。</summary>
        private const int IdleBundledKeep = 4;

        /// <summary>同梱フォント asset → 参照数。</summary>
        private static readonly Dictionary<TMP_FontAsset, int> bundledUsers = new Dictionary<TMP_FontAsset, int>();
        /// <summary>未参照の同梱フォント（古い順）。</summary>
        private static readonly List<TMP_FontAsset> idleBundled = new List<TMP_FontAsset>();
        /// <summary>同梱フォント asset → Resources パス。</summary>
        private static readonly Dictionary<TMP_FontAsset, string> bundledPathByAsset = new Dictionary<TMP_FontAsset, string>();
        /// <summary>アトラスを Unload 済みの同梱フォント。</summary>
        private static readonly HashSet<TMP_FontAsset> atlasUnloaded = new HashSet<TMP_FontAsset>();

        public const string AutoLabel = "Auto";
        public const string FavoritesKey = "font";

        /// <summary>フォント一覧・asset キャッシュの世代。変わったらフォントを貼り直す。</summary>
        public static int CatalogVersion { get; private set; }

        /// <summary>フォントプルダウンの選択肢（「Auto」を含む）。</summary>
        public static List<SymeVex.UIToolkit.ControlOption> Options(string currentName)
        {
            // Reading Names builds the catalog on first use, so this call can trigger a full font
            // directory scan.
            return SourceDropdownChoices.BuildOptions(currentName, Names, AutoLabel, DisplayName);
        }

        /// <summary>登録済みフォント名一覧。</summary>
        public static IReadOnlyList<string> Names
        {
            get
            {
                // Rebuilds only when sortedNames has been set to null by registration, a terms
                // change or Refresh.
                EnsureCatalog();
                return sortedNames;
            }
        }

        /// <summary>同梱フォントと、利用条件の確認が必要な作者を登録する。</summary>
        public static void RegisterBundled(BundledFontDatabase database)
        {
            // A null database is ignored and leaves earlier registrations in place.
            if (database == null) return;
            int n = 0;
            foreach (var e in database.ValidEntries())
            {
                // A later entry with the same ID, compared without case, replaces the earlier one.
                bundledById[e.fontId] = e;
                n++;
            }
            foreach (var c in database.creators)
            {
                // Only creators with both a name and a terms URL are gated; fonts by any other
                // author count as enabled in IsBundledEnabled.
                if (c != null && !string.IsNullOrEmpty(c.name) && !string.IsNullOrEmpty(c.termsUrl))
                    collabCreatorByName[c.name] = c;
            }
            // Only the ordering is reset; pathByName, cached assets and CatalogVersion are left
            // unchanged.
            sortedNames = null; // プルダウンを作り直す
            Debug.Log($"[AppTextRender] 同梱フォントを {n} 件登録");
        }

        /// <summary>フォントプルダウンに出す選択肢の表示名。</summary>
        public static string DisplayName(string key)
        {
            // Falls back to the font ID when the display name is empty, and returns non-bundled
            // keys unchanged.
            if (!string.IsNullOrEmpty(key) && bundledById.TryGetValue(key, out var entry))
                return !string.IsNullOrEmpty(entry.displayName) ? entry.displayName : entry.fontId;
            return key; // OS フォント・パッケージフォントは名前そのまま
        }

        /// <summary>
        /// フォント名に対応するディスク上のフォントファイル。
        /// パスの無い名前（ファミリ名のみ）や未知の名前は false。
        /// </summary>
        public static bool TryGetFilePath(string key, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(key)) return false;
            EnsureCatalog();
            // Installed family names are stored with an empty path, so they return false here even
            // though Resolve can still build them.
            if (!pathByName.TryGetValue(key, out var p) || string.IsNullOrEmpty(p)) return false;
            path = p;
            return true;
        }

        /// <summary>利用条件が未確認の作者が一人でもいるか。</summary>
        public static bool AnyCollabDisabled()
        {
            // Returns true as soon as one gated creator's terms URL is missing from the saved
            // acknowledgements.
            foreach (var c in collabCreatorByName.Values)
                if (!SystemSettings.Values.acknowledgedFontTerms.Contains(c.termsUrl))
                    return true;
            return false;
        }

        /// <summary>
        /// 同梱フォントが使えるか。利用条件の確認が必要な作者のフォントは、確認済みのときだけ使用可。
        /// </summary>
        public static bool IsBundledEnabled(BundledFontDatabase.BundledFontEntry entry)
        {
            // Author lookup is ordinal and case-sensitive, unlike the font ID lookup.
            if (string.IsNullOrEmpty(entry.author)) return true;
            if (!collabCreatorByName.TryGetValue(entry.author, out var c)) return true;
            return SystemSettings.Values.acknowledgedFontTerms.Contains(c.termsUrl);
        }

        /// <summary>
        /// Unknown or non-bundled keys give false; true only for a bundled font whose creator's
        /// terms are not acknowledged.
        /// </summary>
        public static bool IsDisabledCollab(string key)
        {
            return TryGetBundled(key, out var e) && !IsBundledEnabled(e);
        }

        /// <summary>利用条件の確認が必要な作者ごとの同梱フォント数。</summary>
        public static List<(BundledFontDatabase.BundledFontCreator creator, int count)> CollabCreators()
        {
            var list = new List<(BundledFontDatabase.BundledFontCreator, int)>();
            foreach (var c in collabCreatorByName.Values)
            {
                int n = 0;
                // Each creator rescans all bundled entries, matching author against the creator
                // name with an ordinal comparison.
                foreach (var e in bundledById.Values)
                    if (e.author == c.name) n++;
                list.Add((c, n));
            }
            return list;
        }

        /// <summary>
        /// 利用条件の確認状態を更新して保存し、同梱フォントの一覧と asset キャッシュを作り直させる。
        /// </summary>
        public static void SetTermsAcknowledged(string termsUrl, bool acknowledged)
        {
            if (string.IsNullOrEmpty(termsUrl)) return;
            var list = SystemSettings.Values.acknowledgedFontTerms;
            // An unchanged state returns early, so nothing is saved and no caches are invalidated.
            if (list.Contains(termsUrl) == acknowledged) return;
            if (acknowledged) list.Add(termsUrl);
            else list.Remove(termsUrl);
            SystemSettings.Save();
            sortedNames = null; // プルダウンを作り直す
            // Cached bundled assets, including cached failures, are dropped so the next Resolve
            // checks IsBundledEnabled again; without this, a font would keep its old enabled or
            // disabled outcome.
            foreach (var e in bundledById.Values) assetByName.Remove(e.fontId);
            // Consumers compare this counter to know they must reassign fonts after the change.
            CatalogVersion++;
        }

        /// <summary>同梱フォントの参照を一つ増やし、アトラスを Unload 候補から外す。
        /// アトラスが Unload 済みなら読み直す。同梱フォント以外は対象外。</summary>
        public static void Acquire(TMP_FontAsset font)
        {
            // Only assets registered by CreateFromBundled have a count; OS, file and package fonts
            // pass through untouched.
            if (font == null || !bundledUsers.TryGetValue(font, out var n)) return;
            bundledUsers[font] = n + 1;
            idleBundled.Remove(font);
            // Removal from atlasUnloaded doubles as the test, so the reload runs at most once per
            // unload.
            if (atlasUnloaded.Remove(font)) ReloadAtlas(font);
        }

        /// <summary>Unload したアトラスを Resources から読み直して付け替える。</summary>
        private static void ReloadAtlas(TMP_FontAsset font)
        {
            // Safe to index because atlasUnloaded only ever holds bundled assets, and each has its
            // path recorded on first load.
            string path = bundledPathByAsset[font];
            var textures = new List<Texture2D>();
            // LoadAll returns every object stored at the path; only its Texture2D sub-assets are
            // kept as atlas pages.
            foreach (var o in Resources.LoadAll(path))
                if (o is Texture2D tex) textures.Add(tex);
            if (textures.Count == 0)
            {
                Debug.LogError($"[AppTextRender] 同梱フォントのアトラスを読み直せない: {font.name}（Resources/{path} に Texture2D が無い）");
                return;
            }
            // Sorting by name gives a stable page order, and the first page becomes the material's
            // main texture.
            textures.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            font.atlasTextures = textures.ToArray();
            if (font.material != null) font.material.mainTexture = textures[0];
            // Checked after assignment so that a texture that loaded but is unusable is still
            // reported.
            if (font.atlasTexture == null || font.atlasTexture.width <= 0)
                Debug.LogError($"[AppTextRender] 同梱フォントのアトラスを付け直せない: {font.name}（Resources/{path}）");
        }

        internal static bool IsAtlasUnloaded(TMP_FontAsset font) => font != null && atlasUnloaded.Contains(font);

        /// <summary>同梱フォントの参照を一つ減らす。未参照になっても即 Unload せず未参照リストへ回す。</summary>
        public static void Release(TMP_FontAsset font)
        {
            if (font == null || !bundledUsers.TryGetValue(font, out var n)) return;
            // Clamped at zero, so an unmatched Release cannot go negative, but it still calls
            // MarkIdle and moves the font to the newest idle slot.
            n = Mathf.Max(0, n - 1);
            bundledUsers[font] = n;
            if (n == 0) MarkIdle(font);
        }

        /// <summary>
        /// Keeps an oldest-first list of unreferenced bundled fonts; with IdleBundledKeep at 4,
        /// marking a fifth idle font unloads the atlas textures of the one idle the longest.
        /// </summary>
        private static void MarkIdle(TMP_FontAsset font)
        {
            // Remove then Add moves an already idle font to the end instead of listing it twice.
            idleBundled.Remove(font);
            idleBundled.Add(font);
            while (idleBundled.Count > IdleBundledKeep)
            {
                var old = idleBundled[0];
                idleBundled.RemoveAt(0);
                // A font with no atlas textures is dropped from the list without being marked
                // unloaded, so Acquire will not try to reload it.
                if (old.atlasTextures != null)
                {
                    foreach (var tex in old.atlasTextures)
                        if (tex != null) Resources.UnloadAsset(tex);
                    // フォント記述は残すので、次に参照された時点でアトラスだけ読み直す。
                    atlasUnloaded.Add(old);
                }
            }
        }

        /// <summary>同梱フォントなら定義を返す。</summary>
        public static bool TryGetBundled(string key, out BundledFontDatabase.BundledFontEntry entry)
        {
            // entry is null on every false result, including for an empty key.
            entry = null;
            if (string.IsNullOrEmpty(key)) return false;
            return bundledById.TryGetValue(key, out entry);
        }

        /// <summary>
        /// フォント一覧と自動選択結果を捨て、解決に失敗した名前のキャッシュを消す。
        /// </summary>
        public static void Refresh()
        {
            // Successfully built assets stay cached; only the catalog, the automatic choice and
            // null failures are discarded.
            CatalogVersion++;
            pathByName = null;
            sortedNames = null;
            autoFont = null;
            autoFontResolved = false;
            // 失敗（null）キャッシュは捨てて次に解決するとき拾い直す。
            List<string> dead = null;
            // Keys are gathered first because removing from a dictionary while enumerating it
            // throws.
            foreach (var kv in assetByName)
                if (kv.Value == null) (dead ??= new List<string>()).Add(kv.Key);
            if (dead != null) foreach (var key in dead) assetByName.Remove(key);
        }

        static AppTextRenderFontLibrary()
        {
            // Runs on first use of the class; TMP passes a hash and a name, and only the name is
            // used to resolve.
            TMP_Text.OnFontAssetRequest += (hashCode, fontName) => Resolve(fontName);
            // Package changes trigger a catalog rebuild and a targeted purge of changed package
            // fonts.
            SynapsePackageLibrary.PackagesChanged += OnPackagesChanged;
        }

        // --------------------------------------------------------------
        //  パッケージのフォント
        // --------------------------------------------------------------

        /// <summary>解決済みパッケージフォント名 → ファイルの印（パス・変更時刻・サイズ）。
        /// パッケージが変わったとき、中身の変わったフォントだけ作り直すために使う。</summary>
        private static readonly Dictionary<string, string> packageFontSignature =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a string from path, last-write ticks and byte length; for example a rewritten
        /// file with a new timestamp yields a different string, and a missing file gives an empty
        /// one.
        /// </summary>
        private static string FileSignature(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return string.Empty;
            return $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{new FileInfo(path).Length}";
        }

        private static void OnPackagesChanged()
        {
            // Refresh runs first so that EnsureCatalog rebuilds pathByName from the current
            // package set before signatures are compared.
            Refresh();
            // With no package fonts built so far, nothing can be stale, so the rebuild is deferred
            // until the next lookup.
            if (packageFontSignature.Count == 0) return;
            EnsureCatalog();
            List<string> changed = null;
            foreach (var kv in packageFontSignature)
            {
                // A removed font has no path, so FileSignature returns empty, which never equals a
                // stored signature because those were taken from existing files.
                pathByName.TryGetValue(kv.Key, out var p); // 消えたときは空の印になるので拾える
                if (FileSignature(p) != kv.Value) (changed ??= new List<string>()).Add(kv.Key);
            }
            if (changed == null) return;
            // Both the signature and the cached asset are dropped so the next Resolve builds from
            // the new file.
            foreach (var key in changed) { packageFontSignature.Remove(key); assetByName.Remove(key); }
        }

        /// <summary>
        /// フォント名を実在フォント asset へ解決する。
        /// 解決できなかった場合は自動選択へフォールバックする。
        /// 結果はセッション内 cache する。
        /// </summary>
        public static TMP_FontAsset Resolve(string fontName)
        {
            // A null or empty name always means the automatic choice and is never cached in
            // assetByName.
            if (string.IsNullOrEmpty(fontName)) return ResolveAuto();

            // The cache ignores case, so names that differ only in case share one entry.
            if (assetByName.TryGetValue(fontName, out var cached))
            {
                // 解決に失敗した名前は自動選択へ戻す。
                if (cached == null) return ResolveAuto();
                return cached;
            }

            EnsureCatalog();

            TMP_FontAsset asset = null;
            // A disabled bundled font falls through to the file and family attempts instead of
            // being built.
            if (bundledById.TryGetValue(fontName, out var bundled) && IsBundledEnabled(bundled))
            {
                asset = CreateFromBundled(bundled);
            }
            else if (pathByName.TryGetValue(fontName, out var path) && !string.IsNullOrEmpty(path))
            {
                asset = CreateFromFile(path);
                // パッケージのフォントは、中身の差し替えに気づけるようファイルの印を残す。
                if (asset != null && SynapsePackageLibrary.IsReference(fontName))
                    packageFontSignature[fontName] = FileSignature(path);
            }

            // ファイルから作れないときは「ファミリ名」として解決する。
            if (asset == null) asset = CreateFromFamily(fontName);

            // Failures are cached as null too, so an unresolvable name is not retried and does not
            // repeat the warning on every request.
            assetByName[fontName] = asset;

            if (asset == null)
            {
                Debug.LogWarning($"[AppTextRender] フォント '{fontName}' を解決できないため自動選択にフォールバック");
                return ResolveAuto();
            }
            return asset;
        }

        // --------------------------------------------------------------
        //  自動選択（指定なし）
        // --------------------------------------------------------------

        private static TMP_FontAsset ResolveAuto()
        {
            // After the first search the outcome is reused; when nothing was found, the default
            // font is loaded from Resources on each call.
            if (autoFontResolved) return autoFont != null ? autoFont : LoadDefaultFont();
            autoFontResolved = true;

            // 1) OS の日本語対応フォントをファミリ名で辿る。
            foreach (var family in CjkFamilyCandidates)
            {
                var asset = CreateFromFamily(family);
                if (asset == null) continue;
                autoFont = asset;
                Debug.Log($"[AppTextRender] CJK フォントをファミリ名で解決: {family}");
                break;
            }

            // 2) 既知の日本語フォント名で OS ファイルを探して asset 化する。
            if (autoFont == null)
            {
                // The catalog is needed here because file candidates are matched against its keys.
                EnsureCatalog();
                foreach (var name in CjkFileCandidates)
                {
                    if (!pathByName.TryGetValue(name, out var path) || string.IsNullOrEmpty(path)) continue;
                    var asset = CreateFromFile(path);
                    if (asset == null) continue;
                    autoFont = asset;
                    Debug.Log($"[AppTextRender] CJK フォントをファイルで解決: {path}");
                    break;
                }
            }

            // 3) 見つからなければ既定アトラスへ戻し、その旨をログに残す。
            if (autoFont == null)
            {
                // Only the first 40 installed names go into the warning, to keep the log line
                // bounded.
                var installed = Font.GetOSInstalledFontNames() ?? Array.Empty<string>();
                Debug.LogWarning($"[AppTextRender] CJK 対応フォントが見つからないため LiberationSans にフォールバック" +
                                 $"（CJK は豆腐になる）。GetOSInstalledFontNames は {installed.Length} 件: " +
                                 string.Join(", ", installed, 0, Mathf.Min(installed.Length, 40)));
            }

            return autoFont != null ? autoFont : LoadDefaultFont();
        }

        /// <summary>
        /// Resources.Load returns null if the path holds no font asset, and callers pass that
        /// result on unchanged.
        /// </summary>
        private static TMP_FontAsset LoadDefaultFont()
        {
            return Resources.Load<TMP_FontAsset>(DefaultFontResourceName);
        }

        // --------------------------------------------------------------
        //  asset 作成
        // --------------------------------------------------------------

        private static TMP_FontAsset CreateFromFamily(string family)
        {
            if (string.IsNullOrEmpty(family)) return null;
            // Builds from an installed OS font by family and the "Regular" style; a null result is
            // treated as not found.
            var asset = TMP_FontAsset.CreateFontAsset(family, "Regular", SamplingPointSize);
            if (asset == null) return null;
            Rename(asset, "AppTextRender OS Font (" + family + ")");
            return asset;
        }

        /// <summary>
        /// Sets the asset and material names, then calls ReadFontAssetDefinition on the renamed
        /// asset.
        /// </summary>
        private static void Rename(TMP_FontAsset asset, string name)
        {
            asset.name = name;
            if (asset.material != null) asset.material.name = name + " Material";
            asset.ReadFontAssetDefinition();
        }

        private static TMP_FontAsset CreateFromBundled(BundledFontDatabase.BundledFontEntry entry)
        {
            // Repeated loads of one path return the same object, which lets bundledUsers recognise
            // an already registered asset.
            var asset = Resources.Load<TMP_FontAsset>(entry.sdfResourcePath);
            if (asset == null)
            {
                Debug.LogError($"[AppTextRender] 同梱フォントの SDF が見つからない: {entry.fontId}（Resources/{entry.sdfResourcePath}）");
                return null;
            }
            // Static 以外は元フォントがビルドに必要になるため使わない。
            if (asset.atlasPopulationMode != AtlasPopulationMode.Static)
            {
                Debug.LogError($"[AppTextRender] 同梱フォントが Static でないため使わない（元フォントがビルドに入る）: " +
                               $"{entry.fontId} mode={asset.atlasPopulationMode}");
                return null;
            }
            // 初回ロード時に参照カウントへ登録し、未参照扱いから始める。
            if (!bundledUsers.ContainsKey(asset))
            {
                bundledUsers[asset] = 0;
                bundledPathByAsset[asset] = entry.sdfResourcePath;
                MarkIdle(asset);
            }
            return asset;
        }

        private static TMP_FontAsset CreateFromFile(string path)
        {
            // A missing file returns null, which sends Resolve on to the family attempt.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // Face index 0 takes the first face of a .ttc or .otc collection, and glyphs are
            // rendered as SDFAA into a 4096-by-4096 atlas.
            var asset = TMP_FontAsset.CreateFontAsset(
                path,
                0,
                SamplingPointSize,
                AtlasPadding,
                GlyphRenderMode.SDFAA,
                AtlasSize,
                AtlasSize);
            if (asset == null) return null;
            Rename(asset, "AppTextRender OS Font (" + Path.GetFileName(path) + ")");
            return asset;
        }

        // --------------------------------------------------------------
        //  フォントファイルの列挙
        // --------------------------------------------------------------

        /// <summary>利用可能なフォント名一覧を作る。アプリ/OS のフォントファイル名、
        /// パッケージのフォント、Unity が返す OS フォント名、有効な同梱フォント ID。</summary>
        private static void EnsureCatalog()
        {
            // The catalog is cached until sortedNames is set to null, and pathByName is replaced
            // in the same pass.
            if (sortedNames != null) return;

            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in FontDirectories())
            {
                foreach (var file in EnumerateFontFiles(dir))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The first file found for a stem wins, so a font in the app folder shadows a
                    // system file with the same name.
                    if (!string.IsNullOrEmpty(name) && !paths.ContainsKey(name))
                        paths[name] = file; // 先に見つかった方を優先（app Fonts > システム Fonts）
                }
            }
            // パッケージのフォントは参照名で登録する。
            foreach (var pkg in SynapsePackageLibrary.Packages)
            {
                foreach (var file in EnumerateFontFiles(pkg.DirectoryOf("Fonts")))
                {
                    var stem = Path.GetFileNameWithoutExtension(file);
                    if (string.IsNullOrEmpty(stem)) continue;
                    // Package fonts are keyed by the package's reference for the file stem, not by
                    // the bare stem, so they do not collide with OS files of the same name.
                    var key = pkg.Reference(stem);
                    if (!paths.ContainsKey(key)) paths[key] = file;
                }
            }

            // OS にインストール済みのフォント名（パス無し＝ファミリ名で Unity に解決させる）。
            var installed = Font.GetOSInstalledFontNames();
            if (installed != null)
            {
                foreach (var name in installed)
                {
                    // Installed names already taken by a file keep their path; the rest map to an
                    // empty path and are built by family name.
                    if (string.IsNullOrEmpty(name) || paths.ContainsKey(name)) continue;
                    paths[name] = string.Empty;
                }
            }

            pathByName = paths;

            var list = new List<string>();
            // Enabled bundled IDs are sorted by display name, so the dropdown order follows what
            // users see rather than the IDs.
            foreach (var e in bundledById.Values)
                if (IsBundledEnabled(e)) list.Add(e.fontId); // 有効な同梱フォントを先頭に出す
            list.Sort((a, b) => string.Compare(DisplayName(a), DisplayName(b), StringComparison.OrdinalIgnoreCase));
            var rest = new List<string>(paths.Count);
            foreach (var k in paths.Keys)
            {
                // Enabled bundled IDs are excluded here so they are not listed twice, while
                // disabled bundled IDs are omitted unless they also appear as a file or OS name.
                if (!bundledById.TryGetValue(k, out var b) || !IsBundledEnabled(b)) rest.Add(k);
            }
            // The remaining names are sorted by key, ignoring case.
            rest.Sort(StringComparer.OrdinalIgnoreCase);
            sortedNames = new List<string>(list.Count + rest.Count);
            sortedNames.AddRange(list);
            sortedNames.AddRange(rest);
        }

        /// <summary>
        /// The order matters: EnsureCatalog keeps the first path found for each name.
        /// </summary>
        private static IEnumerable<string> FontDirectories()
        {
            // アプリ側をシステム側より先に返す（先に見つかった方を優先する）。
            yield return ContentPathManager.fontsFolder;
            // Platforms other than macOS and Windows scan only the app fonts folder.
            switch (Application.platform)
            {
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    yield return "/System/Library/Fonts";
                    yield return "/System/Library/Fonts/Supplemental";
                    yield return "/Library/Fonts";
                    yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Fonts");
                    break;
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                    yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
                    break;
            }
        }

        /// <summary>ディレクトリが無い・読めない場合は空を返す。</summary>
        private static List<string> EnumerateFontFiles(string directory)
        {
            var result = new List<string>();
            // A null, empty or missing directory yields an empty list rather than an error.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return result;
            try
            {
                // Only the top level is scanned, so fonts in subfolders are not found.
                foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
                {
                    var ext = Path.GetExtension(file);
                    if (string.IsNullOrEmpty(ext) || Array.IndexOf(FontFileExtensions, ext.ToLowerInvariant()) < 0) continue;
                    result.Add(file);
                }
            }
            catch (IOException e) { LogScanFailure(directory, e); }
            catch (UnauthorizedAccessException e) { LogScanFailure(directory, e); }
            return result;
        }

        private static void LogScanFailure(string directory, Exception e)
        {
            Debug.LogError($"[AppTextRender] フォントディレクトリの走査に失敗: {directory}\n{e}");
        }
    }
}
