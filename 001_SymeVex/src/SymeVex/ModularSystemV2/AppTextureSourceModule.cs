/*
 * Exposes a texture supplied by the host app as a render-texture output of a graph node. The
 * module keeps its own output buffer: SetupEvent creates it at the global width and height and
 * publishes it on renderTextureOutput. After that, Update copies the provider's current texture
 * into the buffer on every frame. If the source size changes, the buffer is rebuilt and the new
 * buffer is published again. When there is no source, the buffer is cleared to transparent once.
 * sourceName is a label only: it is saved with the module data and shown in a text field, but it
 * plays no part in the copying.
 */
using UnityEngine;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using Cysharp.Threading.Tasks;
using System;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        "Source",
        "App Texture Source",
        "Bridge app-owned RenderTexture into the node graph",
        4,
        "AppTextureSource")]
    public class AppTextureSourceModule : Module
    {
        [Serializable]
        public class AppTextureSourceModuleData : PolymorphicModuleData
        {
            public string sourceName = "App Texture";
        }

        [SerializeField] private AppTextureSourceModuleData data;
        [OutputPort("Out", "Render Texture")]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        private RenderTexture outputBuffer;
        private Func<RenderTexture> textureProvider;
        /// <summary>
        /// Reactive so the text field and the saved data follow any change, whether it comes from
        /// SetTextureProvider, a load or user editing.
        /// </summary>
        public ReactiveProperty<string> sourceName = new ReactiveProperty<string>("App Texture");
        /// <summary>
        /// True after the buffer has been cleared for a missing source, so the clear runs only once
        /// per sourceless stretch and not on every frame.
        /// </summary>
        private bool clearedWhileSourceless;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new AppTextureSourceModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                sourceName = "App Texture"
            };
            sourceName.Value = data.sourceName;
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out AppTextureSourceModuleData casted))
                return false;

            data = casted;
            moduleData = data;
            // A saved empty or null name falls back to the default label.
            sourceName.Value = string.IsNullOrEmpty(data.sourceName) ? "App Texture" : data.sourceName;
            return true;
        }

        protected override void SetupEvent()
        {
            CreateOutputBuffer(GlobalSettings.Instance.Global_x_width, GlobalSettings.Instance.Global_y_height);
            sourceName.SetValueAndForceNotify(data.sourceName);
        }

        /// <summary>
        /// A null or empty name keeps the current label, so the provider can be swapped without
        /// renaming the node.
        /// </summary>
        public void SetTextureProvider(Func<RenderTexture> provider, string name)
        {
            textureProvider = provider;

            if (!string.IsNullOrEmpty(name))
            {
                sourceName.Value = name;
            }
        }

        private void Update()
        {
            // The buffer only exists once SetupEvent has run, so nothing is copied before that.
            if (outputBuffer == null)
            {
                return;
            }

            RenderTexture source = textureProvider?.Invoke();

            if (source == null)
            {
                if (!clearedWhileSourceless)
                {
                    clearedWhileSourceless = true;
                    // The active render target is saved and restored so the clear does not
                    // redirect other rendering that relies on it.
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = outputBuffer;
                    GL.Clear(true, true, Color.clear);
                    RenderTexture.active = previous;
                }
                return;
            }

            // Reset so that a later loss of the source clears the buffer again.
            clearedWhileSourceless = false;

            // For example, a 1920x1080 source feeding a 1280x720 buffer makes the module build a
            // 1920x1080 buffer, publish it, and then blit into it.
            if (source.width != outputBuffer.width || source.height != outputBuffer.height)
            {
                CreateOutputBuffer(source.width, source.height);
            }

            Graphics.Blit(source, outputBuffer);
        }

        private void CreateOutputBuffer(int width, int height)
        {
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
            }

            // Math.Max keeps a zero or negative size from producing an invalid texture, so (0, 0)
            // becomes 1x1.
            outputBuffer = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0, RenderTextureFormat.ARGB32)
            {
                name = "AppTextureSourceOutput"
            };
            outputBuffer.Create();
            // Filled with black so downstream nodes never read uninitialised contents before the
            // first copy.
            Graphics.Blit(Texture2D.blackTexture, outputBuffer);
            renderTextureOutput.OnNext(outputBuffer);
        }

        public override void InitCustomUI()
        {
            var container = new VisualElement();
            container.style.flexDirection = FlexDirection.Column;
            container.AddToClassList("non-draggable-node-ui");

            var nameField = new TextField("Source");
            nameField.value = sourceName.Value;
            nameField.RegisterValueChangedCallback(evt => sourceName.Value = evt.newValue);
            sourceName.Subscribe(value => nameField.SetValueWithoutNotify(value)).AddTo(this);
            container.Add(nameField);

            GeneratedNode.AddContent(container);
        }

        public override void RefreshFromData()
        {
            sourceName.SetValueAndForceNotify(data.sourceName);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (AppTextureSourceModuleData)md;
            // Copies the live label into the data so that saving picks up edits.
            data.sourceName = sourceName.Value;
            return data;
        }

        private void OnDestroy()
        {
            if (outputBuffer != null)
            {
                outputBuffer.Release();
                UnityEngine.Object.Destroy(outputBuffer);
                outputBuffer = null;
            }

            base.OnDestroy();
        }
    }
}
