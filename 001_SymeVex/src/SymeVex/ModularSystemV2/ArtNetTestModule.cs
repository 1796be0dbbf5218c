/*
 * Sends a fixed test frame over Art-Net: on each send tick it copies the 512 channel bytes held in
 * the saved module data into an ArtDmx packet for universe 0 and sends it by UDP to the configured
 * target. The ALL 255 and ALL 0 buttons overwrite that saved buffer, so the next packet carries
 * the new level. The source interface is a ReactiveProperty exposed as a control endpoint. Any
 * change to it, whether from the dropdown or from outside, reopens the socket through the
 * subscription made in SetupEvent, and the dropdown follows outside changes. Send errors are
 * swallowed.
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
    [NodeCategory("I/O", "Debug", "ArtNet Test", 0, "artnet_test")]
    public class ArtNetTestModule : Module
    {
        [Serializable]
        public class ArtNetTestModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// The channel levels that are sent, stored in the save data so they persist with the
            /// module. SendArtNet copies exactly 512 bytes, so a shorter array makes every send
            /// fail silently.
            /// </summary>
            public byte[] dmxData = new byte[512];
            public string targetIP = "192.168.1.200";
            public int port = 6454;
            public bool enabled = true;
            public string bindAddress = ""; // 送信元インタフェース(空=自動)
        }

        [SerializeField] private ArtNetTestModuleData artNetTestModuleData;
        
        private UdpClient udpClient;
        /// <summary>
        /// Same 530-byte layout: an 18-byte header, then 512 channels.
        /// </summary>
        private byte[] artNetPacket = new byte[522 + 8];
        private float lastSendTime;
        /// <summary>
        /// At most about 30 sends per second, further bounded by the frame rate.
        /// </summary>
        private const float sendInterval = 0.033f;
        
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            artNetTestModuleData = new ArtNetTestModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return artNetTestModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out ArtNetTestModuleData data))
            {
                // The bindAddress reactive value is seeded from this data later, in SetupEvent.
                artNetTestModuleData = data;
                moduleData = artNetTestModuleData;
                return true;
            }

            return false;
        }

        // ==================== Setup ====================

        private List<ControlOption> InterfaceOptions
            => GetNetworkInterfaces().Select(x => new ControlOption(x.ip, x.name)).ToList();

        /// <summary>
        /// Returns Auto first with an empty IP, then each IPv4 address of every interface that is
        /// up; the same list backs both InterfaceOptions and the dropdown.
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

        // Bound interface IP ("" = Auto).
        [Endpoint("interface", "Interface", Options = nameof(InterfaceOptions))]
        public ReactiveProperty<string> bindAddress = new ReactiveProperty<string>("");

        protected override void SetupEvent()
        {
            // Seeds the reactive value from saved data before subscribing; null becomes empty,
            // meaning Auto.
            bindAddress.Value = artNetTestModuleData.bindAddress ?? "";
            // A UniRx ReactiveProperty emits its current value on subscribe, so InitArtNet runs
            // once here and again on every change. Each change is also written into the save data.
            bindAddress
                .Subscribe(ip =>
                {
                    artNetTestModuleData.bindAddress = ip ?? "";
                    InitArtNet();
                })
                .AddTo(this);

        }

        private void InitArtNet()
        {
            try
            {
                udpClient?.Close();

                // An empty address lets the client bind to any interface. Otherwise port 0 lets
                // the OS choose the source port, and a malformed address throws into the catch
                // without opening a new socket.
                if (!string.IsNullOrEmpty(artNetTestModuleData.bindAddress))
                {
                    var localEP = new IPEndPoint(IPAddress.Parse(artNetTestModuleData.bindAddress), 0);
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
                // Nothing else writes these two bytes, so this module always sends on universe 0.
                artNetPacket[14] = 0; // SubUni (Low)
                artNetPacket[15] = 0; // Net (High)

                // Length (512 channels)
                artNetPacket[16] = 2; // halfHi (512 = 0x0200, so high byte = 2)
                artNetPacket[17] = 0;   // halfLo

                Debug.Log($"[ArtNet] Initialized (bind: {(string.IsNullOrEmpty(artNetTestModuleData.bindAddress) ? "Auto" : artNetTestModuleData.bindAddress)})");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ArtNet] Init failed: {ex.Message}");
            }
        }
        
        // ==================== Update ====================

        private void Update()
        {
            if (!artNetTestModuleData.enabled) return;
            
            // Time.time follows Time.timeScale, so with a scale of zero it stops advancing and
            // sending stops.
            if (Time.time - lastSendTime < sendInterval) return;
            
            lastSendTime = Time.time;
            SendArtNet();
        }

        /// <summary>
        /// Reads straight from the saved buffer, so button presses show up on the next send. Any
        /// exception, including a bad target address, is swallowed.
        /// </summary>
        private void SendArtNet()
        {
            try
            {
                // Copy DMX data to packet
                Array.Copy(artNetTestModuleData.dmxData, 0, artNetPacket, 18, 512);

                // Determine target IP
                IPAddress targetAddr;
                // The target is parsed on every send, so Target IP edits apply on the next tick.
                if (artNetTestModuleData.targetIP == "255.255.255.255")
                {
                    targetAddr = IPAddress.Broadcast;
                }
                else
                {
                    targetAddr = IPAddress.Parse(artNetTestModuleData.targetIP);
                }

                var endpoint = new IPEndPoint(targetAddr, artNetTestModuleData.port);
                udpClient.Send(artNetPacket, artNetPacket.Length, endpoint);
            }
            catch (Exception)
            {
                // Silently fail to avoid spam
            }
        }
        
        /// <summary>
        /// Fills the saved buffer; the new level goes out on the next send tick.
        /// </summary>
        private void SetAllChannels(byte value)
        {
            for (int i = 0; i < 512; i++)
            {
                artNetTestModuleData.dmxData[i] = value;
            }
            Debug.Log($"[ArtNet] All channels set to {value}");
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
            ipField.value = artNetTestModuleData.targetIP;
            ipField.style.flexGrow = 1;
            ipField.RegisterValueChangedCallback(evt =>
            {
                // Read on the next send; the info label below is not refreshed.
                artNetTestModuleData.targetIP = evt.newValue;
            });
            ipRow.Add(ipLabel);
            ipRow.Add(ipField);
            root.Add(ipRow);

            // Bind Interface dropdown (value = actual bind IP)
            var ifaceRow = new VisualElement();
            ifaceRow.style.flexDirection = FlexDirection.Row;
            ifaceRow.style.marginTop = 5;
            var ifaceLabel = new Label("Interface:");
            ifaceLabel.style.width = 70;
            var interfaces = GetNetworkInterfaces();
            var ifaceDropdown = new DropdownField();
            ifaceDropdown.choices = interfaces.Select(x => x.name).ToList();
            ifaceDropdown.style.flexGrow = 1;
            // The selection follows the reactive value, which SetupEvent has already seeded from
            // saved data.
            int selectedIndex = interfaces.FindIndex(x => x.ip == bindAddress.Value);
            ifaceDropdown.index = selectedIndex >= 0 ? selectedIndex : 0;
            ifaceDropdown.RegisterValueChangedCallback(evt =>
            {
                var selected = interfaces.FirstOrDefault(x => x.name == evt.newValue);
                // Unmatched names give a null IP, which is stored as empty, meaning Auto.
                bindAddress.Value = selected.ip ?? "";
            });
            // Keeps the dropdown in step with changes made through the endpoint.
            // SetValueWithoutNotify avoids feeding the change back into bindAddress, and addresses
            // not in the list leave the dropdown as it is.
            bindAddress
                .Subscribe(ip =>
                {
                    int idx = interfaces.FindIndex(x => x.ip == (ip ?? ""));
                    if (idx >= 0) ifaceDropdown.SetValueWithoutNotify(interfaces[idx].name);
                })
                .AddTo(this);
            ifaceRow.Add(ifaceLabel);
            ifaceRow.Add(ifaceDropdown);
            // Ties the dropdown to the "interface" key used by the Endpoint attribute on
            // bindAddress.
            ControlEndpointAnchors.Register(this, "interface", ifaceDropdown);
            root.Add(ifaceRow);

            // Enabled toggle
            var enabledToggle = new Toggle("Enabled");
            enabledToggle.value = artNetTestModuleData.enabled;
            enabledToggle.style.marginTop = 5;
            enabledToggle.RegisterValueChangedCallback(evt =>
            {
                // Checked by Update; unlike bindAddress, this value has no reactive mirror.
                artNetTestModuleData.enabled = evt.newValue;
            });
            root.Add(enabledToggle);

            // Test buttons
            var buttonRow = new VisualElement();
            buttonRow.style.flexDirection = FlexDirection.Row;
            buttonRow.style.marginTop = 10;

            var allOnButton = new Button(() => SetAllChannels(255));
            allOnButton.text = "ALL 255";
            allOnButton.style.flexGrow = 1;
            allOnButton.style.height = 40;

            var allOffButton = new Button(() => SetAllChannels(0));
            allOffButton.text = "ALL 0";
            allOffButton.style.flexGrow = 1;
            allOffButton.style.height = 40;
            allOffButton.style.marginLeft = 5;

            buttonRow.Add(allOnButton);
            buttonRow.Add(allOffButton);
            root.Add(buttonRow);

            // Info label
            var infoLabel = new Label($"Sending to {artNetTestModuleData.targetIP}:{artNetTestModuleData.port}");
            infoLabel.style.marginTop = 10;
            infoLabel.style.fontSize = 10;
            root.Add(infoLabel);

            GeneratedNode.AddContent(root);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // Returns the live data object; bindAddress is already in it because the subscription
            // writes back every change.
            md = artNetTestModuleData;
            return md;
        }

        protected override void OnModuleDestroy()
        {
            // Releases the socket when the module is torn down.
            udpClient?.Close();
            Debug.Log("[ArtNet] Closed");
        }
    }
}
