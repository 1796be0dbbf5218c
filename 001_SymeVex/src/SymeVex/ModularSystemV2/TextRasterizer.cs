/*
 * Rasterizes rich text into a RenderTexture, using a hidden TextMeshPro only for layout and mesh
 * generation and drawing the meshes through a CommandBuffer with one custom shader. SetFont,
 * SetLayout and SetText mark the mesh dirty only on real changes. Render and RenderDistance call
 * EnsureMesh to regenerate when needed, copy TMP's output into a snapshot slot, and draw each
 * copied mesh with its own font's atlas and gradient scale under a pixel-unit orthographic
 * projection centred on the target. Base and fallback fonts are counted through Acquire and
 * Release, and Dispose releases them and destroys what was created.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Text/SDF を RenderTexture にラスタライズする裏方（メッシュ生成は TextMeshPro）。
    /// 生成（TMPro のレイアウト・メッシュ生成）は CPU 側、描画は CommandBuffer でスライスへ（フォント毎に影→面の画家順）。
    /// _MainTex = フォントアトラス。出力は PMA で描き、UnpremultiplyInPlace で直線 α に戻す。
    /// 使い方: SetFont / SetLayout / SetText で設定し、描画ごとに Render() を呼ぶ。
    /// </summary>
    public sealed class TextRasterizer : IDisposable
    {
        public const string ShaderName = "SymeVex/TextSDF";
        public const float DistanceRangePixels = 64f;

        const int OffscreenLayer = 7;
        /// <summary>
        /// Shader pass indices used with DrawMesh; the unpremultiply pass is index 4, declared next
        /// to UnpremultiplyInPlace.
        /// </summary>
        const int PassFace = 0, PassShadow = 1, PassDistance = 2, PassBox = 3;

        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int GradientScaleId = Shader.PropertyToID("_GradientScale");
        static readonly int FaceColorId = Shader.PropertyToID("_FaceColor");
        static readonly int FaceDilateId = Shader.PropertyToID("_FaceDilate");
        static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
        static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        static readonly int OutlineSoftnessId = Shader.PropertyToID("_OutlineSoftness");
        static readonly int ShadowColorId = Shader.PropertyToID("_ShadowColor");
        static readonly int ShadowDilateId = Shader.PropertyToID("_ShadowDilate");
        static readonly int ShadowSoftnessId = Shader.PropertyToID("_ShadowSoftness");
        static readonly int DistanceRangeId = Shader.PropertyToID("_DistanceRange");
        static readonly int BoxColorId = Shader.PropertyToID("_BoxColor");
        static readonly int BoxSizeId = Shader.PropertyToID("_BoxSize");
        static readonly int BoxRadiusId = Shader.PropertyToID("_BoxRadius");

        /// <summary>Unlit/Text/SDF 相当の見た目設定（専用シェーダー内で直列合成する）。</summary>
        public struct Style
        {
            public Color faceColor;
            public float faceDilate;
            public float outlineWidth;
            public Color outlineColor;
            public float outlineSoftness;
            public Color shadowColor;
            /// <summary>
            /// Shadow offsets are not pixels; Render multiplies them by gradient scale × font size
            /// / point size × placement scale.
            /// </summary>
            public float shadowOffsetX, shadowOffsetY, shadowDilate, shadowSoftness;
            /// <summary>下敷き箱: 色・余白ピクセル・角丸。</summary>
            public Color boxColor;
            /// <summary>
            /// Negative padding or radius is clamped to 0 in DrawBox; a box colour with alpha 0
            /// draws no box.
            /// </summary>
            public float boxPadding, boxRadius;

            /// <summary>輪郭・影なしの平面塗り（Text ノード標準の見た目）。</summary>
            public static Style Plain(Color face) => new Style
            {
                faceColor = face, outlineColor = Color.black,
                shadowColor = new Color(0f, 0f, 0f, 0f)
            };
        }

        /// <summary>文字レイヤー姿勢（スライス中心原点。pos は target の幅・高さの半分でスケーリングされる）。</summary>
        public struct Placement
        {
            public float posX, posY; // スライス中心からのオフセット
            public float rotation;   // Z 回転 deg
            public float scale, scaleX, scaleY; // uniform × 非 uniform
            public float shear;      // 横ずれ（m01）
            /// <summary>
            /// All three scale fields must be 1 here because ModelMatrix multiplies them; a default
            /// struct would collapse the text to zero size.
            /// </summary>
            public static Placement Identity => new Placement { scale = 1f, scaleX = 1f, scaleY = 1f };
        }

        GameObject root;
        TextMeshPro tmp;
        Material material;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        CommandBuffer cmd;

        // TMP のサブメッシュ（コンポーネント所有。Destroy しない）を集める用。
        readonly List<TMP_SubMesh> subMeshes = new List<TMP_SubMesh>();
        /// <summary>
        /// Fallback fonts this instance currently holds through Acquire; nextExtraFonts is a reused
        /// scratch set for diffing them after each regeneration.
        /// </summary>
        readonly HashSet<TMP_FontAsset> extraFonts = new HashSet<TMP_FontAsset>();
        readonly HashSet<TMP_FontAsset> nextExtraFonts = new HashSet<TMP_FontAsset>();
        /// <summary>
        /// Starts true so the first Render generates a mesh.
        /// </summary>
        bool meshDirty = true;
        /// <summary>
        /// -1 makes the first EnsureMesh record the current catalog version.
        /// </summary>
        int layoutCatalogVersion = -1;

        // ForceMeshUpdate の出力は TMP に 1 セットしか残らない（次の生成で上書きされる）。
        // 生成ごとにメッシュとフォントをスロット別に退避して記録順に描く（頂点色も複製する）。
        sealed class Snapshot
        {
            /// <summary>
            /// Number of valid entries; Meshes and Fonts may be longer, and their extra meshes are
            /// reused by later snapshots.
            /// </summary>
            public int Count;
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<TMP_FontAsset> Fonts = new List<TMP_FontAsset>();
        }
        /// <summary>
        /// Indexed by slot: Render uses max(0, slice), so each texture layer keeps its own mesh
        /// copies, while non-slice Render and RenderDistance share slot 0.
        /// </summary>
        readonly List<Snapshot> snapshots = new List<Snapshot>();
        /// <summary>
        /// Last seen atlas per font as (instance id, width), with (0, 0) when the font has no
        /// atlas.
        /// </summary>
        readonly Dictionary<TMP_FontAsset, (int id, int width)> lastAtlases = new Dictionary<TMP_FontAsset, (int, int)>();

        /// <summary>
        /// False when the shader was not found at construction, and after Dispose; every public
        /// drawing and setter call then returns early.
        /// </summary>
        public bool IsValid => material != null && tmp != null;
        public TMP_Text Text => tmp;

        public TextRasterizer(Transform parent, string name)
        {
            var shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogError($"[TextRasterizer:{name}] Shader '{ShaderName}' が見つからない（Resources 配下に無い／ビルドから外れた）");
                return; // 後続 Render は IsValid で何もしない
            }
            material = new Material(shader) { name = "TextRasterizer" };
            cmd = new CommandBuffer { name = "TextRasterizer " + name };

            root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.layer = OffscreenLayer;
            tmp = root.AddComponent<TextMeshPro>();
            tmp.isOrthographic = true;
            // TMP still builds its mesh with the renderer off; all drawing goes through cmd.
            tmp.renderer.enabled = false;           // メッシュだけ使う
            tmp.enableWordWrapping = true;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.richText = true;                    // <color> 等のタグを解釈する
            tmp.color = Color.white;
            tmp.text = string.Empty;
        }

        /// <summary>基底フォントアセットを差し替える（参照を Acquire / Release で付け替える）。</summary>
        public void SetFont(TMP_FontAsset font)
        {
            // Returning on the same font keeps Acquire and Release balanced.
            if (!IsValid || font == null || tmp.font == font) return;
            var previous = tmp.font;
            AppTextRenderFontLibrary.Acquire(font);
            // previous is null when TMP had no font yet, and is passed to Release as it is.
            AppTextRenderFontLibrary.Release(previous);
            tmp.font = font;
            meshDirty = true;
        }

        /// <summary>フォントサイズ（最小 1）・整列・領域寸法・折り返し有無。変化時のみ再生成。</summary>
        public void SetLayout(float fontSize, TextAlignmentOptions alignment, Vector2 rectSize, bool wrap)
        {
            if (!IsValid) return;
            // A size of 0.5 becomes 1.
            fontSize = Mathf.Max(1f, fontSize);
            // Approximately avoids a regeneration for float noise in an unchanged size.
            if (!Mathf.Approximately(tmp.fontSize, fontSize)) { tmp.fontSize = fontSize; meshDirty = true; }
            if (tmp.alignment != alignment) { tmp.alignment = alignment; meshDirty = true; }
            if (tmp.rectTransform.sizeDelta != rectSize) { tmp.rectTransform.sizeDelta = rectSize; meshDirty = true; }
            if (tmp.enableWordWrapping != wrap) { tmp.enableWordWrapping = wrap; meshDirty = true; }
        }

        /// <summary>表示文字列（null は空文字）。変化時のみ再生成。</summary>
        public void SetText(string text)
        {
            if (!IsValid) return;
            if (text == null) text = string.Empty;
            // Identical text returns early and keeps the current mesh.
            if (tmp.text == text) return;
            tmp.text = text;
            meshDirty = true;
        }

        /// <summary>整列テキストを target（slice 指定時はその層）へラスタライズする。unpremultiply=true かつ slice 未指定なら描画後に直線 α に戻す。</summary>
        public void Render(RenderTexture target, in Style style, in Placement placement,
                           bool clear = true, int slice = -1, bool unpremultiply = true)
        {
            if (!IsValid || target == null) return;
            EnsureMesh();
            // slice -1 uses slot 0.
            var snap = TakeSnapshot(Mathf.Max(0, slice));
            ApplyStyle(style);

            cmd.Clear();
            // A non-negative slice binds that single array or volume layer at mip 0.
            if (slice >= 0) cmd.SetRenderTarget(target, 0, CubemapFace.Unknown, slice);
            else cmd.SetRenderTarget(target);
            // Clears colour to transparent and leaves depth untouched.
            if (clear) cmd.ClearRenderTarget(false, true, Color.clear);
            // Identity view plus the pixel projection means one TMP local unit becomes one target
            // pixel after the model matrix.
            cmd.SetViewProjectionMatrices(Matrix4x4.identity, Projection(target));
            var model = ModelMatrix(target, placement);
            DrawBox(style, model); // 下地箱（面の下）
            bool drawShadow = style.shadowColor.a > 0f;
            var shadowOffset = new Vector2(style.shadowOffsetX, style.shadowOffsetY);
            float placementScale = Mathf.Max(0f, placement.scale);
            // フォント毎に影→面（画家順）。影のオフセットは GradientScale・fontSize・placement.scale に比例させる。
            ForEachMesh(snap, (mesh, font) => {
                FillBlock(font);
                if (drawShadow)
                {
                    // With gradient scale 9, font size 36, point size 90 and scale 1, shadowScale
                    // is 9 × 36 / 90 = 3.6, so offset (1, -1) moves the shadow 3.6 px right and
                    // 3.6 px down.
                    float shadowScale = GradientScale(font) * tmp.fontSize
                                        / Mathf.Max(1f, font.faceInfo.pointSize) * placementScale;
                    var shadowOff = new Vector3(shadowOffset.x * shadowScale, shadowOffset.y * shadowScale, 0f);
                    // The translation multiplies from the left, so it is applied after the
                    // placement and the shadow direction does not turn with rotation.
                    cmd.DrawMesh(mesh, Matrix4x4.Translate(shadowOff) * model, material, 0, PassShadow, block);
                }
                cmd.DrawMesh(mesh, model, material, 0, PassFace, block);
            });
            Graphics.ExecuteCommandBuffer(cmd);
            // Slice renders stay premultiplied, since unpremultiplying is skipped whenever a slice
            // is given.
            if (unpremultiply && slice < 0) UnpremultiplyInPlace(target);
        }

        // PMA の出力を直線 α に戻す専用マテリアル（初回に生成）。
        static Material unpremultiplyMaterial;
        const int PassUnpremultiply = 4;
        /// <summary>target を一時 RT 経由で直線 α に戻す（未生成の RT では何もしない）。</summary>
        public static void UnpremultiplyInPlace(RenderTexture target)
        {
            // An RT that is null or not created is left as it is.
            if (target == null || !target.IsCreated()) return;
            if (unpremultiplyMaterial == null)
            {
                var shader = Shader.Find(ShaderName);
                // Without the shader the output stays premultiplied.
                if (shader == null) return;
                unpremultiplyMaterial = new Material(shader)
                {
                    name = "TextRasterizer Unpremultiply",
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            // The temp copy holds the original pixels while the unpremultiply pass writes back
            // into target.
            var temp = RenderTexture.GetTemporary(target.descriptor);
            try
            {
                Graphics.Blit(target, temp);
                Graphics.Blit(temp, target, unpremultiplyMaterial, PassUnpremultiply);
            }
            finally { RenderTexture.ReleaseTemporary(temp); }
        }

        /// <summary>符号付き距離場を target へ描く（スナップショットはスロット 0 を使う）。</summary>
        public void RenderDistance(RenderTexture target, in Placement placement, bool clear = true)
        {
            if (!IsValid || target == null) return;
            EnsureMesh();
            var snap = TakeSnapshot(0);
            cmd.Clear();
            cmd.SetRenderTarget(target);
            // Distance output clears to black, unlike Render's transparent clear.
            if (clear) cmd.ClearRenderTarget(false, true, Color.black);
            cmd.SetViewProjectionMatrices(Matrix4x4.identity, Projection(target));
            // Set on the material itself, so it applies to every distance draw in this buffer.
            material.SetFloat(DistanceRangeId, DistanceRangePixels);
            var model = ModelMatrix(target, placement);
            ForEachMesh(snap, (mesh, font) => {
                FillBlock(font);
                cmd.DrawMesh(mesh, model, material, 0, PassDistance, block);
            });
            Graphics.ExecuteCommandBuffer(cmd);
        }

        // 下地箱（文字範囲＋余白、角丸）を面の下に描く。
        void DrawBox(in Style style, Matrix4x4 model)
        {
            if (style.boxColor.a <= 0f || HasNoGlyph()) return;
            // textBounds is in TMP local units, and drawing with the same model matrix makes the
            // box follow the text's placement.
            var bounds = tmp.textBounds; // 実描画グリフのローカル範囲
            float pad = Mathf.Max(0f, style.boxPadding);
            // Bounds 100 × 40 with padding 8 give a 116 × 56 box.
            var size = new Vector2(bounds.size.x + pad * 2f, bounds.size.y + pad * 2f);
            if (size.x <= 0f || size.y <= 0f) return;
            material.SetColor(BoxColorId, style.boxColor);
            material.SetVector(BoxSizeId, new Vector4(size.x, size.y, 0f, 0f));
            material.SetFloat(BoxRadiusId, Mathf.Max(0f, style.boxRadius));
            // The unit quad is stretched to the box size and centred on the glyph bounds.
            var boxMatrix = Matrix4x4.TRS(bounds.center, Quaternion.identity, new Vector3(size.x, size.y, 1f));
            cmd.DrawMesh(UnitQuad(), model * boxMatrix, material, 0, PassBox);
        }

        /// <summary>文字が生成されていない（textInfo 無し・文字数 0）。</summary>
        bool HasNoGlyph() => tmp.textInfo == null || tmp.textInfo.characterCount == 0;

        // 中心原点の 1×1 クアッド（下地箱用。初回に生成して共有）。
        static Mesh unitQuad;
        static Mesh UnitQuad()
        {
            if (unitQuad != null) return unitQuad;
            unitQuad = new Mesh { name = "TextRasterizer UnitQuad" };
            unitQuad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            unitQuad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // Two triangles, 0-2-1 and 0-3-2, cover the quad.
            unitQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            return unitQuad;
        }

        /// <summary>target 中心原点・px 単位の正射影。</summary>
        static Matrix4x4 Projection(RenderTexture target)
        {
            // A 512 × 256 target gives x from -256 to 256 and y from -128 to 128, with the origin
            // at the centre.
            float halfW = target.width * 0.5f, halfH = target.height * 0.5f;
            var proj = Matrix4x4.Ortho(-halfW, halfW, -halfH, halfH, -1f, 1f);
            // Converts to the clip-space convention of the active graphics API.
            return GL.GetGPUProjectionMatrix(proj, false);
        }

        void EnsureMesh()
        {
            // フォントカタログが変わったら再生成する。
            if (layoutCatalogVersion != AppTextRenderFontLibrary.CatalogVersion)
            {
                layoutCatalogVersion = AppTextRenderFontLibrary.CatalogVersion;
                meshDirty = true;
            }
            if (!meshDirty) return;
            meshDirty = false;
            // Arguments ignore the active state and force text reparsing.
            tmp.ForceMeshUpdate(true, true);
            // AtlasChanged also reports true the first time a font is seen, so a newly used font
            // always causes a second generation.
            if (AtlasChanged())
                tmp.ForceMeshUpdate(true, true); // アトラス切り替わり時の 1 回再生成
            // 追加フォントのメッシュは SubMesh 子オブジェクト。描画はこちらで行うためレンダラーを切る
            root.GetComponentsInChildren(true, subMeshes);
            // Fallback-font glyphs live in submesh children; their renderers are turned off so
            // only this class draws them.
            foreach (var subMesh in subMeshes)
            {
                if (subMesh.renderer != null) subMesh.renderer.enabled = false;
                subMesh.gameObject.layer = OffscreenLayer;
            }
            // Runs after generation so the character list reflects the current text.
            AcquireExtraFonts();
        }

        /// <summary>基底以外に使われたフォントの参照を付け替える。</summary>
        void AcquireExtraFonts()
        {
            nextExtraFonts.Clear();
            var info = tmp.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var font = info.characterInfo[i].fontAsset;
                if (font != null && font != tmp.font) nextExtraFonts.Add(font);
            }
            // New fallbacks are acquired before dropped ones are released, and a font present in
            // both sets is neither acquired nor released again.
            foreach (var font in nextExtraFonts) if (!extraFonts.Contains(font)) AppTextRenderFontLibrary.Acquire(font);
            foreach (var font in extraFonts) if (!nextExtraFonts.Contains(font)) AppTextRenderFontLibrary.Release(font);
            extraFonts.Clear();
            extraFonts.UnionWith(nextExtraFonts);
        }

        /// <summary>今のメッシュとフォントを slot に退避する。</summary>
        Snapshot TakeSnapshot(int slot)
        {
            while (snapshots.Count <= slot) snapshots.Add(new Snapshot());
            var snap = snapshots[slot];
            void Copy(Mesh src, TMP_FontAsset font)
            {
                // Empty or fontless meshes are skipped, so Count holds only drawable entries and
                // every stored font is non-null.
                if (src == null || font == null || src.vertexCount == 0) return;
                // Grows the pools on demand; the meshes are kept and reused on later calls.
                while (snap.Meshes.Count <= snap.Count)
                {
                    snap.Meshes.Add(new Mesh { name = "TextRasterizer Snapshot" });
                    snap.Fonts.Add(null);
                }
                var dst = snap.Meshes[snap.Count];
                // Clearing first lets the new vertex count differ from the old one without
                // conflicting with the old triangles.
                dst.Clear(); // 頂点数が変わっても追従
                dst.vertices = src.vertices;
                dst.uv = src.uv;
                dst.colors32 = src.colors32;
                dst.triangles = src.triangles; // src は次回生成で上書きされるため複製する
                snap.Fonts[snap.Count] = font;
                snap.Count++;
            }
            // Base mesh first, then submeshes: this is the order ForEachMesh draws in.
            snap.Count = 0;
            Copy(tmp.mesh, tmp.font);
            foreach (var subMesh in subMeshes) Copy(subMesh.mesh, subMesh.fontAsset);
            return snap;
        }

        /// <summary>アトラスの切り替わり（テクスチャ id か幅の変化）。静的アトラスの追加フォントは見ない。</summary>
        bool AtlasChanged()
        {
            // Each character is checked, but a repeat of a font already checked finds its key
            // unchanged; |= keeps any earlier true.
            bool changed = tmp.font != null && AtlasChanged(tmp.font);
            var info = tmp.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var font = info.characterInfo[i].fontAsset;
                if (font == null || font == tmp.font || font.atlasPopulationMode == AtlasPopulationMode.Static)
                    continue;
                changed |= AtlasChanged(font);
            }
            return changed;
        }

        /// <summary>フォント別のアトラス切り替わり判定。</summary>
        bool AtlasChanged(TMP_FontAsset font)
        {
            var atlas = font.atlasTexture;
            var key = (atlas != null ? atlas.GetInstanceID() : 0, atlas != null ? atlas.width : 0);
            // A font with no recorded entry counts as changed.
            bool changed = !lastAtlases.TryGetValue(font, out var previous) || previous != key;
            lastAtlases[font] = key;
            return changed;
        }

        /// <summary>退避済みスナップショットを記録順に描く共通イテレーター（アトラスの無いフォントは飛ばす）。</summary>
        static void ForEachMesh(Snapshot snap, Action<Mesh, TMP_FontAsset> draw)
        {
            for (int i = 0; i < snap.Count; i++)
            {
                var font = snap.Fonts[i];
                // Fonts whose atlas is null are skipped.
                if (font.atlasTexture == null) continue;
                draw(snap.Meshes[i], font);
            }
        }

        /// <summary>文字レイヤー → 出力の変換: 位置（target px×0.5）・Z 軸回転・横ずれ（m01）・スケール（uniform × 非 uniform）。</summary>
        static Matrix4x4 ModelMatrix(RenderTexture target, in Placement p)
        {
            // Order of application: scale, then shear, then rotation, then translation. posX 0.5
            // on a 512-wide target moves the text 128 px right.
            float size = Mathf.Max(0f, p.scale);
            var pos = new Vector3(p.posX * target.width * 0.5f,
                                  p.posY * target.height * 0.5f, 0f);
            var scale = new Vector3(size * Mathf.Max(0f, p.scaleX), size * Mathf.Max(0f, p.scaleY), 1f);
            var shearMat = Matrix4x4.identity;
            shearMat.m01 = p.shear; // (x',y')=(x+shear*y, y)
            return Matrix4x4.TRS(pos, Quaternion.Euler(0f, 0f, p.rotation), Vector3.one)
                   * shearMat * Matrix4x4.Scale(scale);
        }

        void ApplyStyle(in Style style)
        {
            material.SetColor(FaceColorId, style.faceColor);
            // Dilates are clamped to [-1, 1]; widths and softness to [0, 1].
            material.SetFloat(FaceDilateId, Mathf.Clamp(style.faceDilate, -1f, 1f));
            material.SetColor(OutlineColorId, style.outlineColor);
            material.SetFloat(OutlineWidthId, Mathf.Clamp01(style.outlineWidth));
            material.SetFloat(OutlineSoftnessId, Mathf.Clamp01(style.outlineSoftness));
            material.SetColor(ShadowColorId, style.shadowColor);
            material.SetFloat(ShadowDilateId, Mathf.Clamp(style.shadowDilate, -1f, 1f));
            material.SetFloat(ShadowSoftnessId, Mathf.Clamp01(style.shadowSoftness));
        }

        void FillBlock(TMP_FontAsset font)
        {
            // Cleared for each font so no texture or value carries over from the previous font.
            block.Clear();
            block.SetTexture(MainTexId, font.atlasTexture);
            // GradientScale はフォントアセットごとに引く
            block.SetFloat(GradientScaleId, GradientScale(font));
        }

        /// <summary>フォントマテリアルの _GradientScale（無ければ atlasPadding + 1。最小 1）。</summary>
        static float GradientScale(TMP_FontAsset font)
        {
            // Reads _GradientScale from the font's material; with atlasPadding 8 and no such
            // property the result is 9.
            var fontMaterial = font.material;
            if (fontMaterial != null && fontMaterial.HasProperty(GradientScaleId))
                return Mathf.Max(1f, fontMaterial.GetFloat(GradientScaleId));
            return Mathf.Max(1f, font.atlasPadding + 1);
        }

        /// <summary>参照していたフォントを解放し、生成したメッシュ・マテリアル・オブジェクトを破棄する。</summary>
        public void Dispose()
        {
            // A second Dispose finds tmp null and extraFonts empty and releases nothing.
            if (tmp != null) AppTextRenderFontLibrary.Release(tmp.font);
            foreach (var font in extraFonts) AppTextRenderFontLibrary.Release(font);
            extraFonts.Clear();
            // Only the snapshot copies are destroyed here; submesh meshes belong to TMP, and the
            // static unit quad and unpremultiply material are kept.
            foreach (var snap in snapshots)
                foreach (var mesh in snap.Meshes)
                    if (mesh != null) UnityEngine.Object.Destroy(mesh);
            snapshots.Clear();
            cmd?.Release();
            cmd = null;
            if (material != null) { UnityEngine.Object.Destroy(material); material = null; }
            if (root != null) { UnityEngine.Object.Destroy(root); root = null; }
            tmp = null;
        }
    }
}
