/*
 * Exposes the render texture of one mapped screen from the mapper manager as a node output, with a
 * dropdown for picking the screen. Once the manager exists, Update hooks its events, then each
 * frame resolves the chosen guid to a mapped screen (falling back to the primary mapped screen).
 * It registers as that screen's consumer, unregistering the previous one, and publishes the
 * screen's texture. Replacement events republish only for the registered screen, and Publish drops
 * repeats by reference. The dropdown is rebuilt when the guid or the manager's data changes, and
 * OnModuleDestroy releases the registration and the event handler.
 */
using System.Collections.Generic;
using SymeVex.Layer;
using SymeVex.Mapper;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        category: "Output",
        displayName: "MapperOutput",
        description: "Mapping program texture (read-only)",
        order: 2,
        specialProcess: "MapperOutput")]
    public class MapperOutputModule : Module
    {
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        /// <summary>
        /// Persisted guid of the chosen screen. If it is empty, or its screen is missing or
        /// unmapped, the primary mapped screen is used instead.
        /// </summary>
        [Endpoint("screen", "Screen", kind: EndpointKind.Dropdown, Options = "ScreenOptions")]
        public ReactiveProperty<string> screenGuid = new ReactiveProperty<string>("");

        /// <summary>
        /// Mappable screens for the picker; empty while mapper is absent or nothing is mapped yet.
        /// </summary>
        private System.Collections.Generic.List<ControlOption> ScreenOptions
        {
            get
            {
                // Rebuilt from the manager's mapped screens on every read; it is empty when the
                // manager is absent.
                List<ControlOption> options = new List<ControlOption>();
                foreach (ScreenData screen in MappedScreens(SynapseMapperManager.instance))
                    options.Add(new ControlOption(screen.guid, screen.screenName));
                return options;
            }
        }

        [SerializeField] private MapperOutputModuleData data;

        /// <summary>
        /// The last texture sent. It is compared by reference, so Publish emits only on a real
        /// change, including a change to null.
        /// </summary>
        private RenderTexture published;
        /// <summary>
        /// The guid currently registered as a consumer with the manager, or null when none is.
        /// Every unregister therefore pairs with an earlier register.
        /// </summary>
        private string registeredScreenGuid;
        /// <summary>
        /// Set once the manager's events are hooked, so Update hooks them only once and destroy
        /// unhooks only what was hooked.
        /// </summary>
        private bool subscribed;
        private DropdownField screenDropdown;
        /// <summary>
        /// Raised while the dropdown is repopulated, so its value-changed callback does not write
        /// back into screenGuid.
        /// </summary>
        private bool disableCallback;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MapperOutputModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                screenGuid = ""
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out MapperOutputModuleData parsed))
            {
                data = parsed;
                // A null guid in saved data becomes empty, which selects the primary mapped
                // screen.
                screenGuid.Value = data.screenGuid ?? "";
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Re-populate the dropdown when the selected screen changes.
            screenGuid.Subscribe(_ => UpdateDropdownOptions()).AddTo(this);
        }

        /// <summary>
        /// The selected screen when its mapping is still valid, otherwise the primary mapped screen.
        /// </summary>
        private static ScreenData ResolveScreen(SynapseMapperManager mapper, string guid)
        {
            // An empty guid skips the lookup. A missing or no-longer-mapped screen falls back to
            // the primary mapped screen, which may itself be null.
            ScreenData screen = string.IsNullOrEmpty(guid) ? null : mapper.FindScreen(guid);
            if (screen == null || !screen.IsMapped)
                screen = mapper.PrimaryMappedScreen;
            return screen;
        }

        private void Update()
        {
            SynapseMapperManager mapper = SynapseMapperManager.instance;
            // Nothing happens until the manager exists; the check simply repeats each frame.
            if (mapper == null) return;

            if (!subscribed)
            {
                // The C# event handler is removed in OnModuleDestroy, while AddTo ties the
                // data-changed subscription to this module's lifetime.
                mapper.OnMappedRenderTextureReplaced += OnReplaced;
                mapper.OnDataChanged.Subscribe(_ => UpdateDropdownOptions()).AddTo(this);
                subscribed = true;
            }

            ScreenData screen = ResolveScreen(mapper, screenGuid.Value);
            string resolvedGuid = screen != null ? screen.guid : null;

            // On a change of resolved screen, the old consumer is unregistered before the new one
            // is registered, so the module holds at most one registration.
            if (resolvedGuid != registeredScreenGuid)
            {
                if (registeredScreenGuid != null) mapper.UnregisterMappedConsumer(registeredScreenGuid);
                if (resolvedGuid != null) mapper.RegisterMappedConsumer(resolvedGuid);
                registeredScreenGuid = resolvedGuid;
            }

            // The texture comes from the screen resolved this frame.
            Publish(screen != null ? mapper.MappedRenderTexture(screen) : null);
        }

        private void OnReplaced(ScreenData screen, RenderTexture newRenderTexture)
        {
            // Only a replacement for the currently registered screen is republished; all others
            // are ignored.
            if (screen != null && screen.guid == registeredScreenGuid)
                Publish(newRenderTexture);
        }

        private void Publish(RenderTexture renderTexture)
        {
            // The same texture object arriving every frame produces no output.
            if (ReferenceEquals(renderTexture, published)) return;
            published = renderTexture;
            renderTextureOutput.OnNext(renderTexture);
        }

        private static List<ScreenData> MappedScreens(SynapseMapperManager mapper)
        {
            List<ScreenData> mapped = new List<ScreenData>();
            // A missing manager yields an empty list rather than an error.
            if (mapper == null) return mapped;

            foreach (ScreenData screen in mapper.Screens)
                if (screen.IsMapped) mapped.Add(screen);

            return mapped;
        }

        private void UpdateDropdownOptions()
        {
            // Returns early until InitCustomUI has created the dropdown.
            if (screenDropdown == null) return;

            SynapseMapperManager mapper = SynapseMapperManager.instance;
            List<ScreenData> screens = MappedScreens(mapper);

            List<string> guids = new List<string>();
            Dictionary<string, string> names = new Dictionary<string, string>();
            foreach (ScreenData screen in screens)
            {
                guids.Add(screen.guid);
                // Screens without a name are labelled '(unnamed)' in the list.
                names[screen.guid] = string.IsNullOrEmpty(screen.screenName) ? "(unnamed)" : screen.screenName;
            }

            // Dropdown choices must contain the current value; the callback-based format resolves
            // labels by guid, so the placeholder is never rendered once a real entry exists.
            if (guids.Count == 0) guids.Add("");

            // The dropdown shows the resolved screen, so an empty or stale guid displays the
            // fallback screen while screenGuid itself stays unchanged.
            string currentGuid = mapper != null ? (ResolveScreen(mapper, screenGuid.Value)?.guid ?? "") : "";
            disableCallback = true;
            screenDropdown.choices = guids;
            // Guids that have no entry in the names dictionary, such as the empty placeholder, are
            // shown as 'None'.
            screenDropdown.formatListItemCallback = g => names.TryGetValue(g, out string n) ? n : "None";
            screenDropdown.formatSelectedValueCallback = screenDropdown.formatListItemCallback;
            // If the resolved guid is not among the choices, the first choice is selected, without
            // firing the callback.
            screenDropdown.SetValueWithoutNotify(guids.Contains(currentGuid) ? currentGuid : guids[0]);
            disableCallback = false;
        }

        public override void InitCustomUI()
        {
            VisualElement root = new VisualElement();
            root.style.flexDirection = FlexDirection.Column;
            root.AddToClassList("non-draggable-node-ui");

            screenDropdown = new DropdownField("Screen", new List<string> { "" }, 0);
            screenDropdown.RegisterValueChangedCallback(evt =>
            {
                // Ignores changes made while the options are being rebuilt.
                if (disableCallback) return;
                screenGuid.Value = evt.newValue ?? "";
            });
            root.Add(screenDropdown);
            ControlEndpointAnchors.Register(this, "screen", screenDropdown);

            // Fills the real choices now that the dropdown exists, since earlier calls returned
            // early.
            UpdateDropdownOptions();

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (MapperOutputModuleData)md;
            // Saves the chosen guid as picked, not the resolved fallback.
            data.screenGuid = screenGuid.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            SynapseMapperManager mapper = SynapseMapperManager.instance;
            if (mapper != null)
            {
                // Releases the consumer registration taken in Update.
                if (registeredScreenGuid != null)
                    mapper.UnregisterMappedConsumer(registeredScreenGuid);
                if (subscribed)
                    mapper.OnMappedRenderTextureReplaced -= OnReplaced;
            }
            // Cleared even without a manager, so no stale guid remains.
            registeredScreenGuid = null;
        }

        [System.Serializable]
        public class MapperOutputModuleData : PolymorphicModuleData
        {
            public string screenGuid;
        }
    }
}
