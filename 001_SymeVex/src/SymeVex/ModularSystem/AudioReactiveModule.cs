/*
 * Turns a live audio input into a 0–1 float stream for the modular graph by hosting a Lasp
 * AudioLevelTracker on a child GameObject. Init loads or creates the serializable settings, copies
 * them into the private fields, builds the tracker for the chosen device and starts a per-frame
 * loop. That loop pushes the fields into the tracker and emits its normalizedLevel on
 * audioLevelOutput and currentAudioLevel. Input ports and the two dropdowns only edit those fields
 * or rebuild the tracker, and GetDerivedModuleData writes the fields back for saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Lasp;
using TMPro;
using UniRx;
using UnityEngine;
using Color = UnityEngine.Color;

namespace SymeVex.ModularSystem
{
    public class AudioReactiveModule : Module
    {
        /// <summary>
        /// Saved settings for this module; filterType is kept as the int value of FilterType, and
        /// deviceID is the device ID string, not its display name.
        /// </summary>
        [Serializable]
        public class AudioReactiveModuleData : PolymorphicModuleData
        {
            public string deviceID;
            public int filterType;
            public float dynamicRange;
            public float fallSpeed;
            public bool autoGain;
            public float gain;
        }
        
        [SerializeField] private AudioReactiveModuleData audioReactiveModuleData;
        [Header("In")] 
        [SerializeField] private FloatInput dynamicRangeInput;
        [SerializeField] private FloatInput fallSpeedInput;
        [SerializeField] private BoolInput autoGainInput;
        [SerializeField] private FloatInput gainInput;
        
        //----------------------------
        // ugui
        [Header("ugui")]
        [SerializeField] private TMP_Dropdown deviceDropdown;
        [SerializeField] private TMP_Dropdown filterDropdown;
        
        // Out
        [Header("Out")]
        [SerializeField] private FloatOutput audioLevelOutput;
        
        // Audio settings
        [Header("Audio Settings")]
        [SerializeField] private FilterType filterType;
        /// <summary>
        /// The inspector range 0–40 matches the clamp that SetupEvent applies to values arriving on
        /// dynamicRangeInput.
        /// </summary>
        [Range(0, 40)] [SerializeField] private float dynamicRange = 20f;
        [Range(0, 1)] [SerializeField] private float fallSpeed = 0.5f;
        [SerializeField] private bool autoGain = true;
        [SerializeField] private float gain = 0.5f;

        // Device selection
        [Header("Device Selection")]
        [SerializeField] private string currentDeviceID;
        
        /// <summary>
        /// Rebuilt by SetupAudioDevice on each device change; it stays null while no device has
        /// been found, and the per-frame loop checks for that before touching it.
        /// </summary>
        private AudioLevelTracker audioLevelTracker;
        /// <summary>
        /// Child object that holds the tracker; destroying it is how an old tracker is discarded.
        /// </summary>
        private GameObject laspGameObject;
        
        /// <summary>
        /// Mirrors the last emitted level for code that reads the module directly instead of
        /// through the output port.
        /// </summary>
        public ReactiveProperty<float> currentAudioLevel = new ReactiveProperty<float>(0);
        
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // A fresh data object is made first, so a new module, or one whose cast fails, still
            // has data to share.
            audioReactiveModuleData = new AudioReactiveModuleData();
            // The base gets no data here; this class fills in moduleData and assigns it itself
            // below.
            base.Init(null, null, id);
            
            //--------------------------
            // 共通のModuleData初期化
            audioReactiveModuleData.moduleType = ModuleType.Normal;
            audioReactiveModuleData.moduleID = id;
            
            if(_moduleData is null)
            {
                // New modules get a GUID as 32 hex digits without hyphens ("N" format), plus the
                // GameObject's name.
                audioReactiveModuleData.guidStr = Guid.NewGuid().ToString("N");
                audioReactiveModuleData.moduleName = name;
            }
            else
            {
                // データ読み込み
                if(PolymorphicModuleData.TryCast(_moduleData, rawJson, out AudioReactiveModuleData result))
                {
                    // The loaded object replaces the fresh one, so moduleType and moduleID come
                    // from the file rather than from the assignments above.
                    audioReactiveModuleData = result;
                    currentDeviceID = audioReactiveModuleData.deviceID;
                    filterType = (FilterType)audioReactiveModuleData.filterType;
                    dynamicRange = audioReactiveModuleData.dynamicRange;
                    fallSpeed = audioReactiveModuleData.fallSpeed;
                    autoGain = audioReactiveModuleData.autoGain;
                    gain = audioReactiveModuleData.gain;
                    
                    // Positionの適用
                    gameObject.transform.localPosition = audioReactiveModuleData.position;
                    SetupMidiFromModuleData(audioReactiveModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            // Module側でもModuleDataを共有
            moduleData = audioReactiveModuleData;

            // 初期化
            InitializeAudio();
            // Called without await; the async method returns at its first await, and monitoring
            // starts about 15 frames later.
            OutputAudioLevel();
        }

        /// <summary>
        /// With no saved ID, the first entry of AudioSystem.InputDevices is used; with no devices
        /// at all, no tracker is built and nothing is emitted until a device is picked in the
        /// dropdown.
        /// </summary>
        private void InitializeAudio()
        {
            // デフォルトで最初のデバイスを選択
            if (string.IsNullOrEmpty(currentDeviceID) && AudioSystem.InputDevices.Any())
            {
                var firstDevice = AudioSystem.InputDevices.First();
                currentDeviceID = firstDevice.ID;
                Debug.Log($"デフォルトオーディオデバイス選択: {firstDevice.Name}");
            }

            // AudioLevelTrackerセットアップ
            if (!string.IsNullOrEmpty(currentDeviceID))
            {
                SetupAudioDevice(currentDeviceID);
            }
            else
            {
                Debug.LogWarning("オーディオデバイスが見つかりません");
            }
        }

        /// <summary>
        /// Replaces any existing tracker with one on a new child object and copies filter, dynamic
        /// range and fall speed into it; autoGain and gain reach it on the next pass of the loop in
        /// OutputAudioLevel.
        /// </summary>
        private void SetupAudioDevice(string deviceID)
        {
            // 既存のオーディオトラッカーを削除
            if (laspGameObject != null)
            {
                Destroy(laspGameObject);
            }

            // 新しい専用空オブジェクトにAudioLevelTrackerを追加
            laspGameObject = new GameObject("AudioLevelTracker");
            // Parenting to this module means the tracker object is destroyed together with the
            // module's hierarchy.
            laspGameObject.transform.SetParent(transform);
            audioLevelTracker = laspGameObject.AddComponent<AudioLevelTracker>();
            
            // パラメータ設定
            audioLevelTracker.deviceID = deviceID;
            audioLevelTracker.filterType = filterType;
            audioLevelTracker.dynamicRange = dynamicRange;
            audioLevelTracker.fallSpeed = fallSpeed;
            
            Debug.Log($"AudioLevelTracker 初期化完了: {deviceID}");
        }
        
        /// <summary>
        /// Waits 15 frames, then, on every frame while a tracker exists, copies all five settings
        /// into it and publishes its normalizedLevel; AddTo(this) ends the loop when the module is
        /// destroyed.
        /// </summary>
        private async void OutputAudioLevel()
        {
            // 数フレーム遅延してから監視を始める
            await UniTask.DelayFrame(15);

            // 監視開始
            Observable.EveryUpdate()
                .Where(_ => audioLevelTracker != null)
                .Subscribe(_ =>
                {
                    // 動的にパラメータ更新
                    audioLevelTracker.filterType = filterType;
                    // Settings are pushed every frame, so edits from ports or dropdowns, and a
                    // tracker rebuilt by SetupAudioDevice, pick them up within one frame.
                    audioLevelTracker.dynamicRange = dynamicRange;
                    audioLevelTracker.fallSpeed = fallSpeed;
                    audioLevelTracker.autoGain = autoGain;
                    audioLevelTracker.gain = gain;
                    
                    float normalizedLevel = audioLevelTracker.normalizedLevel;
                    currentAudioLevel.Value = normalizedLevel;
                    
                    // Sent every frame even when the level is unchanged, unlike currentAudioLevel,
                    // which as a ReactiveProperty notifies only on change.
                    audioLevelOutput.OnNext(normalizedLevel);
                })
                .AddTo(this);
        }

        protected override void SetupEvent()
        {
            // The port handlers below only write fields; the per-frame loop delivers the new
            // values to the tracker.
            SetupDropdowns();
            
            // 動的レンジ
            dynamicRangeInput.OnFloatChanged
                .Subscribe(value =>
                {
                    // Same 0–40 range as the inspector, so 55 becomes 40 and -3 becomes 0.
                    dynamicRange = Mathf.Clamp(value, 0, 40);
                })
                .AddTo(this);
            
            // 落下速度
            fallSpeedInput.OnFloatChanged
                .Subscribe(value =>
                {
                    // Clamp01 keeps fall speed in 0–1, so 1.4 becomes 1.
                    fallSpeed = Mathf.Clamp01(value);
                })
                .AddTo(this);
            
            autoGainInput.OnBoolChanged.Subscribe(value => { autoGain = value; }).AddTo(this);
            // Gain is passed through without clamping.
            gainInput.OnFloatChanged.Subscribe(value => { gain = value; }).AddTo(this);
        }

        private void SetupDropdowns()
        {
            // デバイス選択ドロップダウン
            if (deviceDropdown != null)
            {
                deviceDropdown.ClearOptions();
                // Option order follows the enumeration order of AudioSystem.InputDevices, and the
                // change handler below relies on that order to map an index back to a device.
                var deviceOptions = AudioSystem.InputDevices.Select(dev => new TMP_Dropdown.OptionData(dev.Name)).ToList();
                deviceDropdown.AddOptions(deviceOptions);
                
                // 現在のデバイスを選択状態に設定
                if (!string.IsNullOrEmpty(currentDeviceID))
                {
                    // A saved ID that is not in the current list gives -1 and leaves the dropdown
                    // on its default selection.
                    int currentIndex = AudioSystem.InputDevices.ToList().FindIndex(d => d.ID == currentDeviceID);
                    if (currentIndex >= 0)
                    {
                        // Set before the change handler is subscribed, so restoring the selection
                        // does not rebuild the tracker.
                        deviceDropdown.value = currentIndex;
                    }
                }
                
                // デバイス変更時のイベント
                deviceDropdown.onValueChanged.AsObservable()
                    .Subscribe(index =>
                    {
                        // Rejects indexes outside the device list as it is at the time of
                        // selection.
                        if (index >= 0 && index < AudioSystem.InputDevices.Count())
                        {
                            var selectedDevice = AudioSystem.InputDevices.ElementAt(index);
                            currentDeviceID = selectedDevice.ID;
                            SetupAudioDevice(currentDeviceID);
                            Debug.Log($"デバイス変更: {selectedDevice.Name}");
                        }
                    })
                    .AddTo(this);
                
                deviceDropdown.RefreshShownValue();
            }

            // フィルタータイプドロップダウン
            if (filterDropdown != null)
            {
                filterDropdown.ClearOptions();
                // Options are the enum names in declaration order; the handler below casts the
                // chosen index straight to FilterType.
                var filterOptions = Enum.GetNames(typeof(FilterType)).Select(name => new TMP_Dropdown.OptionData(name)).ToList();
                filterDropdown.AddOptions(filterOptions);
                // Also assigned before subscribing, so it triggers neither the handler nor its
                // log.
                filterDropdown.value = (int)filterType;
                
                // フィルタータイプ変更時のイベント
                filterDropdown.onValueChanged.AsObservable()
                    .Subscribe(index =>
                    {
                        filterType = (FilterType)index;
                        if (audioLevelTracker != null)
                        {
                            audioLevelTracker.filterType = filterType;
                        }
                        Debug.Log($"フィルタータイプ変更: {filterType}");
                    })
                    .AddTo(this);
                
                filterDropdown.RefreshShownValue();
            }
        }

        /// <summary>
        /// Repeats three of the per-frame assignments, and it also runs during the first 15 frames,
        /// before the loop in OutputAudioLevel starts.
        /// </summary>
        private void Update()
        {
            // リアルタイムパラメータ更新
            if (audioLevelTracker != null)
            {
                audioLevelTracker.filterType = filterType;
                audioLevelTracker.dynamicRange = dynamicRange;
                audioLevelTracker.fallSpeed = fallSpeed;
            }
        }

        // 利用可能なデバイス一覧を取得
        public List<string> GetAvailableDevices()
        {
            // Display names in device order, the same list the device dropdown shows.
            return AudioSystem.InputDevices.Select(dev => dev.Name).ToList();
        }

        // デバイスを手動で変更
        public void ChangeDevice(string deviceName)
        {
            // Matches by display name and takes the first device with that name; only a non-null
            // ID triggers a rebuild.
            var device = AudioSystem.InputDevices.FirstOrDefault(d => d.Name == deviceName);
            if (device.ID != null)
            {
                currentDeviceID = device.ID;
                SetupAudioDevice(currentDeviceID);
                Debug.Log($"デバイス変更: {deviceName}");
            }
        }

        /// <summary>
        /// md is cast to AudioReactiveModuleData, so any other type throws; the live settings are
        /// written into it, and it also becomes this module's audioReactiveModuleData reference.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            audioReactiveModuleData = (AudioReactiveModuleData)md;
            
            // オーディオ設定情報をModuleDataに保存
            audioReactiveModuleData.deviceID = currentDeviceID;
            audioReactiveModuleData.filterType = (int)filterType;
            audioReactiveModuleData.dynamicRange = dynamicRange;
            audioReactiveModuleData.fallSpeed = fallSpeed;
            audioReactiveModuleData.autoGain = autoGain;
            audioReactiveModuleData.gain = gain;
            
            md = audioReactiveModuleData;
            return md;
        }

        void OnDestroy()
        {
            // リソース解放
            if (laspGameObject != null)
            {
                // Removes the tracker's child object when the module is destroyed.
                Destroy(laspGameObject);
            }
        }
    }
}
