/*
 * Runs a Gray-Scott reaction-diffusion simulation on the GPU and publishes a coloured render
 * texture. Feed, kill and speed live in reactive properties, which input ports, sliders and saved
 * data all write to. Update reads those properties every frame. SetupEvent has to run first,
 * because it builds the material and buffers; until then Update does nothing. Each frame, two
 * half-float state textures take turns being read and written by the simulation pass, and the
 * newest state is then coloured into the output buffer. Reseed requests from the port or the
 * button only set a flag, and the next Update does the seeding.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Events;
using UIHierarchyAttributes = SymeVex.UIToolkit;
using UniRx;
using Cysharp.Threading.Tasks;

namespace SymeVex.ModularSystemV2
{
    [UIHierarchyAttributes.NodeCategory("Generator", "Reaction Diffusion",
    "Gray-Scott feedback (VIS spike)",
    5, "ReactionDiffusion", false, null)]
    public class ReactionDiffusionModule : Module
    {
        [Serializable]
        public class ReactionDiffusionModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// These defaults match the reactive property defaults and the values set in
            /// OnInitializeDerivedModuleData.
            /// </summary>
            public float feed = 0.055f;
            public float kill = 0.062f;
            public float speed = 8f;
        }

        /// <summary>
        /// Holds the persisted values. It is synced from the reactive properties only in
        /// GetDerivedModuleData, so between saves it can lag behind the live values.
        /// </summary>
        [SerializeField] private ReactionDiffusionModuleData data;

        //　リアクションDiffusionVIS Output
        [UIHierarchyAttributes.OutputPort("Out", "Render Texture", 0)]
        public UIHierarchyAttributes.RenderTextureOutput renderTextureOutput = new UIHierarchyAttributes.RenderTextureOutput();

        //　リアクションDiffusionVIS Input ports
        [UIHierarchyAttributes.InputPort("Feed", "Feed", 0)]
        public UIHierarchyAttributes.FloatInput feedInput = new UIHierarchyAttributes.FloatInput(false);
        [UIHierarchyAttributes.InputPort("Kill", "Kill", 1)]
        public UIHierarchyAttributes.FloatInput killInput = new UIHierarchyAttributes.FloatInput(false);
        [UIHierarchyAttributes.InputPort("Speed", "Iterations/frame", 2)]
        public UIHierarchyAttributes.FloatInput speedInput = new UIHierarchyAttributes.FloatInput(false);
        [UIHierarchyAttributes.InputPort("Reseed", "Reseed", 3)]
        public UIHierarchyAttributes.TriggerInput reseedInput = new UIHierarchyAttributes.TriggerInput(true);

        /// <summary>
        /// Live parameters. Ports and sliders write here, and Update reads them each frame.
        /// </summary>
        public ReactiveProperty<float> feed = new ReactiveProperty<float>(0.055f);
        public ReactiveProperty<float> kill = new ReactiveProperty<float>(0.062f);
        public ReactiveProperty<float> speed = new ReactiveProperty<float>(8f);

        /// <summary>
        /// The simulation grid is 512x512 whatever the output resolution is.
        /// </summary>
        private const int SIM_SIZE = 512;
        /// <summary>
        /// Pass indices passed to Graphics.Blit. They select passes by position in the shader, so
        /// they must follow its pass order.
        /// </summary>
        private const int SEED_PASS = 0;
        private const int SIM_PASS = 1;
        private const int COLOR_PASS = 2;

        private Material simMaterial;
        private RenderTexture stateA, stateB;
        private RenderTexture outputBuffer;
        /// <summary>
        /// True when stateA holds the newest state. It flips after every simulation step.
        /// </summary>
        private bool readFromA = true;
        /// <summary>
        /// Starts true so the first Update seeds before it simulates.
        /// </summary>
        private bool needsSeed = true;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ReactionDiffusionModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                feed = 0.055f,
                kill = 0.062f,
                speed = 8f
            };
            // Pushes the new defaults into the reactive properties so the sliders and Update see
            // them.
            feed.Value = data.feed;
            kill.Value = data.kill;
            speed.Value = data.speed;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<ReactionDiffusionModuleData>(baseData, rawJson, out var ndData))
            {
                data = ndData;
                feed.Value = ndData.feed;
                kill.Value = ndData.kill;
                speed.Value = ndData.speed;
                // Also stores the loaded object in the base moduleData field.
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // If the shader is missing, simMaterial stays null. Update then returns early and the
            // output is never published.
            var sh = Shader.Find("SymeVex/ReactionDiffusionSim");
            if (sh == null)
            {
                Debug.LogError("[ReactionDiffusion] Shader 'SymeVex/ReactionDiffusionSim' not found. ビルドから剥がれている可能性が高い（.shader が Resources/ の外に出ていないか確認）");
                return;
            }
            simMaterial = new Material(sh);
            simMaterial.SetColor("_ColorA", new Color(0.02f, 0.02f, 0.05f));
            simMaterial.SetColor("_ColorB", new Color(0.10f, 0.50f, 0.80f));
            simMaterial.SetColor("_ColorC", new Color(1.00f, 0.95f, 0.80f));

            stateA = CreateStateBuffer();
            stateB = CreateStateBuffer();

            // The output uses the global resolution while the state stays 512x512. For example, a
            // 1920x1080 output stretches the grid in the colour blit.
            int w = GlobalSettings.Instance.Global_x_width;
            int h = GlobalSettings.Instance.Global_y_height;
            outputBuffer = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            outputBuffer.Create();

            // AddTo(this) ties each subscription to this component's lifetime.
            feedInput.OnFloatChanged.Subscribe(v => feed.Value = v).AddTo(this);
            killInput.OnFloatChanged.Subscribe(v => kill.Value = v).AddTo(this);
            speedInput.OnFloatChanged.Subscribe(v => speed.Value = v).AddTo(this);
            reseedInput.OnTriggerChanged.Subscribe(_ => needsSeed = true).AddTo(this);

            // Forcing the notify makes subscribers receive the stored values even when they equal
            // the current ones.
            feed.SetValueAndForceNotify(data.feed);
            kill.SetValueAndForceNotify(data.kill);
            speed.SetValueAndForceNotify(data.speed);

            needsSeed = true;
            OutputTextureAsync().Forget();
        }

        private RenderTexture CreateStateBuffer()
        {
            // Half floats keep fractional concentrations. Repeat wrapping makes neighbour samples
            // at the edges wrap around, so the grid behaves as a torus.
            var rt = new RenderTexture(SIM_SIZE, SIM_SIZE, 0, RenderTextureFormat.ARGBHalf);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Repeat;
            rt.Create();
            return rt;
        }

        private async UniTaskVoid OutputTextureAsync()
        {
            // The same outputBuffer object is sent once, two frames after setup. Later frames
            // update its contents in place, so no further OnNext is needed.
            await UniTask.DelayFrame(2);
            renderTextureOutput.OnNext(outputBuffer);
        }

        private void Update()
        {
            // simMaterial is null before SetupEvent and whenever the shader was not found.
            if (simMaterial == null) return;

            if (needsSeed)
            {
                Seed();
                needsSeed = false;
            }

            // The diffusion rates and timestep are fixed here. Only feed and kill can be adjusted.
            simMaterial.SetFloat("_Feed", feed.Value);
            simMaterial.SetFloat("_Kill", kill.Value);
            simMaterial.SetFloat("_DA", 1.0f);
            simMaterial.SetFloat("_DB", 0.5f);
            simMaterial.SetFloat("_Dt", 1.0f);

            // Speed is rounded and clamped to between 0 and 40 steps. For example, 8.4 gives 8
            // steps. A value of 0 freezes the pattern but it still gets coloured. The slider stops
            // at 30, so values above 30 come only from the port or saved data.
            int stepsAmt = Mathf.Clamp(Mathf.RoundToInt(speed.Value), 0, 40);
            for (int i = 0; i < stepsAmt; i++)
            {
                // Each step reads one buffer and writes the other. With an even step count such as
                // 8, readFromA ends where it started.
                var src = readFromA ? stateA : stateB;
                var dst = readFromA ? stateB : stateA;
                Graphics.Blit(src, dst, simMaterial, SIM_PASS);
                readFromA = !readFromA;
            }

            // After the loop, readFromA points at the buffer written last.
            var latest = readFromA ? stateA : stateB;
            Graphics.Blit(latest, outputBuffer, simMaterial, COLOR_PASS);
        }

        private void Seed()
        {
            // A random value is passed to the shader so each reseed uses a new _Seed value.
            simMaterial.SetFloat("_Seed", UnityEngine.Random.value * 1000f);
            // Both buffers are seeded so either one can be read first. readFromA is then reset so
            // simulation starts from stateA.
            Graphics.Blit(Texture2D.blackTexture, stateA, simMaterial, SEED_PASS);
            Graphics.Blit(Texture2D.blackTexture, stateB, simMaterial, SEED_PASS);
            readFromA = true;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.AddToClassList("non-draggable-node-ui");

            // The slider ranges are 0.01–0.09 for feed and 0.04–0.07 for kill. Values from ports
            // or saved data are not clamped to these ranges.
            var feedSlider = SymeVex.UIToolkit.ModuleUIHelper.CreateSlider(feed, this, 0.01f, 0.09f);
            feedSlider.label = "Feed";
            feedSlider.showInputField = true;
            root.Add(feedSlider);

            var killSlider = SymeVex.UIToolkit.ModuleUIHelper.CreateSlider(kill, this, 0.04f, 0.07f);
            killSlider.label = "Kill";
            killSlider.showInputField = true;
            root.Add(killSlider);

            var speedSlider = SymeVex.UIToolkit.ModuleUIHelper.CreateSlider(speed, this, 0f, 30f);
            speedSlider.label = "Speed";
            speedSlider.showInputField = true;
            root.Add(speedSlider);

            // The button only sets the flag. Seeding happens in the next Update.
            var reseedBtn = new Button(() => { needsSeed = true; }) { text = "Reseed" };
            reseedBtn.style.marginTop = 4f;
            root.Add(reseedBtn);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Re-emits the stored values so the sliders and other subscribers reflect data.
        /// </summary>
        public override void RefreshFromData()
        {
            feed.SetValueAndForceNotify(data.feed);
            kill.SetValueAndForceNotify(data.kill);
            speed.SetValueAndForceNotify(data.speed);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Assumes md is a ReactionDiffusionModuleData. It copies the live values into md so
            // they are saved.
            data = (ReactionDiffusionModuleData)md;
            data.feed = feed.Value;
            data.kill = kill.Value;
            data.speed = speed.Value;
            return md = data;
        }

        protected override void OnModuleDestroy()
        {
            // Release frees the GPU memory of each texture, and Destroy removes the Unity object.
            // The null checks cover the case where SetupEvent returned early.
            if (stateA != null) { stateA.Release(); UnityEngine.Object.Destroy(stateA); }
            if (stateB != null) { stateB.Release(); UnityEngine.Object.Destroy(stateB); }
            if (outputBuffer != null) { outputBuffer.Release(); UnityEngine.Object.Destroy(outputBuffer); }
            if (simMaterial != null) { UnityEngine.Object.Destroy(simMaterial); }
        }
    }
}
