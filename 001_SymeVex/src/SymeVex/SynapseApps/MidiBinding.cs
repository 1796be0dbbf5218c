using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Drives an app Module parameter from Learned MIDI Control signals.
    /// The existing runtime MIDI mapping system remains responsible for MIDI
    /// input and MIDI Learn: this binding registers an app-facing control
    /// target in <see cref="MidiMappingManager"/> and reacts when one or more
    /// mappings are created for it.
    /// </summary>
    public sealed class MidiBinding : IAppBinding
    {
        private readonly BindingTarget target;
        private readonly string appId;
        private readonly List<MidiMapping> mappings = new List<MidiMapping>();
        private Action<string, MidiMapping> onCreated;
        private Action<string, MidiMapping> onDeleted;
        private VisualElement anchor;
        private bool anchorInPage;
        /// <summary>
        /// Shared across all instances and never reset, so fallback chips keep cycling through 16
        /// screen rows.
        /// </summary>
        private static int fallbackAnchorCount;
        private bool wantAnchorInPage;
        private bool registered;
        private float min;
        private float max;

        public MidiBinding(string id, BindingTarget target, string appId, JObject parameters)
        {
            Id = id;
            this.target = target;
            this.appId = appId;
            Apply(parameters);
            Register();
        }

        public string Id { get; }
        public string Kind => "midi";
        public bool IsContinuous => false;
        /// <summary>
        /// The key used with MidiMappingManager; it is unique only while app id and binding id are
        /// unique together.
        /// </summary>
        public string TargetId => "app:" + appId + ":" + Id;

        public void Apply(JObject parameters)
        {
            min = parameters.Value<float?>("min") ?? 0f;
            max = parameters.Value<float?>("max") ?? 1f;

            var anchorToken = parameters["anchor"];
            // Any non-null, non-false anchor value asks for an in-page anchor; false or null
            // selects the fallback chip.
            wantAnchorInPage = anchorToken != null &&
                anchorToken.Type != JTokenType.Null &&
                (anchorToken.Type != JTokenType.Boolean || anchorToken.Value<bool>());
            // SyncAnchor does nothing before Register has run, so the first Apply from the
            // constructor only records the wish.
            SyncAnchor();
        }

        public void Evaluate(double beatsElapsed, float deltaTime)
        {
            // MIDI bindings are event-driven; frame evaluation is intentionally silent.
        }

        private void Register()
        {
            var manager = MidiMappingManager.instance;
            if (manager == null)
            {
                Debug.LogWarning("[SynapseApp] MidiMappingManager not available; MIDI binding inert.");
                return;
            }

            // An in-page anchor when the page asked for one; otherwise a fallback
            // chip is parented to the UI root so MIDI Learn still has a visible control.
            anchor = CreateAnchorElement(out anchorInPage);
            // The handlers are kept in fields so Dispose can unsubscribe the exact same delegates.
            manager.OnMappingCreated += onCreated = OnMappingCreated;
            manager.OnMappingDeleted += onDeleted = OnMappingDeleted;
            RegisterTarget(manager);
            registered = true;
        }

        private void RegisterTarget(MidiMappingManager manager)
        {
            // The manager reads the live list through this provider, so mappings added later show
            // up without re-registering.
            Func<List<MidiMapping>> mappingProvider = () => mappings;
            manager.Register(TargetId, OnMidiValue, anchor, mappingProvider);

            // The existing-mapping provider for this target is the local mappings list.
            foreach (var mapping in mappings)
            {
                manager.AddMapping(TargetId, mapping);
            }
        }

        /// <summary>
        /// Builds the MIDI Learn anchor: a named element for the page when
        /// <c>anchor</c> was set, otherwise a mid-size chip on the UI root.
        /// </summary>
        private VisualElement CreateAnchorElement(out bool inPage)
        {
            if (wantAnchorInPage)
            {
                inPage = true;
                return new VisualElement { name = "synapse-midi-anchor:" + TargetId };
            }
            inPage = false;
            return CreateFallbackAnchor();
        }

        /// <summary>Rebuild the anchor when Apply() flips the anchor requirement.</summary>
        private void SyncAnchor()
        {
            if (!registered || anchor == null || wantAnchorInPage == anchorInPage) return;
            var previous = anchor;
            anchor = CreateAnchorElement(out anchorInPage);
            while (previous.childCount > 0) anchor.Add(previous[0]);
            previous.RemoveFromHierarchy();
            var manager = MidiMappingManager.instance;
            if (manager != null)
            {
                manager.Unregister(TargetId);
                RegisterTarget(manager);
            }
        }

        private VisualElement CreateFallbackAnchor()
        {
            var root = UIManager.instance?.Root;
            if (root == null)
            {
                // No live UI yet — return a detached anchor.
                return new VisualElement();
            }

            // Chips stack 30 px apart starting at 120 px, e.g. the fourth chip sits at 210 px,
            // then wrap after 16 rows.
            int row = (fallbackAnchorCount++) % 16;

            // A mid-size chip instead of a hairline: MIDI Learn lights up a
            // visible control and the player can read what the gesture drives.
            var chip = new VisualElement
            {
                name = "synapse-midi-anchor:" + TargetId,
                pickingMode = PickingMode.Position,
            };
            chip.style.position = Position.Absolute;
            chip.style.right = 12;
            chip.style.top = 120 + row * 30;
            chip.style.width = 190;
            chip.style.height = 26;
            chip.style.backgroundColor = new StyleColor(new Color(0.12f, 0.14f, 0.2f, 0.9f));
            chip.style.borderTopLeftRadius = chip.style.borderTopRightRadius =
                chip.style.borderBottomLeftRadius = chip.style.borderBottomRightRadius = 4f;

            var label = new Label("MIDI: " + Id) { pickingMode = PickingMode.Ignore };
            label.style.fontSize = 11f;
            label.style.color = new StyleColor(new Color(0.8f, 0.85f, 0.95f));
            label.style.marginLeft = 8;
            label.style.marginTop = 5;
            chip.Add(label);

            root.Add(chip);
            return chip;
        }

        private void OnMidiValue(float value01)
        {
            // The incoming value is clamped first, so the target stays within min..max.
            target.Write(Mathf.Lerp(min, max, Mathf.Clamp01(value01)));
        }

        private void OnMappingCreated(string targetId, MidiMapping mapping)
        {
            if (targetId != TargetId) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            // Mappings are de-duplicated by signal key, so re-learning the same control doesn't
            // add a second entry.
            if (mappings.FindIndex(m => MidiMappingManager.GetSignalKey(m) == key) < 0)
                mappings.Add(mapping);
        }

        private void OnMappingDeleted(string targetId, MidiMapping mapping)
        {
            if (targetId != TargetId) return;
            string key = MidiMappingManager.GetSignalKey(mapping);
            mappings.RemoveAll(m => MidiMappingManager.GetSignalKey(m) == key);
        }

        public JObject Describe()
        {
            var signals = new JArray();
            foreach (var m in mappings)
            {
                signals.Add(MidiMappingManager.GetSignalKey(m));
            }
            return new JObject
            {
                ["id"] = Id,
                ["kind"] = Kind,
                ["target"] = target.DescriptorKey,
                ["targetId"] = TargetId,
                ["min"] = min,
                ["max"] = max,
                ["anchored"] = anchorInPage,
                ["mappings"] = mappings.Count,
                ["signals"] = signals,
            };
        }

        public void Dispose()
        {
            var manager = MidiMappingManager.instance;
            if (manager != null)
            {
                if (onCreated != null) manager.OnMappingCreated -= onCreated;
                if (onDeleted != null) manager.OnMappingDeleted -= onDeleted;
                // Unregister only runs when Register succeeded; event handlers are dropped either
                // way.
                if (registered) manager.Unregister(TargetId);
            }
            onCreated = null;
            onDeleted = null;
            registered = false;

            if (anchor != null)
            {
                anchor.RemoveFromHierarchy();
                anchor = null;
            }
        }
    }
}
