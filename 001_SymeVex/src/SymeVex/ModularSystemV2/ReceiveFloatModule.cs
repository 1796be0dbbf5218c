/*
 * Outputs the float stored under a named channel on the FeedbackBus. On each Update the channel
 * key is resolved from this module, the chosen scope and the trimmed channel name, and a channel
 * that is absent reads as 0. ReceiveFloatModuleData stores the channel name and scope; Apply
 * copies them into the reactive endpoints and GetDerivedModuleData copies them back for saving.
 * The UI offers a free-text channel field plus a dropdown of the float channels in the current
 * scope, reloaded every second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// One-frame-late receiver. Reads the FeedbackBus from Update and only
    /// publishes when the value changed, so a steady signal stays silent.
    /// </summary>
    [NodeCategory("Signal", "Receive Float", "Receives a float from a Send Float channel, one frame late. A missing channel outputs 0", 23, "ReceiveFloat")]
    public class ReceiveFloatModule : Module
    {
        [Serializable]
        public class ReceiveFloatModuleData : PolymorphicModuleData
        {
            public ChannelScope scope;
            /// <summary>
            /// Empty by default and trimmed when applied.
            /// </summary>
            public string channel = "";
        }

        [OutputPort("Out", "Out", 0)]
        public FloatOutput output = new FloatOutput();

        [Endpoint("channel", "Channel", Options = nameof(ChannelOptions))]
        public readonly ReactiveProperty<string> currentChannel = new ReactiveProperty<string>("");

        [Endpoint("scope", "Scope")]
        public readonly ReactiveProperty<ChannelScope> currentScope = new ReactiveProperty<ChannelScope>(ChannelScope.Group);

        // The last value pushed out.
        public float LastReceived => lastPublished;

        /// <summary>
        /// Interval in milliseconds between reloads of the dropdown's channel list.
        /// </summary>
        const long ChannelListRefreshMs = 1000L;
        readonly FeedbackScope scopeResolver = new FeedbackScope();
        /// <summary>
        /// Reused buffer that ChannelOptions fills. The dropdown receives copies, so later refills
        /// do not change its choices behind it.
        /// </summary>
        readonly List<string> channelScratch = new List<string>();

        [SerializeField]
        ReceiveFloatModuleData data;

        /// <summary>
        /// Set by SetupEvent after it sends 0; from then on Update compares each read against
        /// lastPublished.
        /// </summary>
        bool hasPublished;
        float lastPublished;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ReceiveFloatModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                scope = ChannelScope.Group
            };
            Apply(data);
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ReceiveFloatModuleData loaded))
                return false;
            data = loaded;
            Apply(data);
            moduleData = data;
            return true;
        }

        void Apply(ReceiveFloatModuleData value)
        {
            currentChannel.Value = (value.channel ?? "").Trim();
            // A saved scope value outside the enum falls back to Group.
            currentScope.Value = System.Enum.IsDefined(typeof(ChannelScope), value.scope)
                ? value.scope : ChannelScope.Group;
        }

        protected override void SetupEvent()
        {
            // Start at 0 so downstream modules have a defined base value.
            output.OnNext(0f);
            lastPublished = 0f;
            hasPublished = true;
        }

        void Update()
        {
            float value = 0f;
            // The key is resolved every frame, so a change of channel or scope takes effect on the
            // next Update.
            bool found = FeedbackBus.TryGetFloat(
                scopeResolver.ResolveKey(this, currentScope.Value, currentChannel.Value),
                out value);
            // A failed lookup always yields 0 here, whatever TryGetFloat left in value.
            if (!found) value = 0f;

            // Only publish on change: a steady signal stays silent.
            if (hasPublished && Mathf.Approximately(value, lastPublished)) return;

            // Example: with the last value at 0.5, a new 0.5 is skipped, while 0.7 is published
            // and remembered; the comparison uses Mathf.Approximately's tolerance.
            lastPublished = value;
            hasPublished = true;
            output.OnNext(value);
        }

        List<string> ChannelOptions()
        {
            scopeResolver.TryGetProjectGuid(this, out string projectGuid);
            FeedbackBus.CollectFloatChannels(channelScratch, currentScope.Value, projectGuid);
            return channelScratch;
        }

        public override void InitCustomUI()
        {
            var root = new VisualElement();
            root.Add(new Label("Channel"));

            // Typed name is the source of truth; the dropdown fills it in.
            root.Add(ModuleUIHelper.CreateStringField(currentChannel, this));

            var scopeDropdown = ModuleUIHelper.CreateEnumDropdown(currentScope, this);
            root.Add(scopeDropdown);
            ControlEndpointAnchors.Register(this, "scope", scopeDropdown);

            // -1 starts the dropdown with nothing selected.
            var dropdown = new DropdownField(new List<string>(ChannelOptions()), -1);
            dropdown.RegisterValueChangedCallback(evt =>
            {
                // Empty selections are ignored, so they cannot clear the typed name.
                if (!string.IsNullOrEmpty(evt.newValue))
                    currentChannel.Value = evt.newValue;
            });
            currentChannel
                .Subscribe(name =>
                {
                    // Only names found in the current list are mirrored into the dropdown; any
                    // other typed name leaves its shown value unchanged.
                    if (dropdown.choices.Contains(name))
                        dropdown.SetValueWithoutNotify(name);
                })
                .AddTo(this);
            // The element's scheduler rebuilds the choices every second, so channels that appear
            // or vanish show up in the list.
            dropdown.schedule.Execute(() =>
                dropdown.choices = new List<string>(ChannelOptions())).Every(ChannelListRefreshMs);

            root.Add(dropdown);
            ControlEndpointAnchors.Register(this, "channel", dropdown);
            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (ReceiveFloatModuleData)md;
            // Copies the live endpoints into the data object it is given, for saving.
            data.channel = currentChannel.Value;
            data.scope = currentScope.Value;
            return data;
        }
    }
}
