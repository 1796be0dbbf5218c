/*
 * Publishes its In value every frame to a FeedbackBus float channel, identified by a channel name
 * and a scope. The name and scope are reactive properties bound to the node's UI. Apply fills them
 * from saved data, and GetDerivedModuleData writes them back. Each LateUpdate resolves a key from
 * the scope and name, moves this module's claim on the bus whenever that key changes, and
 * publishes under the key. Destroying the module releases whatever claim it still holds.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    // Sends a float out on a named wireless channel. The receiver gets the previous frame's value, so a
    // chain may loop through this channel back into its own source.
    [NodeCategory("Signal", "Send Float", "Sends a float to a named wireless channel. Receive Float gets the previous frame's value, so feedback loops are allowed", 22, nodeName: "SendFloat")]
    public class SendFloatModule : Module
    {
        /// <summary>
        /// Saved state. The value field records the last In value, so a reloaded node starts from
        /// it.
        /// </summary>
        [System.Serializable]
        public class SendFloatModuleData : PolymorphicModuleData
        {
            public float value;
            public ChannelScope scope;
            public string channel = "";
        }

        [SerializeField]
        SendFloatModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new SendFloatModuleData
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
            SendFloatModuleData loaded;
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out loaded))
            {
                return false;
            }

            this.data = loaded;
            Apply(this.data);
            moduleData = this.data;
            return true;
        }

        void Apply(SendFloatModuleData value)
        {
            // A null name is treated as empty, and surrounding spaces are trimmed so that " a "
            // and "a" name the same channel.
            currentChannel.Value = (value.channel ?? "").Trim();
            input.Value = value.value;
            // A scope number outside the enum, for example from edited save data, falls back to
            // the enum's default member.
            currentScope.Value = System.Enum.IsDefined(typeof(ChannelScope), value.scope)
                ? value.scope
                : default(ChannelScope);
        }

        [InputPort("In", "In", 0)]
        public FloatInput input = new(true);

        // The channel field below binds to this, and GetDerivedModuleData copies it into the save data,
        // so it must be a per-node member.
        public readonly ReactiveProperty<string> currentChannel = new("");

        public readonly ReactiveProperty<ChannelScope> currentScope = new(ChannelScope.Group);

        /// <summary>
        /// The key currently claimed on the bus. Empty means nothing is claimed.
        /// </summary>
        string activeKey = "";
        readonly FeedbackScope scopeResolver = new();

        protected override void SetupEvent()
        {
            // Nothing to wire: the publish happens in LateUpdate.
        }

        // Late, so the value read is the one this frame's producers have settled on.
        void LateUpdate()
        {
            // Resolved every frame, so edits to the name or scope take effect on the next
            // LateUpdate.
            string key = scopeResolver.ResolveKey(this, currentScope.Value, currentChannel.Value);

            // On a key change, the old claim is released before the new one is taken, so the
            // module never holds two keys at once.
            if (key != activeKey)
            {
                if (!string.IsNullOrEmpty(activeKey))
                {
                    FeedbackBus.ReleaseFloat(activeKey, this);
                }

                activeKey = key;

                if (!string.IsNullOrEmpty(activeKey))
                {
                    FeedbackBus.ClaimFloat(activeKey, this);
                }
            }

            // An empty key, such as from a blank channel name, skips publishing entirely.
            if (string.IsNullOrEmpty(activeKey))
            {
                return;
            }

            FeedbackBus.PublishFloat(activeKey, this, input.Value);
        }

        public override void InitCustomUI()
        {
            VisualElement content = new();
            content.Add(new Label("Channel"));
            content.Add(ModuleUIHelper.CreateStringField(currentChannel, this));
            content.Add(ModuleUIHelper.CreateEnumDropdown(currentScope, this));
            GeneratedNode.AddContent(content);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (SendFloatModuleData)md;
            data.channel = currentChannel.Value;
            // Stores the current In value so the next load can restore it into the input.
            data.value = input.Value;
            data.scope = currentScope.Value;
            return data;
        }

        protected override void OnModuleDestroy()
        {
            // Releases the claim so the bus no longer lists this module under its last key.
            if (!string.IsNullOrEmpty(activeKey))
            {
                FeedbackBus.ReleaseFloat(activeKey, this);
            }

            input.Dispose();
        }
    }
}
