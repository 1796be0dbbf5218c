/*
 * Renders one node offscreen and returns it as a Texture2D thumbnail, padded so both sides are
 * multiples of 4. Bake builds a real node from a NodeInfo and copies the style sheets it inherits
 * from its window ancestors. It then moves the node into a private panel that draws into a
 * RenderTexture, waits a few frames for layout, and reads back the node's area. FitForCompression
 * then shrinks the result into the output box. Every temporary object is released in a finally
 * block, including the created node, which is first taken out of the active project and the node
 * registry.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit.NodeThumbnail
{
    /// <summary>
    /// NodeInfo → 実ノード生成 → オフスクリーン描画 → Texture2D
    /// 子ウィンドウの StyleSheet を UnityPanelSettings に事前注入して背景を出す。
    /// 圧縮前の整形を前段化（FitForCompression: 4px 倍数＋320x160 内へ縮小）。
    /// </summary>
    public class NodeThumbnailBaker
    {
        /// <summary>
        /// These limits are the default box for FitForCompression; both are multiples of 4, so
        /// padding never pushes a thumbnail past 320x160.
        /// </summary>
        public const int MaxOutWidth = 320; // 送出（圧縮）サイズ
        public const int MaxOutHeight = 160;

        // NodeButton のパネル表示倍率に揃える（既定 2）
        public int Scale = 2;
        // 出力テクスチャ上限
        public int MaxSize = 1024;
        // 生成・再利用待機（フレーム）
        public int WaitFrames = 6;
        // スペック欄など inline フィールドを bake から除外する
        public bool HideInlineFields = true;

        /// <summary>
        /// ノード1つを描画して Texture2D を返す。
        /// </summary>
        public async UniTask<Texture2D> Bake(NodeInfo info, PanelSettings basePanelSettings)
        {
            // Each precondition failure logs and returns null instead of throwing, so callers must
            // check the result.
            if (info == null)
            {
                Debug.LogError("[NodeThumbnailBaker] NodeInfo is null");
                return null;
            }
            if (ModuleFactory.instance == null)
            {
                Debug.LogError("[NodeThumbnailBaker] ModuleFactory.instance is null (Play 中?)");
                return null;
            }
            if (basePanelSettings == null)
            {
                Debug.LogError("[NodeThumbnailBaker] basePanelSettings is null");
                return null;
            }

            NodeBehaviour behaviour = null;
            GameObject panelGO = null;
            RenderTexture rt = null;
            PanelSettings ps = null;

            // The finally block runs on every exit, including the early null returns and
            // exceptions during the awaited waits, so whatever was created so far is always torn
            // down.
            try
            {
                // 1) 実ノードを生成（project.modules 経由なので解除で clean に落ちる）
                //    座標は zero にして (0,0) に置く
                behaviour = ModuleFactory.instance.CreateModuleFromNodeInfo(info, Vector2.zero);
                if (behaviour == null)
                {
                    Debug.LogError($"[NodeThumbnailBaker] create 失敗: {info.Name}");
                    return null;
                }

                // The UI element is what gets rendered; the behaviour is only kept so it can be
                // unregistered and destroyed in finally.
                var node = behaviour.GeneratedNode;
                if (node == null)
                {
                    Debug.LogError($"[NodeThumbnailBaker] GeneratedNode is null: {info.Name}");
                    return null;
                }

                // 2) 子ウィンドウが継承する StyleSheet を先に確保してから detach
                var sheets = CollectAncestorStyleSheets(node);

                // 3) ウィンドウから外して panel ローカル座標へ
                node.RemoveFromHierarchy();
                // Absolute position at left and top 0 with a zero transform pins the node to the
                // panel's top-left corner, the region the read-back rectangle copies later.
                node.style.position = Position.Absolute;
                node.style.left = 0f;
                node.style.top = 0f;
                node.transform.position = Vector3.zero;

                // 4) オフスクリーン RT / 専用 PanelSettings（背景は透明クリア）
                rt = new RenderTexture(MaxSize, MaxSize, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                rt.Create();

                // A copy is edited so the caller's PanelSettings asset keeps its scale, clear
                // color and target; the copy is destroyed in finally.
                ps = Object.Instantiate(basePanelSettings);
                ps.scaleMode = PanelScaleMode.ConstantPixelSize;
                ps.scale = Scale;
                ps.clearColor = true;
                ps.colorClearValue = new Color(0, 0, 0, 0);
                ps.targetTexture = rt;

                // 5) 先に UIDocument を付けて StyleSheet を注入してから root に足す
                panelGO = new GameObject("__NodeThumbBakePanel");
                // The object stays inactive while the UIDocument is added, so the document is only
                // enabled once panelSettings is assigned.
                panelGO.SetActive(false);
                var doc = panelGO.AddComponent<UIDocument>();
                doc.panelSettings = ps;
                panelGO.SetActive(true);

                var root = doc.rootVisualElement;
                foreach (var sheet in sheets)
                {
                    root.styleSheets.Add(sheet);
                }
                // With no inherited sheets the node renders without the styling its window
                // supplied, typically losing its background.
                if (sheets.Count == 0)
                {
                    Debug.LogWarning($"[NodeThumbnailBaker] 継承 StyleSheet が0枚。背景が出ない可能性: {info.Name}（ActiveProject 未設定?）");
                }
                root.Add(node);

                // inline フィールド（スペック欄など）を bake から除外
                if (HideInlineFields)
                {
                    // Hiding happens before the frame wait, so the size resolved afterwards
                    // already excludes these fields.
                    var inlines = node.Query<VisualElement>(className: "port-inline-field").ToList();
                    foreach (var f in inlines)
                    {
                        f.style.display = DisplayStyle.None;
                    }
                    if (inlines.Count > 0)
                    {
                        Debug.Log($"[NodeThumbnailBaker] inline field {inlines.Count}個を非表示: {info.Name}");
                    }
                }

                // 6) 待機 → レイアウト確定の後、サイズを取得
                await UniTask.DelayFrame(WaitFrames, PlayerLoopTiming.Update);

                float logicalW = node.resolvedStyle.width;
                float logicalH = node.resolvedStyle.height;
                // A size of 1 or less means layout has not resolved yet; only one extra wait is
                // made, and if it is still unresolved the clamp below yields a 1-pixel capture.
                if (logicalW <= 1f || logicalH <= 1f)
                {
                    Debug.LogWarning($"[NodeThumbnailBaker] サイズ未確定 ({logicalW:0}x{logicalH:0}) もう数フレーム待つ: {info.Name}");
                    await UniTask.DelayFrame(WaitFrames, PlayerLoopTiming.Update);
                    logicalW = node.resolvedStyle.width;
                    logicalH = node.resolvedStyle.height;
                }

                // 7) 読み出し
                int pxW = Mathf.Clamp(Mathf.CeilToInt(logicalW * Scale), 1, MaxSize);
                // For example, a logical width of 150.4 at Scale 2 gives ceil(300.8) = 301 px.
                // Sizes are clamped to 1..MaxSize because the RenderTexture is MaxSize square, so
                // anything beyond is cropped.
                int pxH = Mathf.Clamp(Mathf.CeilToInt(logicalH * Scale), 1, MaxSize);

                var tex = new Texture2D(pxW, pxH, TextureFormat.ARGB32, false);
                var prevRT = RenderTexture.active;
                RenderTexture.active = rt;
                // The rectangle starts at rt.height - pxH because read coordinates count rows from
                // the bottom, and this picks the top pxH rows where the node was placed.
                tex.ReadPixels(new Rect(0, rt.height - pxH, pxW, pxH), 0, 0);
                tex.Apply();
                // The previously active target is restored so rendering elsewhere is unaffected by
                // the read-back.
                RenderTexture.active = prevRT;

                // 8) 圧縮前の整形（4px 倍数＋送出上限内にバイリニアで縮小）
                var fitted = FitForCompression(tex, MaxOutWidth, MaxOutHeight);
                // FitForCompression returns the same instance when no change is needed, so the
                // intermediate texture is destroyed only when a new one replaced it.
                if (fitted != tex) Object.Destroy(tex);

                Debug.Log($"[NodeThumbnailBaker] Baked {info.Name}: logical {logicalW:0}x{logicalH:0} -> {pxW}x{pxH}px -> {fitted.width}x{fitted.height}px");
                return fitted;
            }
            finally
            {
                // 9) 後始末
                if (ps != null) ps.targetTexture = null;
                if (rt != null)
                {
                    rt.Release();
                    Object.Destroy(rt);
                }
                // The panel copy's target texture has already been cleared above, so it no longer
                // points at the RenderTexture being released.
                if (panelGO != null) Object.Destroy(panelGO);
                if (ps != null) Object.Destroy(ps);

                if (behaviour != null)
                {
                    // project.modules と NodeRegistry から外してから破棄
                    if (behaviour is ModularSystemV2.Module module)
                    {
                        // The module is removed from the active project's list and from the
                        // registry before Destroy, so no lookup keeps reaching a destroyed object;
                        // each step is skipped when its singleton or project is absent.
                        EdgeManager.instance?.GetActiveProject()?.modules?.Remove(module);
                    }
                    NodeRegistry.instance?.Unregister(behaviour);
                    Object.Destroy(behaviour);
                }
            }
        }

        /// <summary>
        /// 指定要素から VisualTreeAsset ルートまで遡って StyleSheet を重複なく集める。
        /// 子ウィンドウが継承する .uss（基底クラスのルートに付くもの）を解決する。
        /// </summary>
        private static List<StyleSheet> CollectAncestorStyleSheets(VisualElement element)
        {
            // The walk starts at the parent because the element's own sheets travel with it when
            // it is detached. Sheets are collected nearest ancestor first, duplicates and nulls
            // are skipped, and a null or parentless element yields an empty list.
            var collected = new List<StyleSheet>();
            var current = element?.parent;
            while (current != null)
            {
                for (int i = 0; i < current.styleSheets.count; i++)
                {
                    var sheet = current.styleSheets[i];
                    if (sheet != null && !collected.Contains(sheet))
                    {
                        collected.Add(sheet);
                    }
                }
                current = current.parent;
            }
            return collected;
        }

        /// <summary>
        /// bake 結果を圧縮へ渡す前に整形する。
        /// 1. maxW×maxH 内へバイリニアで全体縮小（比率維持、アップスケールはしない）
        /// 2. 次の 4px 倍数へキャンバスを拡張（拡張部分は透明）
        /// </summary>
        public static Texture2D FitForCompression(Texture2D src, int maxW = MaxOutWidth, int maxH = MaxOutHeight)
        {
            // Example: 600x200 gives fit = min(1, 320/600, 160/200) = 0.533, so 320x107 after
            // scaling, padded to 320x108. Fit is capped at 1, so small images are never enlarged,
            // only padded.
            if (src == null) return null;

            int sw = src.width;
            int sh = src.height;

            float fit = Mathf.Min(1f, Mathf.Min((float)maxW / sw, (float)maxH / sh));
            int fw = Mathf.Max(1, Mathf.RoundToInt(sw * fit));
            int fh = Mathf.Max(1, Mathf.RoundToInt(sh * fit));

            int ew = CeilToMultipleOf4(fw);
            int eh = CeilToMultipleOf4(fh);

            // 縮小も拡張も不要ならそのまま
            if (ew == sw && eh == sh) return src;

            // This path needs a readable source texture, since all of its pixels are copied into
            // memory.
            var srcPixels = src.GetPixels32();
            var dstPixels = new Color32[ew * eh];

            for (int y = 0; y < fh; y++)
            {
                // Destination pixel centers are mapped to source pixel centers. For example, with
                // sh 200 and fh 107, row 0 samples at 0.435, blending rows 0 and 1 with weight
                // 0.435.
                float sy = (y + 0.5f) * sh / fh - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, sh - 1);
                int y1 = Mathf.Min(y0 + 1, sh - 1);
                float ty = Mathf.Clamp01(sy - y0);

                for (int x = 0; x < fw; x++)
                {
                    float sx = (x + 0.5f) * sw / fw - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, sw - 1);
                    int x1 = Mathf.Min(x0 + 1, sw - 1);
                    float tx = Mathf.Clamp01(sx - x0);

                    Color c00 = srcPixels[y0 * sw + x0];
                    Color c10 = srcPixels[y0 * sw + x1];
                    Color c01 = srcPixels[y1 * sw + x0];
                    Color c11 = srcPixels[y1 * sw + x1];
                    Color c = Color.Lerp(Color.Lerp(c00, c10, tx), Color.Lerp(c01, c11, tx), ty);
                    // Rows use ew as their stride, and only the first fw by fh pixels are written;
                    // the padding keeps the default all-zero Color32, which is fully transparent.
                    dstPixels[y * ew + x] = c;
                }
            }

            var dst = new Texture2D(ew, eh, TextureFormat.ARGB32, false);
            dst.SetPixels32(dstPixels);
            // The texture is left readable so its pixels can still be read, for example for
            // encoding.
            dst.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return dst;
        }

        /// <summary>
        /// Adding 3 and clearing the low two bits rounds up: 107 becomes 110 &amp; ~3 = 108, while
        /// 108 stays 108.
        /// </summary>
        private static int CeilToMultipleOf4(int v) => (v + 3) & ~3;

        public static string SanitizeId(string id)
        {
            // Null or empty ids become "node". Invalid filename characters, slashes, backslashes
            // and dots all become underscores, so "a/b.c" becomes "a_b_c".
            if (string.IsNullOrEmpty(id)) return "node";
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                id = id.Replace(c, '_');
            }
            // 区切りやドットをアンダースコアに変更
            return id.Replace('/', '_').Replace('\\', '_').Replace('.', '_');
        }
    }
}
