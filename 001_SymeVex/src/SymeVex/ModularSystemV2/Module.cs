using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UIElements;
using VJUITK;
using SymeVex.UIToolkit;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    public abstract class Module: NodeBehaviour, ISerealizeModule, IControlEndpointProvider
    {
        [HideInInspector]
        public PolymorphicModuleData moduleData = new PolymorphicModuleData();

        protected abstract PolymorphicModuleData OnInitializeDerivedModuleData(string id);
        protected abstract bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson);
        protected abstract void SetupEvent();
        protected abstract PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md);

        public event Action OnLabelChanged;

        // Fires as this module is destroyed, for observers that outlive it
        public event Action<Module> OnModuleDestroyed;

        public string UserLabel
        {
            get => moduleData?.userLabel ?? "";
            set
            {
                if (moduleData != null) 
                { 
                    moduleData.userLabel = value; 
                    NotifyLabelChanged();
                }
            }
        }

        /// <summary>Loads saved data as the derived data type (see PolymorphicModuleData.TryCast).</summary>
        protected static bool TryCast<T>(PolymorphicModuleData baseData, string rawJson, out T derivedData) where T : PolymorphicModuleData
            => PolymorphicModuleData.TryCast(baseData, rawJson, out derivedData);

        /// <summary>Fresh random seed derived from a new GUID.</summary>
        protected static int NewSeed() => Guid.NewGuid().GetHashCode();

        public string DisplayTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(UserLabel)) return $"{NodeTitle} ({UserLabel})";
                return NodeTitle;
            }
        }

        /// <summary>
        /// Initialize from raw data. rawJson is a sliced sub-JSON of the whole project file,
        /// so per-module keys can be read with ModuleJsonHelper.TryGetReal&lt;T&gt;.
        /// Null for modules created from scratch (caller allocates a fresh GUID).
        /// </summary>
        public void Init(PolymorphicModuleData _moduleData, [CanBeNull] string rawJson, string id)
        {
            // Derived data must be created before SetupEvent and loading, since both use the
            // derived fields.
            moduleData = OnInitializeDerivedModuleData(id);
            SetupEvent();

            if (_moduleData == null)
            {
                // "N" formatting gives 32 hex digits without dashes; this guid forms the prefix of
                // every MIDI control ID for this module.
                moduleData.guidStr = Guid.NewGuid().ToString("N");
                moduleData.moduleName = gameObject.name;
            }
            else
            {
                if (!TryLoadModuleData(_moduleData, rawJson))
                {
                    Debug.LogError("キャスト失敗: " + GetType().Name);
                    // On a failed load, MIDI subscriptions and custom UI are skipped, so the node
                    // stays without its controls.
                    return;
                }
                GeneratedNode.SetPosition(moduleData.position);
            }
            if (MidiMappingManager.instance != null)
            {
                // Subscribed after loading so mapping callbacks see the final guid; OnDestroy
                // removes these handlers.
                MidiMappingManager.instance.OnMappingCreated += OnMidiMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted += OnMidiMappingDeleted;
            }
            InitCustomUI();
            // Only loaded modules can carry a user label, so new ones skip the title refresh.
            if (_moduleData != null) NotifyLabelChanged();
        }
        
        /// <summary>New module of the given type id (no saved data): same as Init(null, null, moduleTypeStr).</summary>
        public void Init(string moduleTypeStr) => Init(null, null, moduleTypeStr);

        public PolymorphicModuleData GetModuleData()
        {
            // Position is taken from the node view just before the derived class adds its fields.
            moduleData.position = GeneratedNode.GetPosition();
            moduleData = GetDerivedModuleData(moduleData);
            return moduleData;
        }

        // Swap this node's inner data for a newly saved snapshot (undo/redo).
        // Much cheaper than destroy+recreate: GUID, port objects, and incoming bonds survive.
        public void ApplyLiveData(PolymorphicModuleData data, string rawJson)
        {
            if (data == null) return;
            // On a failed load the previous live state is kept untouched.
            if (!TryLoadModuleData(data, rawJson))
            {
                Debug.LogWarning($"[Module] ApplyLiveData: failed to load data for {GetType().Name}");
                return;
            }
            GeneratedNode?.SetPosition(data.position);
            NotifyLabelChanged();
            RefreshFromData(); // picker combos etc. sync to the new values
        }

        // Re-derive control UI helpers from moduleData without rebuilding the fixed body.
        public virtual void RefreshFromData() { }

        // Restore phase B, on-demand only: heavy resources (texture loads) that should
        // wait until the UI wants to show this module.
        protected virtual void BindResources() { }

        public string RunBindResourcesPhase()
        {
            // Returns null on success or a short "id: message" string on failure, so a restore
            // pass can collect errors without stopping.
            try { BindResources(); return null; }
            catch (Exception e)
            {
                Debug.LogError($"[Restore] BindResources failed for '{moduleData?.moduleID}': {e}");
                return moduleData?.moduleID + ": " + e.Message;
            }
        }

        /// <summary>
        /// MIDIマッピング作成時のコールバック
        /// </summary>
        private void OnMidiMappingCreated(string targetId, MidiMapping mapping)
        {
            // このモジュールが対象かチェック
            if (!targetId.StartsWith($"module:{moduleData.guidStr}:")) return;

            // ModuleDataにマッピングを保存（同一コントロール・同一信号は重複しない）
            string key = MidiMappingManager.GetSignalKey(mapping);
            // Compares the control name and signal key, so re-creating the same mapping does not
            // duplicate it in saved data.
            if (moduleData.midiMappings.Find(m => m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == key) == null)
            {
                moduleData.midiMappings.Add(mapping);
                Debug.Log($"[Module] Saved MIDI mapping: {mapping.controlName}");
            }
        }
        
        /// <summary>
        /// MIDIマッピング削除時のコールバック
        /// </summary>
        private void OnMidiMappingDeleted(string targetId, MidiMapping mapping)
        {
            // このモジュールが対象かチェック
            if (!targetId.StartsWith($"module:{moduleData.guidStr}:")) return;
            
            // ModuleDataからマッピングを削除
            string key = MidiMappingManager.GetSignalKey(mapping);
            var toRemove = moduleData.midiMappings.Find(m => 
                m.controlName == mapping.controlName && MidiMappingManager.GetSignalKey(m) == key);
            
            if (toRemove != null)
            {
                moduleData.midiMappings.Remove(toRemove);
                Debug.Log($"[Module] Removed MIDI mapping: {mapping.controlName}");
            }
        }
        
        /// <summary>
        /// コントロールUI要素を生成するメソッド
        /// モジュールがコントロールを持つ場合はオーバーライドして実装
        /// </summary>
        public virtual VisualElement CreateControlUI()
        {
            return null;
        }

        /// <summary>
        /// Cheap gate the palette checks before building a control panel at all, so
        /// modules without one cost an instance scan instead of a full UI build.
        /// </summary>
        public virtual bool HasControlUI => OverridesCreateControlUI(GetType());

        // Reflection on every add/undo/bind would not be free, and
        // the answer never changes for a given type.
        private static readonly Dictionary<Type, bool> controlUIOverrideCache = new Dictionary<Type, bool>();

        private static bool OverridesCreateControlUI(Type type)
        {
            if (controlUIOverrideCache.TryGetValue(type, out bool overridden)) return overridden;
            // Only public parameterless instance overloads count; an override declared in any
            // subclass makes this true.
            var method = type.GetMethod("CreateControlUI", System.Reflection.BindingFlags.Instance |
                                                           System.Reflection.BindingFlags.Public,
                                                           null, Type.EmptyTypes, null);
            overridden = method != null && method.DeclaringType != typeof(Module);
            controlUIOverrideCache[type] = overridden;
            return overridden;
        }
        
        public string EndpointOwnerId => $"module:{moduleData.guidStr}";

        public virtual IEnumerable<ControlEndpoint> GetControlEndpoints()
        {
            return ControlEndpointCollector.Collect(this);
        }

        /// <summary>
        /// ノードのタイトルを現在の DisplayTitle で更新
        /// </summary>
        private void UpdateNodeTitle()
        {
            if (GeneratedNode != null)
            {
                GeneratedNode.SetTitle(DisplayTitle);
            }
        }

        private void NotifyLabelChanged()
        {
            UpdateNodeTitle();
            OnLabelChanged?.Invoke();
        }

        /// <summary>
        /// MIDI制御可能なコントロールを登録
        /// </summary>
        protected void RegisterMidiControl(string controlName, Action<float> callback, VisualElement targetElement)
        {
            // The "module:guid:control" format must match the prefix checks in the mapping
            // callbacks.
            string controlId = $"module:{moduleData.guidStr}:{controlName}";
            
            // 現在のマッピングリストを取得する関数
            Func<List<MidiMapping>> getMappingsFunc = () => 
                moduleData.midiMappings?.FindAll(m => m.controlName == controlName) 
                    ?? new List<MidiMapping>();
            
            // MidiMappingManagerに登録
            MidiMappingManager.instance?.Register(controlId, callback, targetElement, getMappingsFunc);
            
            // 保存されているマッピングを復元
            foreach (var mapping in moduleData.midiMappings ?? new List<MidiMapping>())
            {
                if (mapping.controlName == controlName)
                {
                    MidiMappingManager.instance?.AddMapping(controlId, mapping);
                }
            }
        }
        
        /// <summary>
        /// MIDI対応スライダーを簡単に追加するヘルパー
        /// </summary>
        protected Slider AddMidiSlider(VisualElement root, string label, ReactiveProperty<float> value, 
            float min, float max, string midiParamId)
        {
            var slider = ModuleUIHelper.CreateSlider(value, this, min, max);
            slider.label = label;
            slider.showInputField = true;
            root.Add(slider);
            
            // ReactivePropertyをキャプチャ
            var capturedTarget = value;
            
            // MIDI登録
            RegisterMidiControl(midiParamId, (float v) =>
            {
                // MIDI sends a normalized 0..1 value, which is scaled into the slider range; for
                // example 0.5 over 0..10 gives 5.
                capturedTarget.Value = Mathf.Lerp(min, max, v);
            }, slider);
            
            return slider;
        }
        
        /// <summary>
        /// モジュール削除時に MIDIマッピングのクリーンアップ
        /// </summary>
        protected void UnregisterAllMidiControls()
        {
            // このモジュールに関連する全てのMIDIマッピングを削除
            MidiMappingManager.instance?.UnregisterByGuid(moduleData.guidStr);
        }
        protected void OnDestroy()
        {
            // The derived cleanup runs first, then observers are told, then MIDI registrations and
            // handlers are removed.
            OnModuleDestroy();
            OnModuleDestroyed?.Invoke(this);
            UnregisterAllMidiControls();
            
            // イベント登録解除
            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.OnMappingCreated -= OnMidiMappingCreated;
                MidiMappingManager.instance.OnMappingDeleted -= OnMidiMappingDeleted;
            }
            
        }
        protected virtual void OnModuleDestroy(){}
    }
}
