/*
 * Renders a 3D scene into an offscreen HDR colour texture and a separate depth texture once per
 * frame. Scenes arrive through a growable list of scene input ports that adds an empty port when
 * all are connected and trims spare ports when links are removed. Each frame, Update records one
 * command buffer: it clears the targets, draws the gradient background, sets camera, fog and light
 * globals, then draws every scene's opaque items before its transparent ones. The persisted data
 * object carries the slot count, output size and colour and fog defaults between saves and the
 * input wrappers.
 */
namespace SymeVex.ModularSystemV2
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Render3D;
    using SymeVex.UIToolkit;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.UIElements;

    // 3D draw-list renderer. Dynamic SceneData ports are batched with MaterialPropertyBlocks.
    [NodeCategory("3D", "Render", "Draw-list renderer → HDR RT", 0, "Render3D")]
    public class RenderModule : Module
    {
        /// <summary>
        /// MaxSlots caps how many scene ports exist; MaxLights is the length of the light arrays,
        /// which are always uploaded at full length with unused entries padded.
        /// </summary>
        private const int MaxSlots = 16;
        private const int MaxLights = 8;
        /// <summary>
        /// 1023 is the per-call instance limit of DrawMeshInstanced, so longer lists are split;
        /// 2500 instances become calls of 1023, 1023 and 454 starting at 0, 1023 and 2046.
        /// </summary>
        private const int ChunkSize = 1023;

        private static readonly int InstanceColorId = Shader.PropertyToID("_InstanceColor");
        private static readonly int InstanceTimeOffsetId = Shader.PropertyToID("_InstanceTimeOffset");
        private static readonly int InstanceIndexId = Shader.PropertyToID("_InstanceIndex");
        private static readonly int AmbientId = Shader.PropertyToID("_SR_Ambient");
        private static readonly int CameraPosId = Shader.PropertyToID("_SR_CameraPos");
        private static readonly int CameraRightId = Shader.PropertyToID("_SR_CameraRight");
        private static readonly int CameraUpId = Shader.PropertyToID("_SR_CameraUp");
        private static readonly int LightCountId = Shader.PropertyToID("_SR_LightCount");
        private static readonly int LightPosId = Shader.PropertyToID("_SR_LightPos");
        private static readonly int LightDirId = Shader.PropertyToID("_SR_LightDir");
        private static readonly int LightColorId = Shader.PropertyToID("_SR_LightColor");
        private static readonly int LightParamsId = Shader.PropertyToID("_SR_LightParams");
        private static readonly int FogColorId = Shader.PropertyToID("_SR_FogColor");
        private static readonly int FogParamsId = Shader.PropertyToID("_SR_FogParams");
        private static readonly int CookieTexId = Shader.PropertyToID("_SR_CookieTex");
        private static readonly int CookieMatrixId = Shader.PropertyToID("_SR_CookieMatrix");
        private static readonly int BgTopId = Shader.PropertyToID("_TopColor");
        private static readonly int BgBottomId = Shader.PropertyToID("_BottomColor");

        [InputPort("Camera", "Camera")] public CameraDataInput cameraInput = new CameraDataInput();
        [InputPort("BG", "Background", 1)] public ColorInput backgroundInput = new ColorInput(true);
        [InputPort("BG Top", "BackgroundTop", 2)]
        public ColorInput backgroundTopInput = new ColorInput(true);
        [InputPort("Ambient", "Ambient", 3)] public ColorInput ambientInput = new ColorInput(true);
        [InputPort("Fog St", "Fog Start", 4)] public FloatInput fogStartInput = new FloatInput(true);
        [InputPort("Fog End", "Fog End", 5)] public FloatInput fogEndInput = new FloatInput(true);

        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderOutput = new RenderTextureOutput();

        [OutputPort("Depth", "Depth Texture", 1)]
        public RenderTextureOutput depthOutput = new RenderTextureOutput();

        /// <summary>
        /// List order sets the port labels and the order in which scenes and their lights are read
        /// each frame.
        /// </summary>
        private readonly List<DynamicPort<SceneDataInput>> sceneSlots = new List<DynamicPort<SceneDataInput>>();
        private readonly Vector4[] lightPos = new Vector4[MaxLights];
        private readonly Vector4[] lightDir = new Vector4[MaxLights];
        private readonly Vector4[] lightColor = new Vector4[MaxLights];
        private readonly Vector4[] lightParams = new Vector4[MaxLights];
        /// <summary>
        /// Scratch buffers reused for every chunk so drawing allocates no new arrays per frame.
        /// </summary>
        private readonly Matrix4x4[] chunkMatrices = new Matrix4x4[ChunkSize];
        private readonly Vector4[] chunkColors = new Vector4[ChunkSize];
        private readonly float[] chunkTimeOffsets = new float[ChunkSize];
        private readonly float[] chunkInstanceIndices = new float[ChunkSize];

        [Serializable]
        public class RenderModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Number of scene ports rebuilt on load; InitCustomUI falls back to one when this is
            /// not positive, and RefreshFromData clamps it to 1 to MaxSlots.
            /// </summary>
            public int sceneSlotCount = 1;
            public int width = 1920;
            public int height = 1080;
            public Color background = new Color(0.05f, 0.06f, 0.10f);
            public Color backgroundTop = new Color(0.12f, 0.10f, 0.18f);
            public Color ambient = new Color(0.08f, 0.08f, 0.10f);
            public float fogStart = 40f;
            public float fogEnd = 150f;
        }

        [SerializeField] private RenderModuleData renderData;

        private RenderTexture colorRT;
        private RenderTexture depthRT;
        private CommandBuffer cmd;
        private MaterialPropertyBlock propertyBlock;
        private Material backgroundMaterial;

        private VisualElement previewContainer;

        /// <summary>
        /// Together these make the draw log fire on the first frame and again only when the frame
        /// switches between drawing something and drawing nothing.
        /// </summary>
        private bool wasDrawing;
        private bool loggedOnce;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            renderData = new RenderModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return renderData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            // On a successful cast the base moduleData is pointed at the same object, so both
            // views share one instance before the values are pushed into the input wrappers.
            if (PolymorphicModuleData.TryCast<RenderModuleData>(baseData, rawJson, out var castData))
            {
                renderData = castData;
                moduleData = renderData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            cmd = new CommandBuffer { name = "SR_Render_" + moduleData.guidStr };

            propertyBlock = new MaterialPropertyBlock();

            Shader bgShader = Shader.Find("SymeVex/SRBackground");
            if (bgShader != null) backgroundMaterial = new Material(bgShader);

            // Size is clamped to 8..8192 per side, so a stored width of 0 gives an 8-pixel-wide
            // texture and 10000 gives 8192.
            int w = Mathf.Clamp(renderData.width, 8, 8192);
            int h = Mathf.Clamp(renderData.height, 8, 8192);
            // The colour target is half-float with no depth bits, and depth goes to its own 24-bit
            // texture so it can be published as a second output.
            colorRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf)
            {
                name = "SR_RenderOut_" + moduleData.guidStr,
            };
            colorRT.Create();
            depthRT = new RenderTexture(w, h, 24, RenderTextureFormat.Depth)
            {
                name = "SR_RenderDepth_" + moduleData.guidStr,
            };
            depthRT.Create();

            ApplyDataToWrappers();
            // Outputs are sent once here; Update re-renders into these same textures, so
            // downstream nodes keep one reference.
            renderOutput.OnNext(colorRT);
            depthOutput.OnNext(depthRT);
        }

        private void ApplyDataToWrappers()
        {
            // Guard for calls made before data has been loaded or initialised.
            if (renderData == null) return;
            backgroundInput.Value = renderData.background;
            backgroundTopInput.Value = renderData.backgroundTop;
            ambientInput.Value = renderData.ambient;
            fogStartInput.Value = renderData.fogStart;
            fogEndInput.Value = renderData.fogEnd;
        }

        /// <summary>
        /// Creates slots up to the requested index, never past MaxSlots, and returns null when the
        /// index is negative or still out of range.
        /// </summary>
        public Port GetSceneSlotPort(int index)
        {
            while (sceneSlots.Count <= index && sceneSlots.Count < MaxSlots) AddSceneSlot();
            if (index < 0 || index >= sceneSlots.Count) return null;
            return sceneSlots[index].Wrapper?.Port;
        }

        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);

            GeneratedNode.InitDynamicPortContainers();

            // A null renderData makes the lifted comparison false, so the node starts with one
            // scene port.
            int initial = renderData?.sceneSlotCount > 0 ? renderData.sceneSlotCount : 1;
            for (int i = 0; i < initial; i++) AddSceneSlot();
        }

        private DynamicPort<SceneDataInput> AddSceneSlot()
        {
            if (sceneSlots.Count >= MaxSlots) return null;

            // The port id keeps this creation index, while RemoveSceneSlot later renumbers only
            // the visible label.
            int idx = sceneSlots.Count;
            var slot = new DynamicPort<SceneDataInput>(
                    $"Scene {idx + 1}",
                    $"scene_{idx}",
                    PortDirection.Input);

            slot.OnConnected += OnSlotConnected;
            slot.OnDisconnected += OnSlotDisconnected;

            sceneSlots.Add(slot);
            GeneratedNode.AddDynamicPortRow(slot.Row);
            // Asks the edge manager, if one exists, to pick up the new port so links to it are
            // tracked.
            EdgeManager.instance?.RefreshPortSubscriptions();

            return slot;
        }

        private void OnSlotConnected(DynamicPort<SceneDataInput> slot) { EnsureEmptySlot(); }
        private void OnSlotDisconnected(DynamicPort<SceneDataInput> slot) { CompactSlots(); }

        /// <summary>
        /// Adds one trailing free port when every port is linked, so a new scene can always be
        /// connected until MaxSlots is reached.
        /// </summary>
        private void EnsureEmptySlot()
        {
            bool allConnected = sceneSlots.All(p => p.IsConnected);
            if (allConnected && sceneSlots.Count < MaxSlots) AddSceneSlot();
        }

        /// <summary>
        /// Drops trailing ports while the last two are both unlinked; with linked, free, free it
        /// removes one port and leaves linked, free.
        /// </summary>
        private void CompactSlots()
        {
            while (sceneSlots.Count > 1)
            {
                var last = sceneSlots[sceneSlots.Count - 1];
                var prev = sceneSlots[sceneSlots.Count - 2];
                if (last.IsConnected || prev.IsConnected) break;
                RemoveSceneSlot(sceneSlots.Count - 1);
            }
            EnsureEmptySlot();
        }

        private void RemoveSceneSlot(int index)
        {
            if (index < 0 || index >= sceneSlots.Count) return;
            var slot = sceneSlots[index];
            slot.OnConnected -= OnSlotConnected;
            slot.OnDisconnected -= OnSlotDisconnected;
            // The port's row is removed from the node and its events unhooked before disposal, so
            // a disposed port cannot raise the slot handlers.
            GeneratedNode.RemoveDynamicPortRow(slot.Row);
            sceneSlots.RemoveAt(index);
            slot.Dispose();

            // Labels are renumbered to stay contiguous after a removal in the middle.
            for (int i = 0; i < sceneSlots.Count; i++)
                sceneSlots[i].SetLabel($"Scene {i + 1}");
        }

        private void Update()
        {
            // Nothing is rendered until SetupEvent has created the targets and the command buffer.
            if (colorRT == null || cmd == null) return;

            CameraData cam = cameraInput.Value;
            if (!cam.IsValid) cam = CameraData.Default;

            // Aspect comes from the output texture, e.g. 1920 by 1080 gives about 1.78.
            float aspect = colorRT.width / (float)colorRT.height;
            Matrix4x4 view = cam.GetViewMatrix();
            // renderIntoTexture adapts the projection to the platform's depth range and texture
            // orientation.
            Matrix4x4 proj = GL.GetGPUProjectionMatrix(cam.GetProjectionMatrix(aspect), renderIntoTexture: true);

            cmd.Clear();
            cmd.SetRenderTarget(colorRT.colorBuffer, depthRT.depthBuffer);
            // Depth is cleared to the far plane, given as 1 on every platform because the engine
            // remaps it for reversed-Z; clearing to the wrong end would make every depth test fail.
            cmd.ClearRenderTarget(true, true, backgroundInput.Value, 1f);

            // The background quad is recorded before the camera view and projection are set on the
            // buffer, and it is skipped if its shader was not found at setup.
            if (backgroundMaterial != null)
            {
                backgroundMaterial.SetColor(BgTopId, backgroundTopInput.Value);
                backgroundMaterial.SetColor(BgBottomId, backgroundInput.Value);
                cmd.DrawMesh(BuiltinMeshUtil.Get("Quad.fbx", PrimitiveType.Quad),
                             Matrix4x4.identity, backgroundMaterial, 0, 0);
            }

            cmd.SetViewProjectionMatrices(view, proj);

            bool invert = GL.invertCulling;
            // On platforms where UVs start at the top, rendering into a texture flips the image
            // vertically, which reverses triangle winding, so culling is inverted to match.
            cmd.SetInvertCulling(invert ^ (SystemInfo.graphicsUVStartsAtTop));

            cmd.SetGlobalVector(CameraPosId, cam.Position);
            cmd.SetGlobalVector(CameraRightId, cam.Rotation * Vector3.right);
            cmd.SetGlobalVector(CameraUpId, cam.Rotation * Vector3.up);

            // Fog colour is the midpoint of the bottom and top background colours.
            Color fogC = Color.Lerp(backgroundInput.Value, backgroundTopInput.Value, 0.5f);
            cmd.SetGlobalVector(FogColorId, fogC);
            float fs = Mathf.Max(0f, fogStartInput.Value);
            // The end is kept at least one unit past the raw start; start 40 with end 30 gives fog
            // from 40 to 41.
            float fe = Mathf.Max(fogStartInput.Value + 1f, fogEndInput.Value);
            cmd.SetGlobalVector(FogParamsId, new Vector4(fs, fe, 0f, 0f));

            SetLightUniforms(cam);

            int totalDrawn = 0;
            // Pass 0 draws opaque items and pass 1 transparent ones, so transparent geometry from
            // every scene is drawn after all opaque geometry.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var slotPort in sceneSlots)
                {
                    var data = slotPort.Wrapper?.Value;
                    if (data == null) continue;
                    foreach (var item in data.Items)
                    {
                        // An item counts as transparent when its material's render queue is at or
                        // above the Transparent queue; a null material puts it in pass 0, where
                        // DrawItemChunked then skips it.
                        bool isTransparent = item?.Material != null && item.Material.renderQueue >= (int)RenderQueue.Transparent;
                        if ((isTransparent ? 1 : 0) != pass) continue;
                        totalDrawn += DrawItemChunked(item);
                    }
                }
            }

            // Restores the earlier culling setting so the inversion does not carry into later
            // rendering.
            cmd.SetInvertCulling(invert);

            // The recorded buffer runs right away, within this Update.
            Graphics.ExecuteCommandBuffer(cmd);

            if (NodePreviewUI.ShouldTick(this))
                NodePreviewUI.SetTexture(previewContainer, colorRT);

            bool nowDrawing = totalDrawn > 0;
            if (nowDrawing != wasDrawing || !loggedOnce)
            {
                wasDrawing = nowDrawing;
                loggedOnce = true;
                Debug.Log($"[Render3D] instances={totalDrawn} cam={cam.Position} fov={cam.Fov}");
            }
        }

        /// <summary>
        /// Gathers lights from all scenes in slot order into the fixed arrays, sets the cookie
        /// globals for at most one spot light, and uploads the arrays, the light count and the
        /// ambient colour.
        /// </summary>
        private void SetLightUniforms(CameraData cam)
        {
            int count = 0;
            bool cookieUsed = false;

            foreach (var slotPort in sceneSlots)
            {
                var data = slotPort.Wrapper?.Value;
                if (data == null) continue;
                foreach (var light in data.Lights)
                {
                    // This exits only the current scene's loop, but once eight lights are stored
                    // every later scene also exits at once, so extra lights are dropped.
                    if (count >= MaxLights) break;
                    // A near-zero direction falls back to world forward so normalising never
                    // divides by zero.
                    Vector3 dir = light.Direction.sqrMagnitude > 1e-4f
                        ? light.Direction.normalized : Vector3.forward;
                    lightDir[count] = new Vector4(dir.x, dir.y, dir.z, 0f);

                    float cookieEnabled = 0f;
                    Color finalColor;

                    switch (light.Kind)
                    {
                        case LightKind.Directional:
                            // The w component marks the light type: 0 means xyz holds a direction,
                            // 1 a point position, 2 a spot position.
                            lightPos[count] = new Vector4(dir.x, dir.y, dir.z, 0f);
                            break;
                        case LightKind.Spot:
                            lightPos[count] = new Vector4(light.Position.x, light.Position.y, light.Position.z, 2f);
                            // Only the first spot light with a cookie texture gets one; later
                            // cookies are ignored and their cookie flag stays 0.
                            if (!cookieUsed && light.Cookie != null)
                            {
                                cookieUsed = true;
                                cookieEnabled = 1f;
                                // The Z flip turns the light's look-along-+Z frame into the
                                // -Z-forward view space that Matrix4x4.Perspective expects.
                                Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(light.Position, Quaternion.LookRotation(dir), Vector3.one).inverse;
                                Matrix4x4 proj = Matrix4x4.Perspective(Mathf.Clamp(light.SpotAngle, 1f, 179f), 1f, 0.1f, Mathf.Max(0.2f, light.Range));
                                // Bias maps clip space from -1..1 to 0..1 so the shader can sample
                                // the cookie texture with the result.
                                Matrix4x4 bias = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f));
                                cmd.SetGlobalTexture(CookieTexId, light.Cookie);
                                cmd.SetGlobalMatrix(CookieMatrixId, bias * proj * view);
                            }
                            break;
                        default:
                            lightPos[count] = new Vector4(light.Position.x, light.Position.y, light.Position.z, 1f);
                            break;
                    }

                    // Intensity scales the colour and alpha is forced to 1.
                    finalColor = light.Color * light.Intensity;
                    lightColor[count] = new Vector4(finalColor.r, finalColor.g, finalColor.b, 1f);
                    lightParams[count] = new Vector4(
                        light.Range,
                        Mathf.Cos(Mathf.Clamp(light.SpotAngle, 1f, 179f) * 0.5f * Mathf.Deg2Rad),
                        cookieEnabled, 0f);
                    count++;
                }
            }

            // With no lights a single white directional light along the camera's forward axis is
            // used, so scenes are never fully unlit.
            if (count == 0)
            {
                Vector3 fwd = cam.Rotation * Vector3.forward;
                lightPos[0] = new Vector4(fwd.x, fwd.y, fwd.z, 0f);
                lightColor[0] = new Vector4(1f, 1f, 1f, 1f);
                lightParams[0] = new Vector4(1f, 0f, 0f, 0f);
                count = 1;
            }

            // Unused entries are padded with zero colour and a forward direction so the uploaded
            // arrays stay fully defined.
            for (int i = count; i < MaxLights; i++)
            {
                lightPos[i] = Vector4.zero;
                lightDir[i] = new Vector4(0f, 0f, 1f, 0f);
                lightColor[i] = Vector4.zero;
                lightParams[i] = new Vector4(1f, 0f, 0f, 0f);
            }

            cmd.SetGlobalInt(LightCountId, count);
            cmd.SetGlobalVectorArray(LightPosId, lightPos);
            cmd.SetGlobalVectorArray(LightDirId, lightDir);
            cmd.SetGlobalVectorArray(LightColorId, lightColor);
            cmd.SetGlobalVectorArray(LightParamsId, lightParams);
            cmd.SetGlobalVector(AmbientId, ambientInput.Value);
        }

        /// <summary>
        /// Draws one item in chunks of at most ChunkSize and returns the instance count it
        /// submitted, or 0 when the item is skipped.
        /// </summary>
        private int DrawItemChunked(DrawItem item)
        {
            if (item == null || item.Count <= 0) return 0;
            if (item.Mesh == null || item.Material == null) return 0;
            // The whole item is skipped when it has fewer matrices than Count.
            if (item.Matrices == null || item.Matrices.Length < item.Count) return 0;

            for (int i = 0; i < item.Count; i += ChunkSize)
            {
                int chunk = Mathf.Min(ChunkSize, item.Count - i);
                Array.Copy(item.Matrices, i, chunkMatrices, 0, chunk);

                propertyBlock.Clear();

                // Colours are used only when they cover the whole chunk; otherwise every instance
                // in it gets white.
                if (item.Colors != null && item.Colors.Length >= i + chunk)
                    Array.Copy(item.Colors, i, chunkColors, 0, chunk);
                else
                    for (int c = 0; c < chunk; c++) chunkColors[c] = Vector4.one;
                propertyBlock.SetVectorArray(InstanceColorId, chunkColors);

                // Time offsets follow the same rule, falling back to zero for the chunk.
                if (item.TimeOffset != null && item.TimeOffset.Length >= i + chunk)
                    Array.Copy(item.TimeOffset, i, chunkTimeOffsets, 0, chunk);
                else
                    Array.Clear(chunkTimeOffsets, 0, chunk);
                propertyBlock.SetFloatArray(InstanceTimeOffsetId, chunkTimeOffsets);

                // Indices are global across chunks, so the first instance of the second chunk gets
                // 1023, not 0.
                for (int c = 0; c < chunk; c++) chunkInstanceIndices[c] = i + c;
                propertyBlock.SetFloatArray(InstanceIndexId, chunkInstanceIndices);

                cmd.DrawMeshInstanced(item.Mesh, 0, item.Material, -1, chunkMatrices, chunk, propertyBlock);
            }

            // Count is returned for every non-skipped item and feeds the total used by the draw
            // log.
            return item.Count;
        }

        /// <summary>
        /// Makes the port count match the saved value clamped to 1..MaxSlots, adding or removing
        /// trailing ports, then pushes the stored values into the inputs.
        /// </summary>
        public override void RefreshFromData()
        {
            if (renderData == null) return;

            int targetCount = Mathf.Clamp(renderData.sceneSlotCount, 1, MaxSlots);
            while (sceneSlots.Count < targetCount) AddSceneSlot();
            while (sceneSlots.Count > targetCount) RemoveSceneSlot(sceneSlots.Count - 1);

            ApplyDataToWrappers();
        }

        /// <summary>
        /// Writes the current port count and the live input values back into the data object before
        /// it is saved.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            renderData = (RenderModuleData)md;
            renderData.sceneSlotCount = sceneSlots.Count;
            renderData.background = backgroundInput.Value;
            renderData.backgroundTop = backgroundTopInput.Value;
            renderData.ambient = ambientInput.Value;
            renderData.fogStart = fogStartInput.Value;
            renderData.fogEnd = fogEndInput.Value;
            return renderData;
        }

        /// <summary>
        /// Unhooks and disposes every scene port, then releases the command buffer and destroys the
        /// background material and both render textures created in SetupEvent.
        /// </summary>
        protected override void OnModuleDestroy()
        {
            foreach (var slot in sceneSlots)
            {
                slot.OnConnected -= OnSlotConnected;
                slot.OnDisconnected -= OnSlotDisconnected;
                slot.Dispose();
            }
            sceneSlots.Clear();

            cmd?.Release();
            if (backgroundMaterial != null) Destroy(backgroundMaterial);

            if (colorRT != null) { colorRT.Release(); Destroy(colorRT); }
            if (depthRT != null) { depthRT.Release(); Destroy(depthRT); }
        }
    }
}
