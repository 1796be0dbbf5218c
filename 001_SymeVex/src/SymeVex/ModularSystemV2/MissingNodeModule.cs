using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;
using SymeVex.Localization;

namespace SymeVex.ModularSystemV2
{
    // Opaque node standing in for a module that cannot be instantiated right now
    // (plugin absent, or the type was renamed/removed). It owns one port per original
    // connection and a generic passthrough forwarder, so edges keep flowing.
    [NodeCategory("System", "Missing", "Missing node placeholder", priority: 999, registryKey: "__missing__", hidden: true)]
    public class MissingNodeModule : Module
    {
        [Serializable]
        public class PortStub
        {
            public string portID;
            public bool isOutput;
        }

        [Serializable]
        public class MissingNodeData : PolymorphicModuleData
        {
            public string originalModuleID;
            public string originalTypeName;
            public string originalJson;
            public List<PortStub> portStubs = new List<PortStub>();
        }

        [SerializeField] private MissingNodeData missingData;

        private readonly List<DynamicPort<PassthroughWrapper>> stubPorts =
            new List<DynamicPort<PassthroughWrapper>>();

        public string OriginalModuleID => missingData?.originalModuleID;

        // What the project is missing, not the generic name the placeholder answers to
        public override string NodeTitle => "⚠ Missing: " + (missingData?.originalModuleID ?? "?");

        // The node's position with the quarantined payload, ready to persist back
        // when the module's type becomes available again. Preferring the unmodified
        // snapshot keeps keys we do not understand; only the position is refreshed.
        public string GetOriginalJsonForSave()
        {
            if (missingData == null || string.IsNullOrEmpty(missingData.originalJson)) return null;
            // Before the node view exists, the last stored position is used instead of the view's
            // position.
            Vector2 p = GeneratedNode != null ? GeneratedNode.GetPosition() : moduleData.position;
            // "R" formatting round-trips the float exactly, so repeated saves do not drift the
            // stored position.
            string replacement = "\"position\":{\"x\":" + p.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
                                 ",\"y\":" + p.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",\"z\":0.0}";
            // Only the first position object is replaced; this pattern assumes it contains no
            // nested braces, and every other key in the snapshot is kept verbatim.
            return new Regex("\"position\"\\s*:\\s*\\{[^}]*\\}").Replace(
                missingData.originalJson, replacement, 1);
        }
        
        public static MissingNodeModule CreateQuarantined(string moduleID, PolymorphicModuleData data, 
            string rawJson, List<EdgeSaveData> edges, Vector2 position)
        {
            // Returns null when no factory exists or creation fails; callers must handle a null
            // placeholder.
            var module = ModuleFactory.instance?.CreateModule(typeof(MissingNodeModule), position) as MissingNodeModule;
            if (module == null) return null;

            // Rebuild every endpoint this node had from the persisted edges, so the
            // real module gets all of its connections back when it reappears.
            var stubs = new List<PortStub>();
            // Without a guid no edge can be matched to this node, so the placeholder gets no
            // ports.
            string guid = data != null ? data.guidStr : null;
            if (!string.IsNullOrEmpty(guid) && edges != null)
            {
                var seen = new HashSet<string>();
                foreach (var e in edges)
                {
                    // The o:/i: prefixes keep an output and an input with the same port ID as
                    // separate stubs, while repeated edges on one port add only one stub.
                    if (e.fromNodeGUID == guid && seen.Add("o:" + e.fromPortID))
                        stubs.Add(new PortStub { portID = e.fromPortID, isOutput = true });
                    if (e.toNodeGUID == guid && seen.Add("i:" + e.toPortID))
                        stubs.Add(new PortStub { portID = e.toPortID, isOutput = false });
                }
            }

            module.Quarantine(moduleID, data, rawJson, stubs);
            module.GeneratedNode?.SetPosition(position);
            return module;
        }

        // Swap this node into quarantine: keep the original identity and payload,
        // expose one port per connection, and forward any value passthrough-style.
        public void Quarantine(string originalModuleID, PolymorphicModuleData originalBaseData,
            string originalJson, List<PortStub> portStubs)
        {
            // Assumes missingData was already set by OnInitializeDerivedModuleData during Init;
            // calling this earlier would throw.
            missingData.originalModuleID = originalModuleID;
            missingData.originalTypeName = originalBaseData?.typeName ?? "";
            missingData.originalJson = originalJson ?? "";
            missingData.portStubs = portStubs ?? new List<PortStub>();

            // Keep the original identity so saves, labels and MIDI work by node guid
            // exactly as before the plugin went missing.
            if (originalBaseData != null && !string.IsNullOrEmpty(originalBaseData.guidStr))
                moduleData.guidStr = originalBaseData.guidStr;
            if (originalBaseData != null)
                moduleData.userLabel = originalBaseData.userLabel;

            BuildQuarantineUI();
        }

        private void BuildQuarantineUI()
        {
            // With no node view there is nothing to attach ports to; InitCustomUI calls this again
            // later once the payload is known.
            if (GeneratedNode == null) return;

            GeneratedNode.InitDynamicPortContainers();

            var label = new Label(Loc.T("Module type not found\n{0}\nData and connections are preserved.\nThey will be restored once the type is available again.", missingData.originalModuleID));
            label.style.fontSize = 9;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.maxWidth = 180;
            label.style.color = new Color(1f, 0.75f, 0.3f);
            label.style.marginTop = 4;
            label.style.marginBottom = 4;
            GeneratedNode.AddContent(label);

            foreach (var s in missingData.portStubs)
            {
                var dir = s.isOutput ? PortDirection.Output : PortDirection.Input;
                // The port ID doubles as the display name, so the stub shows the original port
                // IDs.
                var dp = new DynamicPort<PassthroughWrapper>(s.portID, s.portID, dir);
                stubPorts.Add(dp);
                GeneratedNode.AddDynamicPortRow(dp.Row, s.isOutput);
            }

            // Forward any value from the first input to every output.
            DynamicPort<PassthroughWrapper> firstInput = null;
            // Only the first input forwards; values arriving on any other stub input are not
            // passed on.
            foreach (var dp in stubPorts)
                if (dp.Port != null && dp.Port.Direction == PortDirection.Input) { firstInput = dp; break; }
            if (firstInput != null)
            {
                firstInput.Port.OnValueChanged.Subscribe(v =>
                {
                    foreach (var dp in stubPorts)
                        if (dp.Port != null && dp.Port.Direction == PortDirection.Output)
                            dp.Port.Value.SetValueAndForceNotify(v);
                }).AddTo(this);
            }

            // Let edges pick up the new stub ports.
            EdgeManager.instance?.RefreshPortSubscriptions();
        }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            missingData = new MissingNodeData { moduleType = ModuleType.Normal, moduleID = id };
            return missingData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MissingNodeData>(baseData, rawJson, out var data))
            {
                missingData = data;
                moduleData = missingData;
                return true;
            }
            // An unknown module type normally arrives as plain base data whose typeName
            // names the original type. Quarantine from anything that at least identifies
            // the module; the raw JSON keeps the rest of the payload verbatim.
            if (baseData != null && missingData != null)
            {
                missingData.originalModuleID = baseData.moduleID;
                missingData.originalTypeName = baseData.typeName;
                // A null raw JSON keeps any snapshot already held instead of erasing it.
                missingData.originalJson = rawJson ?? missingData.originalJson;
                moduleData.position = baseData.position;
                moduleData.userLabel = baseData.userLabel;
                return true;
            }
            return false;
        }

        // Build the stub UI here only when the quarantine payload is already known.
        public override void InitCustomUI()
        {
            // Avoids building the stub UI twice when Quarantine builds it itself after Init.
            if (!string.IsNullOrEmpty(missingData?.originalModuleID))
                BuildQuarantineUI();
        }
        
        protected override void SetupEvent()
        {
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            missingData = (MissingNodeData)md;
            return missingData;
        }

        protected override void OnModuleDestroy()
        {
            // Stub ports are disposed and cleared here so a destroyed placeholder releases them.
            foreach (var dp in stubPorts) dp.Dispose();
            stubPorts.Clear();
        }
    }
}
