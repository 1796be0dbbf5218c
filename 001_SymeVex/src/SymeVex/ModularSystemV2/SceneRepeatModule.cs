/*
 * Repeats every draw item of the input scene N times, where copy i carries the step TRS applied i
 * times and has its RGB dimmed geometrically by the fade factor. Settings live in the serialized
 * data object. They are copied into the input wrappers on load, refresh and setup, and written
 * back on save. SetupEvent publishes one reused SceneData instance. Each Update then rebuilds that
 * instance's items in place through the slot pool, and LateUpdate draws the result into the node's
 * mini preview.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Render3D;


namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// SceneData を N 回積算複製する。
    /// i 回目の複製には Step の TRS を i 回掛けた変換が乗る（i=0 は元の配置）。
    /// </summary>
    [NodeCategory("3D", "SceneRepeat", "Repeat scene N times with accumulated TRS", 27, "SceneRepeat")]
    public class SceneRepeatModule : Module
    {
        [SymeVex.UIToolkit.InputPort("Scene", "Scene", 0)]
        public SceneDataInput sceneInput = new SceneDataInput();
        [SymeVex.UIToolkit.InputPort("Count", "Repeat Count", 1)]
        public IntInput countInput = new IntInput(true);
        [SymeVex.UIToolkit.InputPort("X", "Step X", 2)]
        public FloatInput txInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Y", "Step Y", 3)]
        public FloatInput tyInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Z", "Step Z", 4)]
        public FloatInput tzInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot X", "Step Rot X", 5)]
        public FloatInput rxInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot Y", "Step Rot Y", 6)]
        public FloatInput ryInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Rot Z", "Step Rot Z", 7)]
        public FloatInput rzInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Scale", "Step Scale", 8)]
        public FloatInput scaleInput = new FloatInput(true);
        [SymeVex.UIToolkit.InputPort("Fade", "Fade per Repeat", 9)]
        public FloatInput fadeInput = new FloatInput(true);
        [SymeVex.UIToolkit.OutputPort("Scene", "Scene", 0)]
        public SceneDataOutput sceneOutput = new SceneDataOutput();

        /// <summary>
        /// Upper bound for the repeat count. Update clamps the Count input into 1..MaxRepeat before
        /// the instance budget is checked.
        /// </summary>
        const int MaxRepeat = 64;
        /// <summary>出力の上限インスタンス数。</summary>
        const int MaxTotalInstances = 65536;

        [System.Serializable]
        public class SceneRepeatModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The defaults give six copies, each turned a further 30 degrees about Y, shrunk to
            /// 0.85 of the previous copy and dimmed by 10 percent.
            /// </summary>
            public int count = 6;
            public float tx, ty, tz;
            public float rx, ry = 30f, rz;
            public float scale = 0.85f;
            public float fade = 0.1f;
        }

        [SerializeField] SceneRepeatModuleData repeatData;

        readonly SceneData scene = new SceneData();
        readonly SceneItemPool pool = new SceneItemPool();
        /// <summary>
        /// Set once a budget warning has been logged, so the warning is not repeated every frame.
        /// It is cleared as soon as the total fits again, which lets a later overflow warn anew.
        /// </summary>
        bool warnedBudget;

        VisualElement previewContainer;
        MiniPreviewRenderer preview;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            repeatData = new SceneRepeatModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return repeatData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out SceneRepeatModuleData d))
            {
                repeatData = d;
                moduleData = repeatData;
                ApplyDataToWrappers();
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
            // The stored values reach the inputs first, and then the single scene object is
            // published once. Later frames only refill it in place.
            sceneOutput.OnNext(scene);
        }

        void ApplyDataToWrappers()
        {
            if (repeatData == null) return;
            countInput.Value = repeatData.count;
            txInput.Value = repeatData.tx;
            tyInput.Value = repeatData.ty;
            tzInput.Value = repeatData.tz;
            rxInput.Value = repeatData.rx;
            ryInput.Value = repeatData.ry;
            rzInput.Value = repeatData.rz;
            scaleInput.Value = repeatData.scale;
            fadeInput.Value = repeatData.fade;
        }

        void Update()
        {
            SceneData input = sceneInput.Value;
            // Without an input scene the pool is synced to zero items and the lights are cleared,
            // so the previous result does not linger.
            if (input == null) { pool.SyncSceneItems(scene, 0); scene.Lights.Clear(); return; }

            int n = Mathf.Clamp(countInput.Value, 1, MaxRepeat);

            // 総インスタンス数の安全弁: count * 入力総数 が上限を超えたら N を縮める
            int baseTotal = 0;
            foreach (DrawItem it in input.Items) baseTotal += it != null ? it.Count : 0;
            // The product is taken as a long, so a large input times 64 cannot overflow an int.
            // Example: 20000 instances with N = 6 gives 120000, which is over 65536, so N becomes
            // 65536 / 20000 = 3.
            if (baseTotal > 0 && (long)baseTotal * n > MaxTotalInstances)
            {
                int clamped = Mathf.Max(1, MaxTotalInstances / baseTotal);
                if (!warnedBudget)
                {
                    warnedBudget = true;
                    Debug.LogWarning($"[SceneRepeat] {baseTotal}×{n} が上限 {MaxTotalInstances} を超えるため N={clamped} にクランプ");
                }
                n = clamped;
            }
            else warnedBudget = false;

            // One step applies scale, then the Euler rotation, then the translation. The scale is
            // floored at 0.001, so a zero or negative input cannot collapse or mirror the copies.
            Matrix4x4 step = Matrix4x4.TRS(
                new Vector3(txInput.Value, tyInput.Value, tzInput.Value),
                Quaternion.Euler(rxInput.Value, ryInput.Value, rzInput.Value),
                Vector3.one * Mathf.Max(0.001f, scaleInput.Value));
            // Fade is clamped to 0..1, and copy i keeps (1 - fade)^i of its RGB while alpha is
            // left untouched. With fade 0.1, copy 2 keeps 0.81.
            float fade = Mathf.Clamp01(fadeInput.Value);

            pool.SyncSceneItems(scene, input.Items.Count);
            for (int k = 0; k < input.Items.Count; k++)
            {
                DrawItem src = input.Items[k];
                SceneItemSlot slot = pool.GetSlot(k);
                int baseCount = src != null ? src.Count : 0;
                if (baseCount == 0 || src.Matrices == null) { slot.Item.Count = 0; continue; }

                // Copy i of this item fills the block of matrices, colours and offsets that starts
                // at index i * baseCount.
                slot.EnsureCapacity(baseCount * n);
                slot.Item.Mesh = src.Mesh;
                slot.Item.Material = src.Material;

                Matrix4x4 acc = Matrix4x4.identity;   // i=0 は恒等（元の配置をそのまま含む）
                for (int i = 0; i < n; i++)
                {
                    int dst = i * baseCount;
                    float f = fade > 0 ? Mathf.Pow(1f - fade, i) : 1f;
                    for (int j = 0; j < baseCount; j++)
                    {
                        // acc is applied on the left, so each copy moves the whole source
                        // arrangement in scene space instead of turning each instance about its
                        // own origin.
                        slot.Matrices[dst + j] = acc * src.Matrices[j];
                        // Missing or short colour and time-offset arrays fall back to white and 0
                        // for the affected instances.
                        Vector4 c = src.Colors != null && src.Colors.Length > j ? src.Colors[j] : Vector4.one;
                        slot.Colors[dst + j] = new Vector4(c.x * f, c.y * f, c.z * f, c.w);
                        slot.TimeOffset[dst + j] = src.TimeOffset != null && src.TimeOffset.Length > j ? src.TimeOffset[j] : 0f;
                    }
                    // Pre-multiplying makes copy i carry the step applied i times. With the
                    // default 30 degree Y step and 0.85 scale, copy 2 is turned 60 degrees and
                    // scaled by 0.7225.
                    acc = step * acc;
                }
                slot.Item.Count = baseCount * n;
            }

            scene.Lights.Clear();
            // Lights pass through untransformed, and the output list holds the same LightItem
            // objects as the input.
            foreach (LightItem l in input.Lights) scene.Lights.Add(l);
        }

        /// <summary>ノード本体にミニプレビューを表示する。</summary>
        public override void InitCustomUI()
        {
            previewContainer = NodePreviewUI.CreateContainer(this);
            GeneratedNode.AddContent(previewContainer);
        }

        void LateUpdate()
        {
            // This runs after Update, so the preview shows this frame's result. The renderer is
            // created only once a preview container exists and NodePreviewUI allows a tick.
            if (previewContainer == null || !NodePreviewUI.ShouldTick(this)) return;
            if (preview == null) preview = new MiniPreviewRenderer();
            preview.RenderItems(scene.Items);
            NodePreviewUI.SetTexture(previewContainer, preview.Texture);
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The cast throws if md is another data type. The current port values are written back
            // so that they are saved.
            repeatData = (SceneRepeatModuleData)md;
            repeatData.count = countInput.Value;
            repeatData.tx = txInput.Value;
            repeatData.ty = tyInput.Value;
            repeatData.tz = tzInput.Value;
            repeatData.rx = rxInput.Value;
            repeatData.ry = ryInput.Value;
            repeatData.rz = rzInput.Value;
            repeatData.scale = scaleInput.Value;
            repeatData.fade = fadeInput.Value;
            return repeatData;
        }

        protected override void OnModuleDestroy() { preview?.Dispose(); }
    }
}
