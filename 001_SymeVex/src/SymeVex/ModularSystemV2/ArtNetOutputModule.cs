/*
 * Sends DMX frames from the node's DMX input to an Art-Net receiver over UDP. Each incoming frame
 * is copied into a 512-byte buffer, and Update sends that buffer at a throttled rate inside a
 * prebuilt ArtDmx packet. InitArtNet opens the socket and writes the packet header. It runs at
 * setup and again whenever the interface dropdown changes. The universe and enabled values live
 * both in the saved data and in reactive mirrors, which GetDerivedModuleData copies back into the
 * data before saving. Send and init failures are caught and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("I/O", "ArtNet Output", "ArtNet Output", 0, "artnet_output")]
    public class ArtNetOutputModule : Module
    {
        [InputPort("DMX", "DMX In")]
        public DMXInput dmxInput = new DMXInput();

        [Serializable]
        public class ArtNetOutputModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Persisted universe; the UI clamps it to 0..32767 so it fits the 15-bit Net/SubUni
            /// field of the packet.
            /// </summary>
            public int universe = 0;
            public string targetIP = "192.168.1.200";
            public int port = 6454;
            public bool enabled = true;
            public string bindAddress = ""; // 送信元インタフェース(空=自動)
        }

        [SerializeField] private ArtNetOutputModuleData moduleDataInternal;

        private UdpClient udpClient;
        /// <summary>
        /// Holds the 18-byte ArtDmx header followed by 512 channel bytes. The header is written in
        /// InitArtNet, and afterwards only bytes 14–15 and 18 onward change.
        /// </summary>
        private byte[] artNetPacket = new byte[522 + 8];
        /// <summary>
        /// Latest DMX frame, written by the input subscription and copied into the packet on every
        /// send. The last frame therefore keeps being resent even when no new input arrives.
        /// </summary>
        private byte[] dmxData = new byte[512];
        private float lastSendTime;
        /// <summary>
        /// Minimum seconds between sends, roughly 30 packets per second; Update runs once per
        /// frame, so a lower frame rate lowers the send rate too.
        /// </summary>
        private const float sendInterval = 0.033f;

        /// <summary>
        /// Kept in step with moduleDataInternal.enabled by both toggles, and copied back into it by
        /// GetDerivedModuleData; sending itself checks the data field.
        /// </summary>
        private ReactiveProperty<bool> isEnabled = new ReactiveProperty<bool>(true);
        /// <summary>
        /// Every change is pushed into packet bytes 14–15 by the subscription made in SetupEvent.
        /// </summary>
        private ReactiveProperty<int> universe = new ReactiveProperty<int>(0);

        // ==================== Save/Load ====================

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            // Fresh data keeps the field defaults: universe 0, port 6454, enabled, automatic
            // interface.
            moduleDataInternal = new ArtNetOutputModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return moduleDataInternal;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out ArtNetOutputModuleData data))
            {
                moduleDataInternal = data;
                // The reactive mirrors are refreshed from the loaded data so that
                // GetDerivedModuleData does not write stale values over it on the next save.
                isEnabled.Value = moduleDataInternal.enabled;
                universe.Value = moduleDataInternal.universe;
                moduleData = moduleDataInternal;
                return true;
            }
            return false;
        }

        // ==================== Setup ====================

        protected override void SetupEvent()
        {
            // Runs before the subscriptions so the header is in place; the universe subscription
            // then writes bytes 14–15 once more.
            InitArtNet();

            // DMX受信を購読
            dmxInput.OnDMXChanged
                .Subscribe(data =>
                {
                    // While disabled, incoming frames are dropped, so dmxData keeps the last frame
                    // received while enabled.
                    if (!moduleDataInternal.enabled) return;
                    if (data == null) return;

                    // Array.Copy throws if the incoming array holds fewer than 512 bytes.
                    Array.Copy(data.data, dmxData, 512);
                })
                .AddTo(this);

            // A UniRx ReactiveProperty emits its current value on subscribe, so this also runs
            // once immediately.
            universe
                .Subscribe(u =>
                {
                    UpdateUniverseInPacket();
                })
                .AddTo(this);
        }

        /// <summary>
        /// Returns Auto first with an empty IP, then every IPv4 address of each interface that is
        /// up, labelled "name - address". An interface with several IPv4 addresses gives several
        /// entries.
        /// </summary>
        private List<(string name, string ip)> GetNetworkInterfaces()
        {
            var list = new List<(string, string)>();
            list.Add(("Auto", ""));
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(($"{ni.Name} - {addr.Address}", addr.Address.ToString()));
                }
            }
            return list;
        }

        private void InitArtNet()
        {
            try
            {
                // Closing the previous client first means a rebind from the dropdown does not
                // leave the old socket open.
                udpClient?.Close();

                if (!string.IsNullOrEmpty(moduleDataInternal.bindAddress))
                {
                    // Port 0 lets the OS choose the source port. A malformed address makes Parse
                    // throw into the catch, leaving udpClient as the already-closed old client (or
                    // null), so later sends fail and are logged.
                    var localEP = new IPEndPoint(IPAddress.Parse(moduleDataInternal.bindAddress), 0);
                    udpClient = new UdpClient(localEP);
                }
                else
                {
                    udpClient = new UdpClient();
                }
                // Needed for sends to a broadcast target such as 255.255.255.255.
                udpClient.EnableBroadcast = true;

                // ArtNet header
                artNetPacket[0] = (byte)'A'; artNetPacket[1] = (byte)'r'; artNetPacket[2] = (byte)'t';
                artNetPacket[3] = (byte)'-'; artNetPacket[4] = (byte)'N'; artNetPacket[5] = (byte)'e'; artNetPacket[6] = (byte)'t'; artNetPacket[7] = 0;
                artNetPacket[8] = 0; // Low byte of opcode
                artNetPacket[9] = 0x50; // High byte of opcode (OpDmx = 0x5000)
                artNetPacket[10] = 0; // ProtVerHi
                artNetPacket[11] = 14; // ProtVerLo
                artNetPacket[12] = 0; // Sequence
                artNetPacket[13] = 0; // Physical

                // Universe
                UpdateUniverseInPacket();

                // Length (512 channels)
                artNetPacket[16] = 2; // halfHi (512 = 0x0200, so high byte = 2)
                artNetPacket[17] = 0;   // halfLo

                Debug.Log($"[ArtNet Output] Initialized (bind: {(string.IsNullOrEmpty(moduleDataInternal.bindAddress) ? "Auto" : moduleDataInternal.bindAddress)})");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ArtNet Output] Init failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the universe little-endian into SubUni (byte 14) and Net (byte 15), with Net
        /// masked to 7 bits. Example: universe 300 gives 44 in byte 14 and 1 in byte 15; 32767
        /// gives 0xFF and 0x7F.
        /// </summary>
        private void UpdateUniverseInPacket()
        {
            int u = universe.Value;
            artNetPacket[14] = (byte)(u & 0xFF);
            artNetPacket[15] = (byte)((u >> 8) & 0x7F);
        }

        // ==================== Update ====================

        private void Update()
        {
            if (!moduleDataInternal.enabled) return;

            // Time.time follows Time.timeScale, so with a scale of zero it stops advancing and no
            // further packets go out.
            if (Time.time - lastSendTime < sendInterval) return;

            lastSendTime = Time.time;
            SendArtNet();
        }

        /// <summary>
        /// Copies the current frame into bytes 18–529 and sends the whole 530-byte packet.
        /// </summary>
        private void SendArtNet()
        {
            try
            {
                // Copy DMX data to packet
                Array.Copy(dmxData, 0, artNetPacket, 18, 512);

                // Determine target IP
                IPAddress targetAddr;
                // The target is parsed on every send, so edits from the Target IP field take
                // effect on the next tick. An unparsable address throws and logs an error on every
                // tick.
                if (moduleDataInternal.targetIP == "255.255.255.255")
                {
                    targetAddr = IPAddress.Broadcast;
                }
                else
                {
                    targetAddr = IPAddress.Parse(moduleDataInternal.targetIP);
                }

                var endpoint = new IPEndPoint(targetAddr, moduleDataInternal.port);
                udpClient.Send(artNetPacket, artNetPacket.Length, endpoint);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ArtNet Output] Send failed: {ex.Message}");
            }
        }

        // ==================== UI ====================

        public override void InitCustomUI()
        {
            var root = new VisualElement();

            // Target IP
            var ipRow = new VisualElement();
            ipRow.style.flexDirection = FlexDirection.Row;
            var ipLabel = new Label("Target IP:");
            ipLabel.style.width = 70;
            var ipField = new TextField();
            ipField.value = moduleDataInternal.targetIP;
            ipField.style.flexGrow = 1;
            ipField.RegisterValueChangedCallback(evt =>
            {
                moduleDataInternal.targetIP = evt.newValue;
                UpdateStatusLabel();
            });
            ipRow.Add(ipLabel);
            ipRow.Add(ipField);
            root.Add(ipRow);

            // Universe
            var universeRow = new VisualElement();
            universeRow.style.flexDirection = FlexDirection.Row;
            universeRow.style.marginTop = 5;
            var universeLabel = new Label("Universe:");
            universeLabel.style.width = 70;
            var universeField = new IntegerField();
            universeField.value = moduleDataInternal.universe;
            universeField.style.flexGrow = 1;
            universeField.RegisterValueChangedCallback(evt =>
            {
                // Clamped to the 15 bits the packet can carry; when clamping changed the value,
                // the field is corrected without raising another change event.
                int clamped = Mathf.Clamp(evt.newValue, 0, 32767);
                // Setting the reactive value rewrites packet bytes 14–15 through the SetupEvent
                // subscription.
                universe.Value = clamped;
                moduleDataInternal.universe = clamped;
                if (evt.newValue != clamped)
                    universeField.SetValueWithoutNotify(clamped);
                UpdateStatusLabel();
            });
            universeRow.Add(universeLabel);
            universeRow.Add(universeField);
            root.Add(universeRow);

            // Bind Interface dropdown
            var ifaceRow = new VisualElement();
            ifaceRow.style.flexDirection = FlexDirection.Row;
            ifaceRow.style.marginTop = 5;
            var ifaceLabel = new Label("Interface:");
            ifaceLabel.style.width = 70;
            // The interface list is a snapshot taken when the UI is built.
            var interfaces = GetNetworkInterfaces();
            var ifaceDropdown = new DropdownField();
            ifaceDropdown.choices = interfaces.Select(x => x.name).ToList();
            ifaceDropdown.style.flexGrow = 1;
            // Set current selection
            int selectedIndex = interfaces.FindIndex(x => x.ip == moduleDataInternal.bindAddress);
            // If the saved address is not among the current interfaces, Auto is shown but
            // bindAddress keeps its saved value.
            ifaceDropdown.index = selectedIndex >= 0 ? selectedIndex : 0;
            ifaceDropdown.RegisterValueChangedCallback(evt =>
            {
                // Matches by display name, so duplicate names resolve to the first entry. With no
                // match, FirstOrDefault yields a tuple with a null IP, which InitArtNet treats
                // like Auto.
                var selected = interfaces.FirstOrDefault(x => x.name == evt.newValue);
                moduleDataInternal.bindAddress = selected.ip;
                InitArtNet(); // Reconnect with new interface
            });
            ifaceRow.Add(ifaceLabel);
            ifaceRow.Add(ifaceDropdown);
            root.Add(ifaceRow);

            // Enabled toggle
            var enabledToggle = new Toggle("Enabled");
            enabledToggle.value = moduleDataInternal.enabled;
            enabledToggle.style.marginTop = 5;
            enabledToggle.RegisterValueChangedCallback(evt =>
            {
                // Both the data field and the mirror are set so that sending and saving agree.
                moduleDataInternal.enabled = evt.newValue;
                isEnabled.Value = evt.newValue;
            });
            root.Add(enabledToggle);

            // Status
            statusLabel = new Label();
            statusLabel.style.marginTop = 10;
            statusLabel.style.fontSize = 10;
            statusLabel.style.color = new Color(0.6f, 0.6f, 0.6f);
            UpdateStatusLabel();
            root.Add(statusLabel);

            GeneratedNode.AddContent(root);
        }

        /// <summary>
        /// Null until InitCustomUI runs, which makes UpdateStatusLabel a no-op before then.
        /// </summary>
        private Label statusLabel;

        private void UpdateStatusLabel()
        {
            if (statusLabel != null)
            {
                statusLabel.text = $"→ {moduleDataInternal.targetIP}:{moduleDataInternal.port} (Universe {moduleDataInternal.universe})";
            }
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The reactive values are written back before the data object is returned for saving.
            moduleDataInternal.enabled = isEnabled.Value;
            moduleDataInternal.universe = universe.Value;
            md = moduleDataInternal;
            return md;
        }

        /// <summary>
        /// Compact control view; its toggle sets the same two fields as the one in InitCustomUI.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            var root = new VisualElement();

            var label = new Label("ArtNet Output");
            root.Add(label);

            var enabledToggle = new Toggle("Enabled");
            enabledToggle.value = isEnabled.Value;
            enabledToggle.RegisterValueChangedCallback(evt =>
            {
                isEnabled.Value = evt.newValue;
                moduleDataInternal.enabled = evt.newValue;
            });
            root.Add(enabledToggle);

            return root;
        }

        private void OnDestroy()
        {
            // Releases the socket before the base cleanup runs.
            udpClient?.Close();
            Debug.Log("[ArtNet Output] Closed");
            base.OnDestroy();
        }
    }
}
