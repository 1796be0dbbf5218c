/*
 * Composites the layer tree into the master render texture once per frame and then draws the
 * mapper's quads into each mapped screen's texture. LateUpdate first bakes the tree bottom-up:
 * each leaf layer draws its content into its own texture, and each group draws its children's
 * textures into its own. It then draws the root nodes' textures into master. Every pass reuses one
 * CommandBuffer, which is cleared, filled and executed at once. Optional effect chains run through
 * two shared scratch textures. Meshes are rented from a pool whose cursor resets each frame, and
 * clipping goes through UI/Default's ClipRect with the UNITY_UI_CLIP_RECT keyword.
 */
using System.Collections.Generic;
using SymeVex.Mapper;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.Layer
{
    // レイヤーの TOP チェイン合成。
    // 各レイヤーは自分の RT にベイクし、ミックスマテリアルで描画順に master へ累積させる。
    // マスクは UI/Default の ClipRect で再現する。
    public class LayerCompositor : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are looked up once and shared by every material property block write
        /// below.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ClipRectId = Shader.PropertyToID("_ClipRect");
        private static readonly int SoftnessXId = Shader.PropertyToID("_UIMaskSoftnessX");
        private static readonly int SoftnessYId = Shader.PropertyToID("_UIMaskSoftnessY");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SrcPremultipliedId = Shader.PropertyToID("_SrcPremultiplied");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        // クリップ無効を表す既定矩形
        private static readonly Vector4 NoClipRect = new Vector4(-1e8f, -1e8f, 1e8f, 1e8f);

        // 描画は透視投影。視野角 60° で、視点から作業面までの距離を
        // height / (2·tan30°) に取り、1 単位 = 1 ピクセルになるようにする。
        // near / far は height / (2·100·tan30°) 倍に拡大する。
        private const float CameraFovDeg = 60f;
        /// <summary>
        /// Used only as the reference distance for scaling near and far. For height 1080: tan30° ≈
        /// 0.577, so dist ≈ 935.3 and distRatio ≈ 9.35, which makes near ≈ 2.81 and far ≈ 9353.
        /// </summary>
        private const float CameraPlaneDistance = 100f;
        private const float CameraNearWorld = 0.3f;
        private const float CameraFarWorld = 1000f;

        [SerializeField] private LayerStructureManager layerStructureManager;
        [SerializeField] private MasterOutput masterOutput;
        [SerializeField] private Shader upscaleShader;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static LayerCompositor instance;

        // false なら合成経路を使わず、旧経路（カメラ）で描く
        public bool IsActive => compositorActive;

        // 合成経路を使うかの設定。永続値は旧経路フラグ（legacyLayerRenderEnabled）の反転
        public static bool EnabledPref
        {
            // The getter inverts the stored legacy flag, and the setter writes the inverse and
            // saves the settings straight away.
            get => !Serialize.SystemSettings.Values.legacyLayerRenderEnabled;
            set
            {
                Serialize.SystemSettings.Values.legacyLayerRenderEnabled = !value;
                Serialize.SystemSettings.Save();
            }
        }

        /// <summary>
        /// Chooses which path LateUpdate takes and whether tree updates push the mode to new
        /// layers.
        /// </summary>
        private bool compositorActive;

        private CommandBuffer cmd;
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// Meshes are rented in order through meshPoolCursor and reused from the start each frame,
        /// so the pool grows to the largest number of quads drawn in one frame and never shrinks.
        /// </summary>
        private readonly List<Mesh> meshPool = new List<Mesh>();
        /// <summary>
        /// Every CollectFxManagers call clears and refills this same list, so a caller must finish
        /// with the result before anything calls CollectFxManagers again.
        /// </summary>
        private readonly List<LayerEffectsManager> fxManagerScratch = new List<LayerEffectsManager>();
        /// <summary>
        /// Holds the four transformed corners of the quad being drawn, and QuadInsideClipRect reads
        /// them, so it must be called after they are filled.
        /// </summary>
        private readonly List<Vector3> vertexScratch = new List<Vector3>(4);
        private Material bakeMaterial;
        private int meshPoolCursor;
        /// <summary>
        /// Ping-pong buffers for effect chains, recreated whenever the size of the texture they are
        /// matched to changes.
        /// </summary>
        private RenderTexture fxScratchA;
        private RenderTexture fxScratchB;
        private LayerUpscaler upscaler;
        /// <summary>
        /// Makes sure the missing-upscaler warning is logged only once.
        /// </summary>
        private bool warnedMissingUpscaleShader;
        /// <summary>
        /// Per-quad meshes keyed by quad guid, rebuilt every frame and destroyed by
        /// PruneMapQuadMeshes once their quad no longer appears on any mapped screen.
        /// </summary>
        private readonly Dictionary<string, Mesh> mapQuadMeshes = new Dictionary<string, Mesh>();
        private readonly List<string> deadQuadMeshKeys = new List<string>();
        /// <summary>
        /// Created lazily with one material per shared mix shader, and indexed by the quad's blend
        /// mode.
        /// </summary>
        private List<Material> mapperMaterials;
        private Texture2D testPatternTexture;

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            cmd = new CommandBuffer { name = "LayerCompositor" };
            mpb = new MaterialPropertyBlock();

            // If the shader is missing, the component disables itself before subscribing or
            // applying the mode, so LateUpdate never runs.
            var baseShader = Shader.Find("UI/Default");
            if (baseShader == null)
            {
                Debug.LogError("[LayerCompositor] UI/Default シェーダが見つからないため無効化します（ビルド同梱を確認）");
                enabled = false;
                return;
            }
            bakeMaterial = new Material(baseShader);
            // Turns on the ClipRect path in UI/Default so that _ClipRect and the softness values
            // take effect when baking.
            bakeMaterial.EnableKeyword("UNITY_UI_CLIP_RECT");

            // Without an upscaler, UpscaledContent hands back the content texture unchanged.
            if (upscaleShader != null)
            {
                upscaler = new LayerUpscaler(upscaleShader);
            }

            // レイヤーツリーの更新（レイヤー追加・削除）で新レイヤーを現モードへ同期する
            layerStructureManager.OnUpdateTree
                .Subscribe(_ =>
                {
                    // In legacy mode nothing is pushed here, and SetCompositorEnabled applies the
                    // mode to all layers when it switches.
                    if (compositorActive)
                    {
                        ApplyModeToAllLayers(true);
                    }
                })
                .AddTo(this);

            // Startup applies the persisted preference, which also saves it again through
            // EnabledPref.
            SetCompositorEnabled(EnabledPref);
        }

        // 合成経路と旧経路の切替
        public void SetCompositorEnabled(bool value)
        {
            // Sets the field, persists the choice, switches every layer and then switches the
            // master output.
            compositorActive = value;
            EnabledPref = value;
            ApplyModeToAllLayers(value);
            masterOutput.SetCompositorMode(value);
            Debug.Log($"[LayerCompositor] レイヤー合成経路: {(value ? "Compositor(新)" : "Camera(旧)")}");
        }

        private void ApplyModeToAllLayers(bool value)
        {
            foreach (var node in layerStructureManager.FlattenedLayerTree)
            {
                // Nodes without a layerAbstract are skipped.
                if (node.layerAbstract != null) node.layerAbstract.SetCompositorMode(value);
            }
        }

        private void LateUpdate()
        {
            // In legacy mode the mapping output is still rendered every frame.
            if (!compositorActive)
            {
                RenderMappingOutput();
                return;
            }
            var master = masterOutput.MasterRenderTexture;
            // Without a master texture the whole frame is skipped, including the mapping output.
            if (master == null) return;

            // Rewinds the mesh pool so this frame's draws reuse last frame's meshes.
            meshPoolCursor = 0;

            var roots = layerStructureManager.LayerTree;
            // Baking finishes before any root is drawn, so each OwnedLayerRenderTexture read by
            // DrawNode already holds this frame's content.
            for (int i = 0; i < roots.Count; i++)
            {
                BakeRecursive(roots[i]);
            }

            // メインFX（MasterCameraに付いているEffect）
            var masterFxManagers = CollectFxManagers(masterOutput.MasterCamera);
            // With master effects, the roots are drawn into scratch A and the effect chain then
            // writes the result to master; otherwise they are drawn to master directly.
            var masterFxTarget = (masterFxManagers.Count > 0) ? EnsureFxScratchA(master) : master;

            // 描画順に master へ合成（後のレイヤーほど前面）
            cmd.Clear();
            BeginPass(masterFxTarget);
            for (int i = 0; i < roots.Count; i++)
            {
                // Each node's own transform and mask were already applied while it was baked, so
                // roots are drawn with identity, no clip and zero softness.
                DrawNode(roots[i], Matrix4x4.identity, NoClipRect, Vector2Int.zero);
            }
            Graphics.ExecuteCommandBuffer(cmd);

            if (masterFxManagers.Count > 0)
            {
                ProcessFxChain(masterFxManagers, masterFxTarget, master);
            }

            RenderMappingOutput();
        }

        // マッピング出力：マップ済みスクリーンの RT へクワッドを描く
        private void RenderMappingOutput()
        {
            var mapper = SynapseMapperManager.instance;
            if (mapper == null) return;

            // Runs before drawing so meshes whose quads are gone or unmapped are destroyed first.
            PruneMapQuadMeshes(mapper.Screens);

            var disp = Output.DisplayOutputManager.instance;

            foreach (var screen in mapper.Screens)
            {
                // Screens that are not mapped are skipped entirely, and their quad meshes were
                // already pruned.
                if (!screen.IsMapped) continue;

                if (screen.quads.Count > 0)
                {
                    var target = mapper.MappedRenderTexture(screen);
                    if (target == null) continue;
                    cmd.Clear();
                    BeginPass(target);
                    DrawMapQuads(mapper, screen);
                    Graphics.ExecuteCommandBuffer(cmd);
                }
                else if ((disp != null && disp.IsActive(screen.guid)) || mapper.HasMappedConsumers(screen))
                {
                    // クワッドが無くても出力先が使っている間は RT をクリアして描き出しを続ける
                    var target = mapper.MappedRenderTexture(screen);
                    if (target == null) continue;
                    cmd.Clear();
                    BeginPass(target);
                    Graphics.ExecuteCommandBuffer(cmd);
                }
                else
                {
                    // Releases the screen's texture once nothing draws into it and nothing reads
                    // it.
                    mapper.ReleaseMappedRenderTexture(screen);
                }
            }
        }

        private void DrawMapQuads(SynapseMapperManager mapper, ScreenData screen)
        {
            // If no mix shaders are available yet, the target stays as BeginPass cleared it.
            if (!EnsureMapperMaterials()) return;

            foreach (var quad in screen.quads)
            {
                if (quad == null || !quad.HasValidCorners) continue;

                var sourceTexture = mapper.ResolveSourceTexture(quad.sourceGuid, out bool premultiplied);
                // A test-pattern quad is drawn even without a source texture.
                if (sourceTexture == null && !quad.testPattern) continue;

                // Out-of-range blend modes are clamped: a negative value uses material 0, and a
                // value past the end uses the last material.
                int index = Mathf.Clamp((int)quad.blendMode, 0, mapperMaterials.Count - 1);
                var mesh = GetMapQuadMesh(quad.guid);
                // The mesh is rebuilt from the quad each frame, and a build that produces no
                // vertices is skipped.
                MapQuadMeshBuilder.Build(quad, mesh);
                if (mesh.vertexCount == 0) continue;

                mpb.Clear();
                if (quad.testPattern)
                {
                    // テストパターン: srcRect を UV へ写す
                    mpb.SetTexture(MainTexId, EnsureTestPatternTexture());
                    // Maps UVs as (uv − x) / w per axis. For srcRect (0.25, 0, 0.5, 1) the scale
                    // is (2, 1) and the offset (−0.5, 0), so uv 0.25 goes to 0 and 0.75 to 1. The
                    // 0.0001 floor avoids dividing by zero.
                    mpb.SetVector(MainTexStId, new Vector4(
                        1f / Mathf.Max(quad.srcRect.z, 0.0001f),
                        1f / Mathf.Max(quad.srcRect.w, 0.0001f),
                        -quad.srcRect.x / Mathf.Max(quad.srcRect.z, 0.0001f),
                        -quad.srcRect.y / Mathf.Max(quad.srcRect.w, 0.0001f)));
                    // The pattern is opaque RGB, so it is flagged as not premultiplied.
                    mpb.SetFloat(SrcPremultipliedId, 0f);
                }
                else
                {
                    mpb.SetTexture(MainTexId, sourceTexture);
                    mpb.SetFloat(SrcPremultipliedId, premultiplied ? 1f : 0f);
                }
                // Opacity goes through the alpha of _Color, with RGB left at white.
                mpb.SetColor(ColorId, new Color(1f, 1f, 1f, quad.opacity));
                cmd.DrawMesh(mesh, Matrix4x4.identity, mapperMaterials[index], 0, 0, mpb);
            }
        }

        private bool EnsureMapperMaterials()
        {
            // Once built, the list is cached and never rebuilt. Until SharedMixShaders has
            // entries, the method returns false and creates nothing.
            if (mapperMaterials != null) return true;
            var shaders = LayerOutputRawImage.SharedMixShaders;
            if (shaders == null || shaders.Count == 0) return false;
            mapperMaterials = new List<Material>(shaders.Count);
            foreach (var sh in shaders) mapperMaterials.Add(new Material(sh));
            return true;
        }

        // テストパターン: 格子＋中心の十字
        private Texture2D EnsureTestPatternTexture()
        {
            if (testPatternTexture != null) return testPatternTexture;
            // The pattern is 1024 square with 3-pixel lines every 128 pixels (columns 0–2, 128–130
            // and so on) and a right/top border at 1021–1023. The centre cross covers 510–514 and
            // takes priority over the grid.
            const int s = 1024;
            var bg = new Color32(38, 38, 38, 255);
            var grid = new Color32(255, 255, 255, 255);
            var cross = new Color32(226, 42, 132, 255);
            testPatternTexture = new Texture2D(s, s, TextureFormat.RGB24, false);
            testPatternTexture.name = "MapperTestPattern";
            var pixels = new Color32[s * s];
            for (int yy = 0; yy < s; yy++)
            {
                for (int xx = 0; xx < s; xx++)
                {
                    // 128 ピクセル間隔の格子と外周・中心線
                    bool gridLine = xx % 128 < 3 || yy % 128 < 3 || xx >= s - 3 || yy >= s - 3;
                    bool crossLine = Mathf.Abs(xx - s / 2) < 3 || Mathf.Abs(yy - s / 2) < 3;
                    pixels[yy * s + xx] = crossLine ? cross : (gridLine ? grid : bg);
                }
            }
            testPatternTexture.SetPixels32(pixels);
            // Uploads the pixels to the GPU, and from then on the texture is reused by every
            // test-pattern quad.
            testPatternTexture.Apply();
            return testPatternTexture;
        }

        private Mesh GetMapQuadMesh(string quadGuid)
        {
            // The null check also catches meshes that Unity has destroyed, which are then
            // recreated under the same key.
            if (mapQuadMeshes.TryGetValue(quadGuid, out var mesh) && mesh != null)
                return mesh;
            mesh = new Mesh();
            mesh.name = "MapQuadMesh";
            mesh.MarkDynamic();
            mapQuadMeshes[quadGuid] = mesh;
            return mesh;
        }

        private void PruneMapQuadMeshes(IReadOnlyList<ScreenData> screens)
        {
            if (mapQuadMeshes.Count == 0) return;

            deadQuadMeshKeys.Clear();
            foreach (var key in mapQuadMeshes.Keys)
            {
                bool alive = false;
                foreach (var screen in screens)
                {
                    if (!screen.IsMapped) continue;
                    foreach (var quad in screen.quads)
                    {
                        // A mesh stays alive only if its guid belongs to a non-null quad on a
                        // mapped screen.
                        if (quad == null || quad.guid != key) continue;
                        alive = true;
                        break;
                    }
                    if (alive) break;
                }
                if (!alive) deadQuadMeshKeys.Add(key);
            }

            // Dead keys are gathered first and removed afterwards, because the dictionary cannot
            // be modified while its keys are being enumerated.
            foreach (var key in deadQuadMeshKeys)
            {
                Destroy(mapQuadMeshes[key]);
                mapQuadMeshes.Remove(key);
            }
        }

        private void BakeRecursive(LayerAbstract node)
        {
            if (node == null) return;
            // Children are baked before their group (post-order), so BakeGroup reads up-to-date
            // child textures.
            if (node.TryGetChildren(out var children))
            {
                foreach (var child in children) BakeRecursive(child);
                BakeGroup(node, children);
            }
            else if (node is Layer layer)
            {
                BakeLayer(layer);
            }
        }

        private List<LayerEffectsManager> CollectFxManagers(Camera fxCamera)
        {
            fxManagerScratch.Clear();
            if (fxCamera != null)
            {
                // Components come back in their order on the camera, and that order is the order
                // in which the effect chain is applied.
                fxCamera.GetComponents(fxManagerScratch);
                // Disabled or inactive effect managers are dropped from the chain.
                fxManagerScratch.RemoveAll(m => !m.isActiveAndEnabled);
            }
            return fxManagerScratch;
        }

        /// <summary>
        /// FX チェーンを順に適用する。中間は source と scratch の ping-pong で、
        /// 最後の FX が destination へ出力する。
        /// </summary>
        private void ProcessFxChain(List<LayerEffectsManager> managers, RenderTexture source, RenderTexture destination)
        {
            var src = source;
            // Requires at least one manager, which every caller checks. With three managers
            // starting from scratch A: A→B, B→A, then A→destination. With a single manager the
            // loop is skipped and it goes straight from source to destination.
            for (int i = 0; i < managers.Count - 1; i++)
            {
                // Scratch textures are matched to the size of the final destination.
                var dst = (src == fxScratchA) ? EnsureFxScratchB(destination) : EnsureFxScratchA(destination);
                managers[i].Process(src, dst);
                src = dst;
            }
            managers[managers.Count - 1].Process(src, destination);
        }

        // このレイヤー単体の出力。ContentRenderTexture を（必要ならアップスケールして）
        // OwnedLayerRenderTexture へ描く
        private void BakeLayer(Layer layer)
        {
            var target = layer.OwnedLayerRenderTexture;
            var source = layer.ContentRenderTexture;
            // If either texture is missing, nothing is drawn and the target keeps its previous
            // contents.
            if (target == null || source == null) return;

            var canvasFxManagers = CollectFxManagers(layer.GetFxCamera());
            var fxTarget = (canvasFxManagers.Count > 0) ? EnsureFxScratchA(target) : target;

            cmd.Clear();
            var contentQuad = layer.ContentQuadSize(target.width, target.height);
            // The upscaler's commands are recorded into cmd before BeginPass, so they run ahead of
            // the bake draw within the same buffer, and BeginPass then rebinds the bake target.
            var drawImage = UpscaledContent(layer, source, contentQuad, target);
            BeginPass(fxTarget);
            var softness = layer.currentRectMaskSoftness.Value;
            // Clipping is dropped only when there is no softness, no padding and the transform is
            // planar. For example, a 1920×1080 target with padding (10, 0, 0, 0) gets the clip
            // (−950, −540, 960, 540).
            var clip = (softness == Vector2Int.zero && layer.currentRectMaskPadding.Value == Vector4.zero
                        && IsPlanarTransform(layer))
                ? NoClipRect : MaskClipRect(layer, target);
            DrawQuad(drawImage, contentQuad, LayerTrs(layer), bakeMaterial, clip, softness);
            Graphics.ExecuteCommandBuffer(cmd);
            // Rented upscale textures are handed back only after the buffer that uses them has
            // executed.
            upscaler?.ReleaseRented();

            if (canvasFxManagers.Count > 0)
            {
                ProcessFxChain(canvasFxManagers, fxTarget, target);
            }
        }

        /// <summary>
        /// 描画すべきコンテンツのテクスチャを返す。upscaler が無ければ元の RT をそのまま返す。
        /// </summary>
        private Texture UpscaledContent(Layer layer, RenderTexture contentRT, Vector2 quad, RenderTexture bakeTarget)
        {
            if (upscaler == null)
            {
                // The warning is given only when a non-zero upscale method is configured.
                if (!warnedMissingUpscaleShader && Serialize.SystemSettings.Values.layerUpscaleMethod != 0)
                {
                    warnedMissingUpscaleShader = true;
                    Debug.LogWarning("[LayerCompositor] upscaleShader が未配線のため、Upscaling 設定に関わらずバイリニアで描きます（MainScene の LayerCompositor に LayerUpscale を割り当ててください）");
                }
                return contentRT;
            }
            var scale = layer.currentCanvasScale.Value;
            // For a 1920×1080 content quad at canvas scale (0.5, 0.5), the display size is
            // 960×540.
            var displaySize = new Vector2(quad.x * scale.x, quad.y * scale.y);
            var targetSize = new Vector2Int(bakeTarget.width, bakeTarget.height);
            return upscaler.Record(cmd, contentRT, displaySize, targetSize);
        }

        // レイヤーグループ（フォルダ）の出力：子要素を描画順に自分の RT へ合成し、
        // 自分の Effect FX・Transform・マスクを適用する
        private void BakeGroup(LayerAbstract group, List<LayerAbstract> children)
        {
            var target = group.OwnedLayerRenderTexture;
            if (target == null) return;

            var fxManagers = CollectFxManagers(group.GetFxCamera());
            var fxTarget = (fxManagers.Count > 0) ? EnsureFxScratchA(target) : target;

            cmd.Clear();
            BeginPass(fxTarget);
            var groupTrs = LayerTrs(group);
            // The group's mask is always computed here, and DrawQuad still drops it for a child
            // whose quad lies fully inside it with zero softness.
            var groupClipRect = MaskClipRect(group, target);
            var groupSoftness = group.currentRectMaskSoftness.Value;
            foreach (var child in children)
            {
                // The group's transform, mask and softness are applied to each child's quad as it
                // is drawn, so the group's texture already holds them when its parent draws it
                // with another matrix.
                DrawNode(child, groupTrs, groupClipRect, groupSoftness);
            }
            Graphics.ExecuteCommandBuffer(cmd);

            if (fxManagers.Count > 0)
            {
                ProcessFxChain(fxManagers, fxTarget, target);
            }
        }

        // ノードの RT をミックスマテリアルでクワッド描画する
        private void DrawNode(LayerAbstract node, Matrix4x4 outerMatrix, Vector4 clipRect, Vector2Int softness)
        {
            if (node == null) return;
            var material = node.CurrentMixMaterial;
            var source = node.OwnedLayerRenderTexture;
            if (material == null || source == null) return;
            // The quad is the source texture's full pixel size, so one unit equals one pixel of
            // the source.
            DrawQuad(source, new Vector2(source.width, source.height), outerMatrix, material, clipRect, softness);
        }

        private void BeginPass(RenderTexture target)
        {
            cmd.SetRenderTarget(target);
            // Clears colour and depth to transparent black, so every pass starts from an empty
            // target.
            cmd.ClearRenderTarget(true, true, Color.clear);
            BuildViewProjection(target.width, target.height, out var view, out var proj);
            cmd.SetViewProjectionMatrices(view, proj);
        }

        private static void BuildViewProjection(int width, int height, out Matrix4x4 view, out Matrix4x4 proj)
        {
            var halfTan = Mathf.Tan(CameraFovDeg * 0.5f * Mathf.Deg2Rad);
            // Puts the z = 0 plane at the distance where the view spans exactly the target's
            // height in units, so one unit equals one pixel.
            var dist = height * 0.5f / halfTan;
            var distRatio = height / (2f * CameraPlaneDistance * halfTan);
            // The scene is moved by dist along z and z is negated, so the z = 0 plane sits dist in
            // front of a camera looking down −z.
            view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Translate(new Vector3(0f, 0f, dist));
            var rawProj = Matrix4x4.Perspective(CameraFovDeg, (float)width / height,
                CameraNearWorld * distRatio, CameraFarWorld * distRatio);
            proj = GL.GetGPUProjectionMatrix(rawProj, false);
        }

        // 自分の RT の境界からパディングを除いたクリップ矩形
        private static Vector4 MaskClipRect(LayerAbstract node, RenderTexture target)
        {
            var p = node.currentRectMaskPadding.Value;
            float halfW = target.width * 0.5f;
            float halfH = target.height * 0.5f;
            // Padding is read as x = left, y = bottom, z = right, w = top, in pixels around the
            // centre of the texture.
            return new Vector4(-halfW + p.x, -halfH + p.y, halfW - p.z, halfH - p.w);
        }

        // Z 位置が 0 で X/Y 回転が無い平面のトランスフォームか
        private static bool IsPlanarTransform(LayerAbstract node)
        {
            var pos = node.currentCanvasPos.Value;
            var rot = node.currentCanvasRot.Value;
            // DeltaAngle treats equivalent angles such as 360° or −360° as zero rotation.
            return Mathf.Approximately(pos.z, 0f)
                && Mathf.Approximately(Mathf.DeltaAngle(0f, rot.x), 0f)
                && Mathf.Approximately(Mathf.DeltaAngle(0f, rot.y), 0f);
        }

        private static Matrix4x4 LayerTrs(LayerAbstract node)
        {
            var scale = node.currentCanvasScale.Value;
            // Z scale is fixed at 1 because the quads are flat.
            return Matrix4x4.TRS(node.currentCanvasPos.Value, Quaternion.Euler(node.currentCanvasRot.Value), new Vector3(scale.x, scale.y, 1f));
        }

        // 変換済みの四隅でクワッドを描く
        private void DrawQuad(Texture source, Vector2 size, Matrix4x4 trs, Material material, Vector4 clipRect, Vector2Int softness)
        {
            // A mesh is not handed out again until LateUpdate rewinds the cursor, so several quads
            // in one buffer each keep their own vertices.
            var mesh = RentMesh();

            float halfW = size.x * 0.5f;
            float halfH = size.y * 0.5f;
            vertexScratch.Clear();
            // This corner order matches the fixed UVs set in RentMesh: (0,0), (1,0), (0,1), (1,1).
            vertexScratch.Add(trs.MultiplyPoint3x4(new Vector3(-halfW, -halfH, 0f))); // v0 左下
            vertexScratch.Add(trs.MultiplyPoint3x4(new Vector3(halfW, -halfH, 0f)));  // v1 右下
            vertexScratch.Add(trs.MultiplyPoint3x4(new Vector3(-halfW, halfH, 0f)));  // v2 左上
            vertexScratch.Add(trs.MultiplyPoint3x4(new Vector3(halfW, halfH, 0f)));   // v3 右上
            mesh.SetVertices(vertexScratch);

            // ハードエッジでクリップ矩形に収まる四辺形はクリップしない
            if (softness == Vector2Int.zero && QuadInsideClipRect(clipRect))
            {
                clipRect = NoClipRect;
            }

            mpb.Clear();
            mpb.SetTexture(MainTexId, source);
            mpb.SetVector(ClipRectId, clipRect);
            mpb.SetFloat(SoftnessXId, softness.x);
            mpb.SetFloat(SoftnessYId, softness.y);
            // The identity model matrix is used because the vertices were already transformed by
            // trs.
            cmd.DrawMesh(mesh, Matrix4x4.identity, material, 0, 0, mpb);
        }

        private bool QuadInsideClipRect(Vector4 clipRect)
        {
            for (int i = 0; i < vertexScratch.Count; i++)
            {
                var v = vertexScratch[i];
                // A tolerance of 0.001 keeps corners that lie exactly on the edge, give or take
                // float error, counted as inside.
                if (v.x < clipRect.x - 0.001f || v.y < clipRect.y - 0.001f
                    || v.x > clipRect.z + 0.001f || v.y > clipRect.w + 0.001f)
                {
                    return false;
                }
            }
            return true;
        }

        private Mesh RentMesh()
        {
            if (meshPoolCursor < meshPool.Count) return meshPool[meshPoolCursor++];

            var mesh = new Mesh();
            mesh.name = "LayerCompositorQuad";
            mesh.MarkDynamic();
            // UV・色・三角形は固定で、頂点だけを描画ごとに更新する
            mesh.SetVertices(new List<Vector3> { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            mesh.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
            // Two triangles, (0,2,1) and (2,3,1), cover the quad using the corner order written by
            // DrawQuad.
            mesh.SetTriangles(new List<int> { 0, 2, 1, 2, 3, 1 }, 0);
            meshPool.Add(mesh);
            meshPoolCursor++;
            return mesh;
        }

        private RenderTexture EnsureFxScratchA(RenderTexture reference)
        {
            fxScratchA = EnsureScratch(fxScratchA, reference, "LayerCompositorFxScratchA");
            return fxScratchA;
        }

        private RenderTexture EnsureFxScratchB(RenderTexture reference)
        {
            fxScratchB = EnsureScratch(fxScratchB, reference, "LayerCompositorFxScratchB");
            return fxScratchB;
        }

        private static RenderTexture EnsureScratch(RenderTexture current, RenderTexture reference, string name)
        {
            // The existing texture is kept only when its width and height both match the
            // reference; otherwise it is released, destroyed and replaced.
            if (current != null && current.width == reference.width && current.height == reference.height)
            {
                return current;
            }
            if (current != null)
            {
                current.Release();
                Destroy(current);
            }
            // Always an ARGB32 texture with no depth buffer, whatever the reference texture's
            // format.
            var rt = new RenderTexture(reference.width, reference.height, 0, RenderTextureFormat.ARGB32)
            {
                name = name
            };
            rt.Create();
            return rt;
        }

        private void OnDestroy()
        {
            // The static instance is cleared only if it still points at this component.
            if (instance == this) instance = null;
            cmd?.Release();
            if (bakeMaterial != null) Destroy(bakeMaterial);
            upscaler?.Dispose();
            foreach (var mesh in meshPool) Destroy(mesh);
            if (fxScratchA != null) { fxScratchA.Release(); Destroy(fxScratchA); }
            if (fxScratchB != null) { fxScratchB.Release(); Destroy(fxScratchB); }
            foreach (var pair in mapQuadMeshes)
            {
                if (pair.Value != null) Destroy(pair.Value);
            }
            if (mapperMaterials != null)
            {
                foreach (var m in mapperMaterials) Destroy(m);
            }
            if (testPatternTexture != null) Destroy(testPatternTexture);
        }
    }
}
