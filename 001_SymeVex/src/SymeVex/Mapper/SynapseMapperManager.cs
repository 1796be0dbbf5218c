/*
 * Keeps the projection-mapping model as a list of screens, edits it, and backs each Mapped screen
 * with a GPU render texture sized to that screen's canvas. Callers mutate screens and quads
 * through the public methods, which emit dataChanged afterwards. Texture lookups go through
 * ResolveScreenTexture: Direct screens pass through a master or layer texture, and Mapped screens
 * lazily get their own texture via EnsureMappedRenderTexture. Per-screen runtime state (texture,
 * last failed size, consumer count) lives in mappedRuntimes, keyed by screen guid and kept outside
 * the saved data. Master resolution changes only set a flag, and LateUpdate resizes the existing
 * textures once per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using SymeVex.Layer;
using SymeVex.Output;

namespace SymeVex.Mapper
{
    /// <summary>
    /// SymeVex のマッピング管理。実体はスクリーン単位で保持する。
    /// </summary>
    public class SynapseMapperManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton slot set by the first Awake and cleared in OnDestroy; any later instance
        /// removes itself.
        /// </summary>
        public static SynapseMapperManager instance;

        /// <summary>マスター出力を表すソース ID。</summary>
        public const string MasterSourceId = "__master__";

        [SerializeField]
        private LayerStructureManager layerStructureManager;
        public LayerStructureManager LayerStructure => layerStructureManager;

        [SerializeField]
        private MasterOutput masterOutput;

        /// <summary>
        /// Replaced wholesale by ApplyLoadedData, so a reference obtained from Data before a load
        /// keeps pointing at the old object.
        /// </summary>
        private SynapseMapperData data = new SynapseMapperData();
        /// <summary>
        /// Emits synchronously after each mutation; disposed in OnDestroy.
        /// </summary>
        private readonly Subject<Unit> dataChanged = new Subject<Unit>();

        /// <summary>マスター解像度の変更を受けて LateUpdate で RT を調整するためのフラグ。</summary>
        private bool reconcilePending;

        /// <summary>キャンバス(X)。マスター解像度ソースはMasterOutput（未接続時は 1920）。</summary>
        public int MasterResolutionX => masterOutput != null ? masterOutput.MasterResolutionX : 1920;
        /// <summary>キャンバス(Y)。</summary>
        public int MasterResolutionY => masterOutput != null ? masterOutput.MasterResolutionY : 1080;

        /// <summary>
        /// スクリーンのマッピングキャンバス実寸(X)。outputWidth=0 はマスター解像度にフォールバックする。
        /// </summary>
        public int MappedResolutionX(ScreenData screen) =>
            (screen != null && screen.outputWidth > 0) ? screen.outputWidth : MasterResolutionX;
        /// <summary>マッピングキャンバス実寸(Y)。</summary>
        public int MappedResolutionY(ScreenData screen) =>
            (screen != null && screen.outputHeight > 0) ? screen.outputHeight : MasterResolutionY;

        // ——— スクリーン API ———

        /// <summary>全スクリーン。</summary>
        public IReadOnlyList<ScreenData> Screens => data.screens;

        /// <summary>GUID でスクリーンを検索。見つからなければ null。</summary>
        public ScreenData FindScreen(string guid) => data.FindScreen(guid);

        /// <summary>主たるマップスクリーン。</summary>
        public ScreenData PrimaryMappedScreen => data.PrimaryMappedScreen;

        /// <summary>Direct スクリーン（直接ソース参照）を追加する。ソース未指定ならマスターを参照する。</summary>
        public ScreenData CreateDirectScreen(string sourceId)
        {
            // The name counts existing screens, so after a removal two screens can share a display
            // name; the guid is what identifies them.
            var screen = new ScreenData
            {
                guid = Guid.NewGuid().ToString("N"),
                screenName = $"Screen {data.screens.Count + 1}",
                contentMode = ScreenContentMode.Direct,
                directSourceId = string.IsNullOrEmpty(sourceId) ? MasterSourceId : sourceId,
            };
            data.screens.Add(screen);
            dataChanged.OnNext(Unit.Default);
            return screen;
        }

        /// <summary>スクリーンの内容モードを切り替える。切替後に不要になった mapping RT を破棄する。</summary>
        public bool SetScreenContentMode(ScreenData screen, ScreenContentMode mode)
        {
            // Returning false on no change means no event fires and no pruning runs.
            if (screen == null || screen.IsDefault || screen.contentMode == mode) return false;
            screen.contentMode = mode;
            // Switching a screen to Direct leaves its render texture orphaned, and pruning
            // releases it.
            PruneMappedRuntimes();
            dataChanged.OnNext(Unit.Default);
            return true;
        }

        /// <summary>スクリーンを削除する。既定スクリーンは削除できない。</summary>
        public bool RemoveScreen(string guid)
        {
            var screen = data.FindScreen(guid);
            if (screen == null || screen.IsDefault) return false;
            data.screens.Remove(screen);
            PruneMappedRuntimes();
            dataChanged.OnNext(Unit.Default);
            return true;
        }

        /// <summary>
        /// スクリーンの表示元テクスチャと premultiplied かどうかを解決する。
        /// - Direct: 指定ソースのテクスチャを返す。
        /// - Mapped: 自身の mapping RT（サイズ=スクリーンの outputWidth/Height）を返し premultiplied=true。
        /// </summary>
        public Texture ResolveScreenTexture(ScreenData screen, out bool premultiplied)
        {
            // Set before any early return so the out parameter is defined on every path.
            premultiplied = false;
            if (screen == null) return null;
            if (!screen.IsMapped)
            {
                return ResolveSourceTexture(screen.directSourceId, out premultiplied);
            }
            premultiplied = true;
            // Calling this for a Mapped screen creates its texture on first use, and recreates it
            // if the canvas size changed.
            return MappedRenderTexture(screen);
        }

        /// <summary>
        /// Keeps the data-level width and height in step with the primary mapped screen; other
        /// screens store only their own values.
        /// </summary>
        private void WriteMappingResolution(ScreenData screen, int width, int height)
        {
            screen.outputWidth = width;
            screen.outputHeight = height;
            if (screen == data.PrimaryMappedScreen)
            {
                data.outputWidth = width;
                data.outputHeight = height;
            }
        }

        /// <summary>保存・復元用のデータ。ライブ参照を返す。</summary>
        public SynapseMapperData Data => data;

        /// <summary>
        /// Fires only for edits made through this class; code that edits quads directly must call
        /// NotifyDataChanged.
        /// </summary>
        public IObservable<Unit> OnDataChanged => dataChanged;

        /// <summary>
        /// Missing scene references are looked up by type only for the winning instance, and
        /// EnsureScreens runs before any screen API is used.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                if (layerStructureManager == null)
                    layerStructureManager = FindObjectOfType<LayerStructureManager>();
                if (masterOutput == null)
                    masterOutput = FindObjectOfType<MasterOutput>();
                data.EnsureScreens();
            }
            else
            {
                // Destroys only this component, not its GameObject.
                Destroy(this);
            }
        }

        /// <summary>
        /// Subscribes in Start rather than Awake, so masterOutput has already been resolved. An X
        /// change and a Y change in the same frame set one flag and cause a single reconcile.
        /// </summary>
        private void Start()
        {
            if (instance != this || masterOutput == null) return;
            Observable.Merge(
                    masterOutput.OnMasterResolutionX.AsUnitObservable(),
                    masterOutput.OnMasterResolutionY.AsUnitObservable())
                .Subscribe(_ => reconcilePending = true)
                .AddTo(this);
        }

        private void LateUpdate()
        {
            if (!reconcilePending) return;
            reconcilePending = false;
            // Screens that never created a texture are skipped by ReconcileMappedRenderTexture, so
            // a resolution change does not allocate anything new.
            foreach (var screen in data.screens)
            {
                if (!screen.IsMapped) continue;
                // 生成済みの mapping RT だけを解像度に追従させる（未生成なら作らない）。
                ReconcileMappedRenderTexture(screen);
            }
        }

        /// <summary>セーブ直前に呼ぶ。旧形式フィールドを同期してから data を返す。</summary>
        public SynapseMapperData SnapshotForSave()
        {
            data.SyncLegacyFields();
            return data;
        }

        /// <summary>ロード後に data を差し替える。</summary>
        public void ApplyLoadedData(SynapseMapperData loaded)
        {
            // A null load becomes an empty model, and EnsureScreens then supplies the default
            // screen.
            data = loaded ?? new SynapseMapperData();
            data.EnsureScreens();

            //重複した（空文字を含む）クアッド guid を採番し直す。
            var usedQuadGuids = new HashSet<string>();
            // The first occurrence of each guid value keeps it, and later repeats get a fresh
            // 32-hex-digit guid. For example, three quads with guid "a" across two screens end up
            // as "a" plus two new values.
            foreach (var screen in data.screens)
            {
                foreach (var quad in screen.quads)
                {
                    if (!usedQuadGuids.Add(quad.guid))
                    {
                        quad.guid = Guid.NewGuid().ToString("N");
                        usedQuadGuids.Add(quad.guid);
                    }
                }
            }

            //ロードで解像度が変わり得るため、生成に失敗した解像度の記録をリセットして再試行可能にする。
            foreach (var runtime in mappedRuntimes.Values)
            {
                // Without this reset, a size that failed before the load would never be retried,
                // even on a different GPU budget.
                runtime.failedRtWidth = 0;
                runtime.failedRtHeight = 0;
            }
            //保存された解像度をスクリーンへ適用し直す。
            foreach (var screen in data.screens)
            {
                if (!screen.IsMapped || screen.outputWidth <= 0 || screen.outputHeight <= 0) continue;
                // Reapplying the saved size mostly takes the equal-size path in
                // SetOutputResolution. A saved 20000x1080 on a GPU limited to 16384 is clamped to
                // 16384 instead, and quads are scaled by 0.8192 in X.
                SetOutputResolution(screen, screen.outputWidth, screen.outputHeight);
            }
            PruneMappedRuntimes();
            foreach (var screen in data.screens)
            {
                // Only screens that already hold a texture are considered, so loading creates no
                // new textures.
                if (!screen.IsMapped || MappedRenderTextureOrNull(screen) == null) continue;
                bool active = DisplayOutputManager.instance != null && DisplayOutputManager.instance.IsActive(screen.guid);
                // A texture with no quads, no registered consumers and no active display output is
                // freed; every other texture is resized to the loaded canvas.
                if (screen.quads.Count == 0 && !HasMappedConsumers(screen) && !active) ReleaseMappedRenderTexture(screen);
                else ReconcileMappedRenderTexture(screen);
            }
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// A failed size of 0x0 means no creation has failed. consumerCount can outlive the texture
        /// and even the screen.
        /// </summary>
        private sealed class MappedScreenRuntime
        {
            internal RenderTexture rt;
            internal int failedRtWidth;
            internal int failedRtHeight;
            internal int consumerCount;
        }

        /// <summary>
        /// 指定マップスクリーンの mapping RT。未生成または解像度が変わっていれば生成し直す。
        /// コンシューマ登録は RegisterMappedConsumer / UnregisterMappedConsumer で行う。
        /// </summary>
        public RenderTexture MappedRenderTexture(ScreenData screen) => EnsureMappedRenderTexture(screen);

        /// <summary>既に生成済みの mapping RT（なければ null）。</summary>
        public RenderTexture MappedRenderTextureOrNull(ScreenData screen) =>
            screen != null && mappedRuntimes.TryGetValue(screen.guid, out var r) ? r.rt : null;

        /// <summary>mapping RT が生成・入れ替え・破棄（null）されたスクリーンで発火。</summary>
        public event Action<ScreenData, RenderTexture> OnMappedRenderTextureReplaced;

        /// <summary>指定スクリーンの mapping RT を参照しているコンシューマがいるか。</summary>
        public bool HasMappedConsumers(ScreenData screen) =>
            screen != null && mappedRuntimes.TryGetValue(screen.guid, out var r) && r.consumerCount > 0;

        /// <summary>指定スクリーンの mapping RT の登録数（テスト・デバッグ用）。</summary>
        public int MappedConsumerCount(string screenGuid) =>
            screenGuid != null && mappedRuntimes.TryGetValue(screenGuid, out var r) ? r.consumerCount : 0;

        /// <summary>指定スクリーンの mapping RT のコンシューマ登録（スクリーン GUID 指定）。</summary>
        public void RegisterMappedConsumer(string screenGuid)
        {
            // Creates a runtime entry even when no texture exists yet, so a consumer can register
            // before the first allocation.
            if (string.IsNullOrEmpty(screenGuid)) return;
            RuntimeOf(screenGuid).consumerCount++;
        }

        /// <summary>指定スクリーンの mapping RT 登録解除（RegisterMappedConsumer と対で呼ぶ）。</summary>
        public void UnregisterMappedConsumer(string screenGuid)
        {
            // The count never drops below zero, so an unmatched unregister is absorbed.
            if (screenGuid != null && mappedRuntimes.TryGetValue(screenGuid, out var r))
                r.consumerCount = Mathf.Max(0, r.consumerCount - 1);
        }

        private MappedScreenRuntime RuntimeOf(string screenGuid)
        {
            if (!mappedRuntimes.TryGetValue(screenGuid, out var r))
            {
                r = new MappedScreenRuntime();
                mappedRuntimes[screenGuid] = r;
            }
            return r;
        }

        // screenGuid → { rt, failedRtWidth, failedRtHeight, consumerCount }。schema には入れない。
        private readonly Dictionary<string, MappedScreenRuntime> mappedRuntimes = new Dictionary<string, MappedScreenRuntime>();

        private RenderTexture EnsureMappedRenderTexture(ScreenData screen)
        {
            // Direct screens never get a mapping texture, and this returns null for them.
            if (screen == null || !screen.IsMapped) return null;
            var runtime = RuntimeOf(screen.guid);
            int width = MappedResolutionX(screen);
            int height = MappedResolutionY(screen);
            // The size check means a canvas change replaces the texture on the next access, not
            // only in LateUpdate.
            if (runtime.rt != null && runtime.rt.width == width && runtime.rt.height == height) return runtime.rt;

            //過大解像度でCreate失敗した場合、毎回同じ生成を繰り返さない。失敗した解像度では再試行しない。
            if (width == runtime.failedRtWidth && height == runtime.failedRtHeight) return runtime.rt;

            //生成に失敗したら新しいRTを破棄し、既存の`rt`をそのまま返す。
            var rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            // The new texture has no depth buffer and uses 8-bit ARGB.
            rt.name = $"MappingOutputRenderTexture:{screen.screenName}";
            if (!rt.Create())
            {
                Debug.LogError($"[SynapseMapper] MappingOutput RTの生成に失敗しました ({screen.screenName} {width}x{height})");
                //中途状態を残さない（ネイティブRTをGCに委ねず即座に破棄する）。
                UnityEngine.Object.Destroy(rt);
                runtime.failedRtWidth = width;
                runtime.failedRtHeight = height;
                // While the failed size is still requested, callers keep getting the previous
                // texture (null if none). Example: a 1920x1080 texture stays in use after an
                // 8192x8192 request fails.
                return runtime.rt;
            }

            //生成（新規・サイズ変更）直後はクリアしてから使う。
            var prev = RenderTexture.active;
            // GL.Clear affects the active render target, so the new texture is made active briefly
            // and the previous target is restored.
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = prev;

            // The old texture is freed only after the new one succeeded, so a failed resize never
            // leaves the screen without a texture.
            if (runtime.rt != null) { runtime.rt.Release(); UnityEngine.Object.Destroy(runtime.rt); }
            runtime.rt = rt;
            // A successful allocation forgets any earlier failure.
            runtime.failedRtWidth = runtime.failedRtHeight = 0;

            //入れ替わったので再バインドを促す。
            OnMappedRenderTextureReplaced?.Invoke(screen, runtime.rt);
            return runtime.rt;
        }

        /// <summary>mapping RT を破棄する。次回アクセスで再生成される。</summary>
        public void ReleaseMappedRenderTexture(ScreenData screen)
        {
            // A screen with no runtime entry has nothing allocated, so this does nothing.
            if (screen == null || !mappedRuntimes.TryGetValue(screen.guid, out var runtime)) return;
            ReleaseRuntime(screen, runtime);
        }

        private void ReleaseRuntime(ScreenData screen, MappedScreenRuntime runtime)
        {
            // Clearing the failure record lets the next Ensure attempt any size again.
            runtime.failedRtWidth = 0;
            runtime.failedRtHeight = 0;
            if (runtime.rt == null) return;

            runtime.rt.Release();
            UnityEngine.Object.Destroy(runtime.rt);
            runtime.rt = null;

            //破棄を通知し、古いRTへの参照を外させる。
            OnMappedRenderTextureReplaced?.Invoke(screen, null);
        }

        private void PruneMappedRuntimes()
        {
            if (mappedRuntimes.Count == 0) return;
            // Keys are collected and removed after the loop because removing from a Dictionary
            // while enumerating it throws.
            var dirty = new List<string>();
            foreach (var kv in mappedRuntimes)
            {
                var screen = data.FindScreen(kv.Key);
                if (screen == null || !screen.IsMapped)
                {
                    // 削除済み・Direct のスクリーンの RT を破棄する（削除済みなら仮の ScreenData で通知する）。
                    ReleaseRuntime(screen ?? new ScreenData { guid = kv.Key }, kv.Value);
                    // コンシューマが居なければエントリも掃除。居れば登録数を保つため残す。
                    if (kv.Value.consumerCount == 0) dirty.Add(kv.Key);
                }
            }
            foreach (var k in dirty) mappedRuntimes.Remove(k);
        }

        /// <summary>
        /// 指定マップスクリーンのキャンバスサイズをピクセルで設定する（保存されるスクリーン単位の値）。
        /// 変更前の解像度との比でクアッド座標を伸縮して見た目を保つ。
        /// </summary>
        public void SetOutputResolution(ScreenData screen, int width, int height)
        {
            if (screen == null || !screen.IsMapped) return;
            var runtime = RuntimeOf(screen.guid);
            // キャンバス上限は 16384 と GPU の最大テクスチャサイズの小さい方。
            int maxSize = Mathf.Min(16384, SystemInfo.maxTextureSize);
            // Requests outside the range are clamped, so 8 becomes 16 and 20000 becomes the lower
            // of 16384 and the GPU limit.
            width = Mathf.Clamp(width, 16, maxSize);
            height = Mathf.Clamp(height, 16, maxSize);
            int oldWidth = MappedResolutionX(screen);
            int oldHeight = MappedResolutionY(screen);
            // An unchanged size still writes the values, which turns a 0 fallback into a stored
            // absolute size, and clears any failure record.
            if (width == oldWidth && height == oldHeight)
            {
                WriteMappingResolution(screen, width, height);
                //生成に失敗した解像度を明示要求したら、次のRT確保で再試行する。
                runtime.failedRtWidth = runtime.failedRtHeight = 0;
                return;
            }
            // Asking again for the size that failed earlier counts as an explicit retry.
            if (width == runtime.failedRtWidth && height == runtime.failedRtHeight)
            {
                runtime.failedRtWidth = runtime.failedRtHeight = 0;
            }

            // Quad corners are stored in canvas pixels, so they are scaled by the same ratio.
            // Going from 1920x1080 to 3840x2160 moves corner (-480,-270) to (-960,-540).
            float scaleX = (float)width / oldWidth;
            float scaleY = (float)height / oldHeight;
            foreach (var quad in screen.quads)
            {
                for (int i = 0; i < quad.corners.Count; i++)
                {
                    quad.corners[i] = new Vector2(quad.corners[i].x * scaleX, quad.corners[i].y * scaleY);
                }
            }
            WriteMappingResolution(screen, width, height);
            // Reconcile resizes an existing texture only; it never creates one.
            ReconcileMappedRenderTexture(screen);
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// 生成済みの mapping RT をスクリーンの現在の解像度で作り直す。
        /// RT が生成されていない場合は何もしない。
        /// </summary>
        private void ReconcileMappedRenderTexture(ScreenData screen)
        {
            // A screen without a texture is left alone, so changing the resolution never
            // allocates.
            if (MappedRenderTextureOrNull(screen) == null) return;

            int expectedW = MappedResolutionX(screen);
            int expectedH = MappedResolutionY(screen);
            var rt = EnsureMappedRenderTexture(screen);
            // A mismatch here means creation at the new size failed and the old texture was kept.
            if (rt != null && rt.width == expectedW && rt.height == expectedH) return;

            // Releasing clears the failure record, so the next Ensure retries the new size instead
            // of returning the old texture.
            ReleaseMappedRenderTexture(screen);
            EnsureMappedRenderTexture(screen); // 新しい解像度で作り直す
        }

        /// <summary>スクリーンにクアッドを追加する。</summary>
        public MapQuadData CreateQuad(ScreenData screen, string sourceGuid)
        {
            if (screen == null || !screen.IsMapped) return null;
            // A 0 width or height would make the quad coordinates depend on whatever the master
            // resolution is when the project is next loaded.
            if (screen.outputWidth <= 0 || screen.outputHeight <= 0)
            {
                // 絶対解像度として保存する。次回ロード時に別解像度で再解釈されないようにする。
                WriteMappingResolution(screen, MappedResolutionX(screen), MappedResolutionY(screen));
            }
            var quad = new MapQuadData
            {
                guid = Guid.NewGuid().ToString("N"),
                quadName = $"Quad_{screen.quads.Count + 1}",
                sourceGuid = sourceGuid,
            };
            // Corners are computed from the canvas size just stored above.
            ResetQuadCorners(screen, quad);
            screen.quads.Add(quad);
            dataChanged.OnNext(Unit.Default);
            return quad;
        }

        /// <summary>クアッドのコーナーをキャンバス中央に 50% サイズで置く。</summary>
        public void ResetQuadCorners(ScreenData screen, MapQuadData quad)
        {
            // Quarter extents around the origin give a quad half the canvas in each axis. On
            // 1920x1080 the corners are (±480, ±270), so the quad is 960x540.
            float hw = MappedResolutionX(screen) * 0.25f;
            float hh = MappedResolutionY(screen) * 0.25f;
            quad.corners.Clear();
            // The order is (-,-), (+,-), (-,+), (+,+), which is row by row, not around the
            // perimeter.
            quad.corners.Add(new Vector2(-hw, -hh));
            quad.corners.Add(new Vector2(hw, -hh));
            quad.corners.Add(new Vector2(-hw, hh));
            quad.corners.Add(new Vector2(hw, hh));
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>クアッドに均等分割のメッシュ分割線を生成し、オフセットをゼロにする。</summary>
        public void GenerateGrid(MapQuadData quad, int divX, int divY)
        {
            // Divisions are limited to 1..32, and 1 produces no interior lines.
            divX = Mathf.Clamp(divX, 1, 32);
            divY = Mathf.Clamp(divY, 1, 32);
            quad.warpLinesU.Clear();
            quad.warpLinesV.Clear();
            // Interior lines are fractions of the quad. For divX=4 and divY=2, U gets 0.25, 0.5
            // and 0.75, V gets 0.5, and the offsets list gets (4+1)*(2+1)=15 zero entries, one per
            // grid vertex.
            for (int u = 1; u < divX; u++) quad.warpLinesU.Add((float)u / divX);
            for (int v = 1; v < divY; v++) quad.warpLinesV.Add((float)v / divY);
            quad.warpOffsets.Clear();
            int n = (divX + 1) * (divY + 1);
            for (int i = 0; i < n; i++) quad.warpOffsets.Add(Vector2.zero);
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>クアッドのメッシュ（線とオフセット）をすべて消して元のクアッドに戻す。</summary>
        public void ResetMesh(MapQuadData quad)
        {
            quad.warpLinesU.Clear();
            quad.warpLinesV.Clear();
            // Empty lists on all three mean the quad is drawn without warping.
            quad.warpOffsets.Clear();
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>クアッドの並び順を delta だけ移動する。</summary>
        public void MoveQuad(ScreenData screen, string quadGuid, int delta)
        {
            if (screen == null) return;
            var list = screen.quads;
            int i = list.FindIndex(q => q.guid == quadGuid);
            if (i < 0) return;
            // The target is clamped to the list bounds. In a 3-quad list, moving index 0 by -1
            // does nothing, and moving it by +5 places it last.
            int newIndex = Mathf.Clamp(i + delta, 0, list.Count - 1);
            if (newIndex == i) return;
            var moved = list[i];
            list.RemoveAt(i);
            list.Insert(newIndex, moved);
            dataChanged.OnNext(Unit.Default);
        }

        /// <summary>クアッドを削除する。</summary>
        public bool RemoveQuad(ScreenData screen, string quadGuid)
        {
            if (screen == null) return false;
            // Every quad with that guid is removed, so duplicates disappear together.
            var removed = screen.quads.RemoveAll(q => q.guid == quadGuid) > 0;
            if (removed) dataChanged.OnNext(Unit.Default);
            return removed;
        }

        /// <summary>外部からクアッドを変更した後にも通知する。</summary>
        public void NotifyDataChanged() => dataChanged.OnNext(Unit.Default);

        /// <summary>
        /// ソース GUID から描画テクスチャと premultiplied かどうかを解決する。
        /// - マスター（MasterSourceId）: masterOutput.MasterRenderTexture を返し premultiplied=true。
        /// - レイヤー: layerStructureManager.FindLayerFromID(id).OwnedLayerRenderTexture を返し
        ///   premultiplied=layer.OutputPremultiplied。
        /// 未割当ソース / 見つからない場合は null。
        /// </summary>
        public Texture ResolveSourceTexture(string sourceGuid, out bool premultiplied)
        {
            premultiplied = false;
            if (string.IsNullOrEmpty(sourceGuid)) return null;

            if (sourceGuid == MasterSourceId)
            {
                // The master source counts as premultiplied even when masterOutput is missing and
                // the texture is null.
                premultiplied = true;
                return masterOutput != null ? masterOutput.MasterRenderTexture : null;
            }

            if (layerStructureManager == null) return null;
            var layer = layerStructureManager.FindLayerFromID(sourceGuid);
            if (layer == null) return null;
            // Layer textures report their own premultiplied flag. An unknown id returns null with
            // the flag left false.
            premultiplied = layer.OutputPremultiplied;
            return layer.OwnedLayerRenderTexture;
        }

        private void OnDestroy()
        {
            // Textures are destroyed here without firing OnMappedRenderTextureReplaced.
            if (instance == this) instance = null;
            foreach (var rt in mappedRuntimes.Values)
            {
                if (rt.rt == null) continue;
                rt.rt.Release();
                UnityEngine.Object.Destroy(rt.rt);
            }
            mappedRuntimes.Clear();
            // Disposing the subject ends every OnDataChanged subscription.
            dataChanged.Dispose();
        }
    }
}
