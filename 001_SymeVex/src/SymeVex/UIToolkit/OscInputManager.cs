/*
 * Listens to incoming OSC messages for the whole lifetime of the component. Each numeric or
 * boolean argument is turned into a float and passed to MidiMappingManager.OnOscSignal with its
 * address and argument position. While assign mode is on, the same address and position are also
 * kept as a candidate, exposed through Candidates and OnCandidatesChanged. Candidates are cleared
 * whenever assign mode or the selected target changes; these two event hooks are made in Start, so
 * a MidiMappingManager that appears after Start gets none.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using uOSC;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// OSC ラーニング用の入力ハブ。
    /// OSCManager の受信ストリームを購読し、(a) アサインモード中は最近届いたアドレスを
    /// 候補として記録する。(b) 受けた引数値を MidiMappingManager の OSC パスへ流し、
    /// バインディングを処理させる。
    /// OSCManager 側へのコード変更を避けるための独立コンポーネント。
    /// </summary>
    public class OscInputManager : MonoBehaviour
    {
        public static OscInputManager instance;

        public class OscCandidate
        {
            public string address;
            public int argIndex;
            public float value;
            /// <summary>
            /// Uses the same "address:index" format as the key in RecordCandidate, e.g.
            /// "/fader/1:0".
            /// </summary>
            public string Key => $"{address}:{argIndex}";
        }

        /// <summary>
        /// Caps the number of distinct candidates; once the cap is reached, new keys are ignored
        /// until a clear, but known keys still update their values.
        /// </summary>
        const int MaxCandidates = 64;

        /// <summary>
        /// The dictionary gives lookup by key, and the list keeps arrival order for Candidates.
        /// Both hold the same objects and are always changed together.
        /// </summary>
        readonly Dictionary<string, OscCandidate> candidates = new Dictionary<string, OscCandidate>();
        readonly List<OscCandidate> candidateList = new List<OscCandidate>();
        IDisposable subscription;

        public IReadOnlyList<OscCandidate> Candidates => candidateList;
        public event System.Action OnCandidatesChanged;

        void Awake()
        {
            // A duplicate destroys its whole GameObject, not just this component.
            if (instance == null) { instance = this; } else { Destroy(gameObject); }
        }

        void Start()
        {
            OSCManager osc = OSCManagerWrapper.Instance?.oscManager;
            if (osc == null)
            {
                Debug.LogWarning("[OscInputManager] OSCManager が見つかりません。OSC ラーニングは無効です。");
                return;
            }
            // 常時購読し、バインディング処理とアサインモード中の候補記録の両方をここで行う。
            subscription = osc.OnDataReceived.Subscribe(OnOscMessage);

            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.OnAssignModeChanged += OnAssignModeChanged;
                MidiMappingManager.instance.OnSelectionChanged += OnSelectionChanged;
            }
        }

        void OnDestroy()
        {
            subscription?.Dispose();
            if (MidiMappingManager.instance != null)
            {
                MidiMappingManager.instance.OnAssignModeChanged -= OnAssignModeChanged;
                MidiMappingManager.instance.OnSelectionChanged -= OnSelectionChanged;
            }
        }

        void OnAssignModeChanged(bool isOn)
        {
            // アサインモードのたびに候補を空から積み直す。
            ClearCandidates();
        }

        void OnSelectionChanged(string targetId)
        {
            // 選択対象が変わったときも空から積み直す。
            ClearCandidates();
        }

        void OnOscMessage(Message message)
        {
            // Messages with no arguments are skipped.
            if (message.values == null || message.values.Length == 0) return;

            bool changed = false;
            for (int i = 0; i < message.values.Length; i++)
            {
                float value;
                // Skipped arguments still advance i, so the index passed on is the argument's
                // position in the message: for values {"x", 0.5f}, only index 1 is forwarded, with
                // 0.5.
                if (!TryCoerce(message.values[i], out value)) continue;

                // バインディング処理へ流す。
                MidiMappingManager.instance?.OnOscSignal(message.address, i, value);

                MidiMappingManager m = MidiMappingManager.instance;
                // Only a new key sets changed; updating the value of a known key does not raise
                // OnCandidatesChanged.
                if (m != null && m.IsAssignMode && RecordCandidate(message.address, i, value))
                {
                    changed = true;
                }
            }

            if (changed) OnCandidatesChanged?.Invoke();
        }

        static bool TryCoerce(object arg, out float value)
        {
            switch (arg)
            {
                case float f: value = f; return true;
                case int i: value = i; return true;
                // true becomes 1 and false becomes 0; strings, doubles and all other types are
                // rejected.
                case bool b: value = b ? 1f : 0f; return true;
                default: value = 0f; return false;
            }
        }

        bool RecordCandidate(string address, int argIndex, float value)
        {
            string key = $"{address}:{argIndex}";
            if (candidates.TryGetValue(key, out var existing))
            {
                existing.value = value;
                return false;
            }
            if (candidateList.Count >= MaxCandidates) return false;

            OscCandidate c = new OscCandidate { address = address, argIndex = argIndex, value = value };
            candidates[key] = c;
            candidateList.Add(c);
            return true;
        }

        public void ClearCandidates()
        {
            // Returning early on an empty list avoids raising OnCandidatesChanged when nothing
            // changed.
            if (candidateList.Count == 0) return;
            candidates.Clear();
            candidateList.Clear();
            OnCandidatesChanged?.Invoke();
        }
    }
}
