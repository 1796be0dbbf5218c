using System;
using System.Collections.Generic;
using SymeVex.Serialize;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>
    /// Global undo / redo (snapshot based).
    ///
    /// A snapshot is the app's own layer-tree save (<see cref="SaveLayerStructure"/>),
    /// which covers both the layer tree (order, groups) and each layer's saved
    /// parameters.
    /// Application is done with data based RESTORE: the target tree is diffed
    /// against the live one, so only layers that are added, removed or edited
    /// are touched.
    ///
    /// Detection is signature polling. Every <see cref="pollInterval"/> the
    /// serialized layer data is turned into a signature (volatile window
    /// geometry and display flags excluded) and compared to the last seen one;
    /// a change that stays steady for <see cref="settleTime"/> and differs from
    /// the last committed signature is committed as one snapshot.
    ///
    /// Applying is wrapped in suppression so the applied state is not
    /// re-recorded. Ctrl/Cmd+Z undoes, Ctrl/Cmd+Shift+Z and Ctrl/Cmd+Y redo.
    ///
    /// Every public entry point is guarded by <see cref="SystemEnabled"/> — the
    /// hard uninstall switch checked at the TOP of each method.
    /// </summary>
    public class LayerHistory : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake to run; later instances remove their own component so this keeps
        /// pointing at the first one.
        /// </summary>
        public static LayerHistory instance;

        /// <summary>HARD UNINSTALL SWITCH. When false, the entire subsystem
        /// (capture, commit, undo / redo) is inert. Flip to true to
        /// re-enable.</summary>
        private static readonly bool SystemEnabled = false;


        [SerializeField] private SaveLayerStructure saveLayerStructure;
        [SerializeField] private LayerStructureManager structureManager;
        [SerializeField] private LayerFactory factory;
        [SerializeField] private LayerDeleter deleter;
        [SerializeField] private bool verboseLog = false;

        /// <summary>Interval (seconds) between settle polls.</summary>
        [SerializeField] private float pollInterval = 0.20f;

        /// <summary>Unchanged window before a steady diff is committed as one
        /// snapshot.</summary>
        [SerializeField] private float settleTime = 0.35f;

        /// <summary>Maximum number of undo entries kept. The oldest is dropped
        /// when exceeded so memory stays bounded.</summary>
        [SerializeField] private int maxDepth = 50;

        /// <summary>Whether the instance owns Ctrl/Cmd+Z global shortcuts.</summary>
        [SerializeField] private bool handleHotkeys = true;


        /// <summary>
        /// Linear history, oldest first. index points at the entry that matches the live state, and
        /// it is -1 only while the list is empty.
        /// </summary>
        private readonly List<Snapshot> snapshots = new List<Snapshot>();
        private int index = -1;

        /// <summary>Last observed live signature (commit detection probe).</summary>
        private string lastSeenSig;

        /// <summary>Time of the last observed change (settle window base).</summary>
        private float lastChangeTime;

        /// <summary>
        /// Unscaled time accumulated since the last poll, so polling keeps going while
        /// Time.timeScale is zero.
        /// </summary>
        private float pollAccum;

        /// <summary>True while applying a snapshot.</summary>
        private bool isApplying;

        /// <summary>Suppression depth. >0 means commit detection is paused so
        /// that programmatic changes do not leak into the timeline.</summary>
        private int suppressDepth;

        /// <summary>True when seeding the baseline failed and the poll should
        /// retry it.</summary>
        private bool pendingBaseline;

        /// <summary>True while applying a snapshot or while recording is
        /// suppressed.</summary>
        public bool IsBusy => isApplying || suppressDepth > 0;

        /// <summary>Last committed signature. Valid only while a snapshot exists.</summary>
        private string CurrentSig =>
            index >= 0 && index < snapshots.Count
                ? snapshots[index].signature
                : null;


        /// <summary>
        /// The json is what gets restored, while the signature is only used for comparison. The two
        /// are kept together so a restore can reset the detector to that exact signature.
        /// </summary>
        private sealed class Snapshot
        {
            public string json;      // LayerStructureInfomation serialized as json.
            public string signature; // Compact signature for change detection.
        }


        private void Awake()
        {
            if (instance == null)
            {
                instance = this;

                // Missing references are looked up only on the instance that becomes the
                // singleton. If the lookup fails, Update skips polling when saveLayerStructure is
                // null.
                if (saveLayerStructure == null) saveLayerStructure = FindObjectOfType<SaveLayerStructure>();
                if (structureManager == null) structureManager = FindObjectOfType<LayerStructureManager>();
                if (factory == null) factory = FindObjectOfType<LayerFactory>();
                if (deleter == null) deleter = FindObjectOfType<LayerDeleter>();

                Debug.Log("[LayerHistory] Initialized");
            }
            else
            {
                // This destroys only the component, and the GameObject it sits on stays alive.
                Destroy(this);
            }
        }


        private void Start()
        {
            EnsureBaseline();
        }


        // Call to suppress recording during programmatic changes. Every begin
        // must end.

        public void BeginSuppress()
        {
            suppressDepth++;
        }

        public void EndSuppress()
        {
            // The clamp keeps an unmatched EndSuppress from pushing the depth below zero, so a
            // later BeginSuppress still pauses recording.
            suppressDepth = Mathf.Max(0, suppressDepth - 1);
        }


        // Clear everything and treat current state as the new baseline.

        public void ResetBaseline()
        {
            if (!SystemEnabled) return;

            snapshots.Clear();
            index = -1;
            bool seeded = SeedBaseline();
            // When capture fails, the empty-list branch in Update seeds the baseline on a later
            // poll.
            pendingBaseline = !seeded;
            if (verboseLog)
                Debug.Log($"[LayerHistory] ResetBaseline: {(seeded ? "seeded" : "FAILED (will retry)")} snapshots={snapshots.Count}");
        }


        // Flush pending changes as a committed snapshot. Skip while nothing
        // changed or while committing should be paused.

        public void CommitNow()
        {
            if (!SystemEnabled) return;

            // A commit made during an apply would record the half-restored tree as a new entry and
            // cut off the redo tail.
            if (IsBusy)
            {
                if (verboseLog) Debug.Log($"[LayerHistory] CommitNow skipped (busy: applying={isApplying} suppress={suppressDepth})");
                return;
            }

            int before = snapshots.Count;
            FlushPending();
            if (verboseLog)
                Debug.Log($"[LayerHistory] CommitNow: {(snapshots.Count != before ? "committed" : "no-change")} snapshots={snapshots.Count} index={index}");
        }


        // Seed a baseline from the current state if none exists yet.

        public void EnsureBaseline()
        {
            if (!SystemEnabled) return;
            if (IsBusy) return;
            // Snapshots are only ever cleared by ResetBaseline, so this seeds at most once.
            if (snapshots.Count > 0) return;

            SeedBaseline();
        }


        // Seed the baseline as one committed snapshot from the current live
        // state, leaving the detector steady (lastSeen == committed, so no
        // spurious commit follows).

        private bool SeedBaseline()
        {
            LayerStructureInfomation info = Capture();
            if (info == null) return false;

            string sig = SignatureOf(info);
            Commit(info, sig);
            // Setting lastSeen equal to the committed signature leaves the detector steady, so the
            // next poll does not see a change.
            lastSeenSig = sig;
            lastChangeTime = Time.unscaledTime;
            return true;
        }


        private void Update()
        {
            if (!SystemEnabled) return;
            if (handleHotkeys) HandleHotkeys();

            // Hotkeys are read before this check, and Undo and Redo have their own busy guards.
            if (IsBusy) return;
            if (saveLayerStructure == null) return;

            pollAccum += Time.unscaledDeltaTime;
            if (pollAccum < pollInterval) return;
            // The accumulator is reset instead of reduced by the interval, so a long frame results
            // in one poll and not a burst of catch-up polls.
            pollAccum = 0f;

            LayerStructureInfomation info = Capture();
            if (info == null) return;
            string sig = SignatureOf(info);

            if (snapshots.Count == 0)
            {
                // No baseline yet: seed it from the current state.
                if (verboseLog && pendingBaseline) Debug.Log("[LayerHistory] baseline seeded via poll retry");
                Commit(info, sig);
                lastSeenSig = sig;
                lastChangeTime = Time.unscaledTime;
                pendingBaseline = false;
                return;
            }

            // Each new signature restarts the settle window. A continuous drag is therefore
            // committed once, settleTime (0.35 s) after it stops.
            if (sig != lastSeenSig)
            {
                // Live state moved. Restart the settle window on every change.
                lastSeenSig = sig;
                lastChangeTime = Time.unscaledTime;
                return;
            }

            // This covers a change that reverts to the committed state before settling, so no
            // duplicate entry is made.
            if (sig == CurrentSig) return; // Steady and matches the last commit.
            if (Time.unscaledTime - lastChangeTime < settleTime) return; // Not settled yet.

            // Settled and different from the last commit.
            Commit(info, sig);
        }

        /// <summary>
        /// Global undo / redo hotkeys: Ctrl/Cmd+Z undoes, Ctrl/Cmd+Shift+Z and
        /// Ctrl/Cmd+Y redo.
        /// </summary>
        private void HandleHotkeys()
        {
            bool ctrlOrCmd =
                Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            // Shift and Y are only looked at while Ctrl or Cmd is held.
            if (!ctrlOrCmd) return;

            // The node editor needs its own in-editor Ctrl+Z.
            if (SymeVex.UIToolkit.EdgeManager.IsNodeEditorActive) return;

            // Leave the keys to a focused text edit.
            if (IsTextFieldFocused()) return;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.Z))
            {
                if (shift) Redo();
                else Undo();
            }
            else if (Input.GetKeyDown(KeyCode.Y))
            {
                Redo();
            }
        }

        /// <summary>
        /// True when a text edit is focused so the key should be left for the
        /// edit.
        /// </summary>
        private static bool IsTextFieldFocused()
        {
            return SymeVex.UIToolkit.KeyboardFocusGuard.WantsRawKeyboardInput();
        }


        // Serialize the current app layer tree (order, groups, and per-layer
        // saved section) via the app's own save path.

        private LayerStructureInfomation Capture()
        {
            try
            {
                // Serialize exceptions are turned into null. Every caller treats null as "no
                // capture this time" and leaves history unchanged.
                return saveLayerStructure.SerializeLayerStructure();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LayerHistory] snapshot serialize failed: " + e.Message);
                return null;
            }
        }


        // Record an already-captured (signature-stable) structure as a commit.

        private void Commit(LayerStructureInfomation info, string sig)
        {
            // A new commit made after undoing drops the redo tail, which is standard
            // branch-on-edit behaviour.
            if (index < snapshots.Count - 1)
            {
                snapshots.RemoveRange(index + 1, snapshots.Count - index - 1);
            }

            snapshots.Add(new Snapshot
            {
                json = JsonUtility.ToJson(info),
                signature = sig
            });

            // At least 2 entries are always kept, so one undo step stays possible even when
            // maxDepth is 0 or 1. For example, maxDepth=50 with 51 entries drops the oldest one.
            while (snapshots.Count > Mathf.Max(2, maxDepth))
            {
                snapshots.RemoveAt(0);
            }

            // After trimming, the new entry is always the last one, so index is re-derived from
            // the count instead of being incremented.
            index = snapshots.Count - 1;
            if (verboseLog) Debug.Log($"[LayerHistory] commit -> {index + 1}/{snapshots.Count}");
        }


        public bool CanUndo => index > 0;
        /// <summary>
        /// When the list is empty, index is -1, and both CanUndo and CanRedo are false.
        /// </summary>
        public bool CanRedo => index >= 0 && index < snapshots.Count - 1;


        public void Undo()
        {
            if (!SystemEnabled) return;
            if (IsBusy) return;

            // Commit any pending edits first so undo properly returns to this
            // point instead of just dropping the still-unrecorded last change.
            FlushPending();

            if (index <= 0) return;

            index--;
            ApplySnapshot(snapshots[index]);
        }


        public void Redo()
        {
            if (!SystemEnabled) return;
            if (IsBusy) return;

            // If there are unsaved edits, the flush commits them and drops the redo tail, so Redo
            // then returns without doing anything.
            FlushPending();

            if (index < 0 || index >= snapshots.Count - 1) return;

            index++;
            ApplySnapshot(snapshots[index]);
        }


        private void ApplySnapshot(Snapshot snap)
        {
            isApplying = true;
            // isApplying and suppression together make IsBusy true. This blocks polling and
            // re-entrant undo/redo while the tree is rebuilt.
            BeginSuppress();
            try
            {
                LayerStructureInfomation target;
                try
                {
                    target = JsonUtility.FromJson<LayerStructureInfomation>(snap.json);
                }
                catch (Exception e)
                {
                    Debug.LogError("[LayerHistory] snapshot parse failed: " + e.Message);
                    // The return still runs the finally block, so suppression is released. index
                    // has already moved to this entry, though.
                    return;
                }

                LayerTreePlan plan = LayerRestorePlanBuilder.Build(target);
                var report = new LayerRestoreReport();
                LayerTreeReconciler.Apply(structureManager, factory, deleter, plan, report);

                // The detector is set to the applied snapshot's signature, so the restored state
                // is treated as already committed and is not recorded again.
                lastSeenSig = snap.signature;
                lastChangeTime = Time.unscaledTime;
                // Resetting the accumulator delays the next poll by a full interval after a
                // restore.
                pollAccum = 0f;

                if (verboseLog)
                    Debug.Log($"[LayerHistory] applied -> index {index}/{snapshots.Count - 1} ({report.Summarize()})");
            }
            catch (Exception e)
            {
                Debug.LogError($"[LayerHistory] apply failed: {e.Message}\n{e.StackTrace}");
            }
            finally
            {
                EndSuppress();
                isApplying = false;
            }
        }


        // Commit any pending live state without requiring the settle window.
        // Used to preserve edits before undo / redo.

        private void FlushPending()
        {
            LayerStructureInfomation info = Capture();
            if (info == null) return;
            string sig = SignatureOf(info);
            // With no snapshots, CurrentSig is null and any signature would differ anyway; the
            // count check makes the empty case explicit.
            if (snapshots.Count == 0 || sig != CurrentSig)
            {
                Commit(info, sig);
                lastSeenSig = sig;
                lastChangeTime = Time.unscaledTime;
            }
        }


        // Snapshot identity = layer tree order / groups plus each layer instance's own
        // saved section, with live editor window geometry and display flags excluded,
        // so window drags / resizes / pin toggles do not look like model edits.

        private static string SignatureOf(LayerStructureInfomation info)
        {
            var sb = new System.Text.StringBuilder(1024);
            var list = info.layerDataJsonList ?? new List<string>();
            // Each entry is length-prefixed and so is the list count. Two lists whose concatenated
            // text is the same still give different signatures, for example ["ab","c"] as
            // "L2;2:ab1:c" versus ["a","bc"] as "L2;1:a2:bc".
            sb.Append('L').Append(list.Count).Append(';');
            foreach (var json in list)
            {
                // Geometry / pin / detach values are removed before building the
                // signature. All other node data remains part of it.
                string normalized = VolatileWindowFields.Replace(json ?? string.Empty, string.Empty);
                normalized = VolatileWindowFlags.Replace(normalized, string.Empty);
                sb.Append(normalized.Length).Append(':').Append(normalized);
            }
            return sb.ToString();
        }

        // The key's quotes may or may not be escaped (the json can itself be
        // stored as an escaped string), so the marker matches the key with zero
        // or more backslashes on either side, then consumes a shallow {x,y}
        // value.
        private static readonly System.Text.RegularExpressions.Regex VolatileWindowFields =
            new System.Text.RegularExpressions.Regex(
                @"\\*""(windowPosition|windowSize|nativePos|nativeSize)\\*"":\{[^{}]*\}",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        // Pin state and "separate window" detach flags are volatile display flags
        // and must not add a history entry of their own.
        private static readonly System.Text.RegularExpressions.Regex VolatileWindowFlags =
            new System.Text.RegularExpressions.Regex(
                @"\\*""(detached|alwaysOnTop|isPositionLocked)\\*"":(true|false)",
                System.Text.RegularExpressions.RegexOptions.Compiled);

    }
}
