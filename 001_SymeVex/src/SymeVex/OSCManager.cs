/*
 * Owns an OSC server and client and exposes their five settings as reactive properties. Init seeds
 * those properties from SystemSettings, falling back to defaults where values are missing. It then
 * subscribes each property so it drives the server or client, and saves every later change back to
 * SystemSettings. Incoming messages are republished through OnDataReceived. SetOSCManagerData and
 * GetOSCManagerData move the same five settings in and out as plain data.
 */
using System;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using uOSC;

namespace SymeVex
{
    public class OSCManager : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField]
        private uOSC.uOscServer server;

        /// <summary>
        /// The serialized initial values here (true, 2001) are overwritten in Init from
        /// SystemSettings.
        /// </summary>
        [SerializeField]
        private ReactiveProperty<bool> oscInputToggle = new(true);

        public ReactiveProperty<bool> OscInputToggle => oscInputToggle;

        [SerializeField]
        private ReactiveProperty<int> inputPort = new(2001);

        public ReactiveProperty<int> InputPort => inputPort;

        /// <summary>
        /// Every message the server receives is forwarded here and exposed as OnDataReceived.
        /// </summary>
        private Subject<uOSC.Message> onDataReceivedSubject = new();
        public IObservable<uOSC.Message> OnDataReceived => onDataReceivedSubject;


        [Header("Output")]
        [SerializeField]
        private uOSC.uOscClient client;

        [SerializeField]
        private ReactiveProperty<bool> oscOutputToggle = new(true);

        public ReactiveProperty<bool> OscOutputToggle => oscOutputToggle;

        [SerializeField]
        private ReactiveProperty<string> ipAddress = new("");

        public ReactiveProperty<string> IpAddress => ipAddress;

        [SerializeField]
        private ReactiveProperty<int> outputPort = new(2000);

        public ReactiveProperty<int> OutputPort => outputPort;

        private void Start()
        {
            Init();
        }

        private void Init()
        {
            // Load from SystemSettings
            var settings = SymeVex.Serialize.SystemSettings.Values;
            // Ports of zero or below fall back to defaults; for example, a stored input port of 0
            // becomes 3170.
            inputPort.Value = settings.oscInputPort > 0 ? settings.oscInputPort : 3170;
            ipAddress.Value = string.IsNullOrEmpty(settings.oscOutputAddress) ? "127.0.0.1" : settings.oscOutputAddress;
            outputPort.Value = settings.oscOutputPort > 0 ? settings.oscOutputPort : 3171;
            // The enable flags are taken as stored, with no fallback.
            oscInputToggle.Value = settings.oscInputEnabled;
            oscOutputToggle.Value = settings.oscOutputEnabled;

            // Port and address subscriptions are registered before the toggle subscriptions, and
            // each fires immediately with its current value, so the server and client endpoints
            // are set before they are started.
            inputPort.Subscribe(value => 
            {
                server.port = value;
            }).AddTo(this);
            
            ipAddress.Subscribe(value =>
            {
                client.address = value;
            }).AddTo(this);
            
            outputPort.Subscribe(value =>
            {
                client.port = value;
            }).AddTo(this);
            

            // Fires immediately as well, starting or stopping the server; a later port change only
            // assigns server.port, with no restart done here.
            oscInputToggle.Subscribe(value =>
            {
                if (value)
                {
                    server.StartServer();
                }
                else
                {
                    server.StopServer();
                }
            }).AddTo(this);
            
            oscOutputToggle.Subscribe(value =>
            {
                if (value)
                {
                    client.StartClient();
                }
                else
                {
                    client.StopClient();
                }
            }).AddTo(this);

            // Persist changes to SystemSettings (skip initial fire, only on actual changes)
            oscInputToggle.Skip(1).Subscribe(_ => PersistToSystemSettings()).AddTo(this);
            // Skip(1) drops the value replayed on subscribe; after that, each change writes all
            // five fields and saves, so SetOSCManagerData changing all five values saves five
            // times.
            inputPort.Skip(1).Subscribe(_ => PersistToSystemSettings()).AddTo(this);
            oscOutputToggle.Skip(1).Subscribe(_ => PersistToSystemSettings()).AddTo(this);
            ipAddress.Skip(1).Subscribe(_ => PersistToSystemSettings()).AddTo(this);
            outputPort.Skip(1).Subscribe(_ => PersistToSystemSettings()).AddTo(this);

            // OSC値を受け取るイベントのリスナーを登録
            server.onDataReceived.AddListener((message) =>
            {
                // Registered in Init and removed in OnDestroy by RemoveAllListeners, which also
                // drops any other runtime listeners on that event.
                onDataReceivedSubject.OnNext(message);
            });
            
        }

        /// <summary>
        /// Always writes all five values together, not just the one that changed.
        /// </summary>
        private void PersistToSystemSettings()
        {
            var settings = SymeVex.Serialize.SystemSettings.Values;
            settings.oscInputEnabled = oscInputToggle.Value;
            settings.oscInputPort = inputPort.Value;
            settings.oscOutputEnabled = oscOutputToggle.Value;
            settings.oscOutputAddress = ipAddress.Value;
            settings.oscOutputPort = outputPort.Value;
            SymeVex.Serialize.SystemSettings.Save();
        }

        /// <summary>
        /// OSCメッセージを送信する
        /// </summary>
        /// <param name="address">送信先アドレス</param>
        /// <param name="values">送信する値</param>
        public void SendOSCMessage(string address, params object[] values)
        {
            client.Send(address, values);
        }
        /// <summary>
        /// A serializable snapshot of the five settings used by SetOSCManagerData and
        /// GetOSCManagerData.
        /// </summary>
        [System.Serializable]
        public class OSCManagerData
        {
            public bool oscInputToggle;
            public int inputPort;
            public bool oscOutputToggle;
            public string ipAddress;
            public int outputPort;
        }

        /// <summary>
        /// AppStateからOSCManagerの設定を適用する
        /// </summary>
        /// <param name="data">適用するデータ</param>
        /// <returns>設定が適用されたか</returns>
        public bool SetOSCManagerData(OSCManagerData data)
        {
            // Rejects null, a zero port or an empty address, returning false and leaving every
            // property unchanged.
            if (data == null || data.outputPort == 0 || data.inputPort == 0 || string.IsNullOrEmpty(data.ipAddress))
            {
                return false;
            }
            // Endpoints are assigned before the toggles, so any start triggered by the toggles
            // uses the new address and ports.
            inputPort.Value = data.inputPort;
            ipAddress.Value = data.ipAddress;
            outputPort.Value = data.outputPort;
            oscInputToggle.Value = data.oscInputToggle;
            oscOutputToggle.Value = data.oscOutputToggle;
            return true;
        }
        /// <summary>
        /// OSCManagerの設定を取得する
        /// </summary>
        /// <returns>設定</returns>
        public OSCManagerData GetOSCManagerData()
        {
            // Returns a new object, so later changes to the manager do not show up in it.
            return new OSCManagerData
            {
                oscInputToggle = oscInputToggle.Value,
                inputPort = inputPort.Value,
                oscOutputToggle = oscOutputToggle.Value,
                ipAddress = ipAddress.Value,
                outputPort = outputPort.Value
            };
        }

        private void OnDestroy()
        {
            // リスナーを削除
            server.onDataReceived.RemoveAllListeners();
        }
    }
}
