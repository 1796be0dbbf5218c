/*
 * Records undo/redo history for each project as JSON snapshots of the active graph's modules and
 * edges, detected by polling in Update. While input was seen within ActiveWindow, or a seen change
 * is still uncommitted, each poll serialises the project, updates per-field volatility counts and
 * builds an order-independent signature. A changed signature restarts a settle timer, and a
 * signature that stays unchanged for settleTime and differs from the current snapshot is
 * committed. Undo and Redo first flush any pending change, then move the index and reapply the
 * chosen snapshot through ProjectReconciler asynchronously, with isApplying blocking polling
 * meanwhile. Fields that keep changing are masked in the signature, so a live value cannot keep
 * the state from settling.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using SymeVex.ModularSystemV2;
using SymeVex.Serialize;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {
    /// <summary>
    /// アプリ全体の undo / redo。
    ///
    /// モジュール（パラメータ）とエッジ（接続）をグラフ全体のスナップショットとして履歴に積みます。
    ///
    /// 連続した操作は、シグネチャが一定時間変化しなくなってから 1 つのスナップショットとして確定する。
    /// 毎フレーム新しい値で書き換わり続けるフィールド（揮発フィールド）は
    /// スナップショットの変化判定から除外する。
    /// </summary>
    public class GraphHistory : MonoBehaviour {
        public static GraphHistory instance;

        /// <summary>同じフィールドがこの回数以上変化したら、そのフィールドを揮発フィールドとみなす</summary>
        private const int VolatileOnStreak = 25;
        /// <summary>揮発フィールドとみなしたフィールドが、この回数連続で変化しなかったら除外を外す</summary>
        private const int CalmOffStreak = 5;

        [SerializeField] private float pollInterval = 0.2f;   // 監視（変更検知）間隔
        [SerializeField] private float settleTime = 0.35f;    // シグネチャがこの時間変化しなかったら、その値で確定する
        /// <summary>
        /// This caps the snapshots kept per project. Commit treats values below 2 as 2 and drops
        /// the oldest entries first.
        /// </summary>
        [SerializeField] private int maxDepth = 50;

        /// <summary>
        /// Keyed by the project instance, so each project keeps its own snapshots, index and
        /// volatility state. Only ResetProject removes an entry.
        /// </summary>
        private readonly Dictionary<NodeProject, ProjectHistory> histories = new Dictionary<NodeProject, ProjectHistory>();
        /// <summary>
        /// Unscaled seconds since the last poll. ApplyAsync zeroes it, so the first poll after an
        /// undo or redo waits a full interval.
        /// </summary>
        private float pollAccum;

        private const float ActiveWindow = 2f; // 操作が起きてから、この秒数の間は変化を監視し続ける

        /// <summary>
        /// 操作があったことを伝える。UI スレッド以外からも呼べる。
        /// </summary>
        public static void NotifyEditActivity() {
            // Only raises a flag. Update reads it on the main thread, clears it and stamps
            // lastActivityTime.
            activityRequested = true;
        }

        private static volatile bool activityRequested;
        private float lastActivityTime = float.NegativeInfinity;

        /// <summary>
        /// 操作の起点になる入力面に、操作検知のリスナ（PointerDown / PointerUp / Wheel / KeyDown）を
        /// TrickleDown で登録する。
        /// </summary>
        public static void TrackEditSurface(VisualElement surface) {
            if(surface == null) return;
            surface.RegisterCallback<PointerDownEvent>(_ => NotifyEditActivity(), TrickleDown.TrickleDown);
            surface.RegisterCallback<PointerUpEvent>(_ => NotifyEditActivity(), TrickleDown.TrickleDown);
            surface.RegisterCallback<WheelEvent>(_ => NotifyEditActivity(), TrickleDown.TrickleDown);
            surface.RegisterCallback<KeyDownEvent>(_ => NotifyEditActivity(), TrickleDown.TrickleDown);
        }

        /// <summary>undo / redo による反映中のイベント発火では履歴を積まない</summary>
        private bool isApplying;
        /// <summary>一時的に履歴の記録を止めるための参照カウント</summary>
        private int suppressDepth;

        /// <summary>
        /// undo / redo による反映中、または記録を抑止中か。
        /// </summary>
        public bool IsBusy => isApplying || suppressDepth > 0;

        /// <summary>
        /// The first component to wake becomes the shared instance, and any later one destroys only
        /// itself, not its GameObject.
        /// </summary>
        private void Awake() {
            if(instance == null) {
                instance = this;
                Debug.Log("[GraphHistory] Initialized");
                return;
            }
            Destroy(this);
        }

        /// <summary>履歴を残したくない一括変更で使う</summary>
        public void BeginSuppress() { suppressDepth++; }
        public void EndSuppress() { suppressDepth = Mathf.Max(0, suppressDepth - 1); }

        /// <summary>
        /// プロジェクトが新しく読み込まれた。
        /// 履歴と揮発フィールドの判定をクリアし、現在の状態をベースラインとして積み直す。
        /// </summary>
        public void ResetProject(NodeProject project) {
            if(project == null) return;
            // Like the other recording and undo entry points, this returns early for app-scope
            // projects, so they never get a history.
            if(project.IsAppScope) return;
            // Dropping the entry also drops its volatility state, so field masking restarts for
            // the newly loaded graph.
            histories.Remove(project);
            SeedBaseline(project);
        }

        /// <summary>
        /// まだ積まれていない現在の状態を履歴へ確定させる。
        /// </summary>
        public void CommitPending(NodeProject project) {
            if(project == null || project.IsAppScope) return;
            var em = EdgeManager.instance;
            if(em == null || !histories.TryGetValue(project, out var hist) || hist.snapshots.Count == 0) return;
            FlushPending(em, project, hist);
        }

        /// <summary>
        /// 現在位置のスナップショットを、現在の状態で置き換える。
        /// </summary>
        public void RebaseCurrent(NodeProject project) {
            if(project == null || project.IsAppScope) return;
            var em = EdgeManager.instance;
            if(em == null || !histories.TryGetValue(project, out var hist)) return;
            if(hist.index < 0 || hist.index >= hist.snapshots.Count) return;
            NodeProjectInformation info = em.SerializeProjectSnapshot(project);
            if(info == null) return;

            string sig = SignatureOf(info, hist);
            string json = JsonUtility.ToJson(info);
            // Replaces the entry in place without truncating later redo entries. It also marks the
            // state as already seen, so polling does not commit it as a new step.
            hist.snapshots[hist.index] = new Snapshot { json = json, signature = sig };
            hist.lastSeenSig = sig;
            hist.lastChangeTime = Time.unscaledTime;
        }

        /// <summary>
        /// 表示中のプロジェクトの履歴がまだ無ければ、現在の状態をベースラインとして積む（開始時用）。
        /// </summary>
        public void EnsureBaseline(NodeProject project) {
            if(IsBusy) return;
            if(project == null) return;
            if(project.IsAppScope) return;
            // A non-empty history is left as is, so repeated calls add nothing, while an entry
            // with no snapshots is seeded.
            if(histories.TryGetValue(project, out var existing) && existing.snapshots.Count > 0) return;
            SeedBaseline(project);
        }

        private void SeedBaseline(NodeProject project) {
            var em = EdgeManager.instance;
            if(em == null) return;
            NodeProjectInformation info;
            try { info = em.SerializeProjectSnapshot(project); }
            catch(Exception e) { Debug.LogWarning("[GraphHistory] seed baseline failed: " + e.Message); return; }
            if(info == null) return;

            var hist = GetOrCreate(project);
            string sig = SignatureOf(info, hist);
            // On an empty history Commit yields index 0, the baseline below which Undo cannot go.
            Commit(hist, info, sig);
            hist.lastSeenSig = sig;
            hist.lastChangeTime = Time.unscaledTime;
        }

        private void Update() {
            // There is no polling while a snapshot is being applied or recording is suppressed, so
            // those changes never become steps of their own.
            if(IsBusy) return;

            var em = EdgeManager.instance;
            if(em == null) return;
            NodeProject project = em.GetActiveProject();
            if(project == null) return;
            if(project.IsAppScope) return;

            // Key presses count as activity only while the node editor is active. Pointer and
            // wheel input arrives through the flag set by tracked surfaces.
            if(activityRequested || (EdgeManager.IsNodeEditorActive && Input.anyKeyDown)) {
                activityRequested = false;
                lastActivityTime = Time.unscaledTime;
            }

            pollAccum += Time.unscaledDeltaTime;
            if(pollAccum < pollInterval) return;
            pollAccum = 0f;

            // 操作が起きていない間は、未確定の変化が無い限り何もしない。
            if(Time.unscaledTime - lastActivityTime > ActiveWindow
               && histories.TryGetValue(project, out var existing) && existing.snapshots.Count > 0
               && existing.lastSeenSig == existing.CurrentSig)
                return;

            // Reached when there was input within ActiveWindow, when the signature last seen is
            // not yet committed, or when the project has no snapshots. For example, a settled
            // state three seconds after the last click returns before this point until new input
            // arrives.
            NodeProjectInformation info;
            try { info = em.SerializeProjectSnapshot(project); }
            catch(Exception e) { Debug.LogWarning("[GraphHistory] snapshot serialize failed: " + e.Message); return; }
            if(info == null) return;
            var hist = GetOrCreate(project);
            // Volatility is updated before the signature is built, so this poll's masks already
            // apply to it.
            UpdateVolatility(hist, info);

            string sig = SignatureOf(info, hist);

            if(hist.snapshots.Count == 0) {
                // The first snapshot is committed at once as the baseline, without waiting to
                // settle.
                Commit(hist, info, sig);
                hist.lastSeenSig = sig;
                hist.lastChangeTime = Time.unscaledTime;
                return;
            }

            // 変化している最中は時刻だけ記録する
            if(sig != hist.lastSeenSig) {
                // A new signature only restarts the settle timer. With pollInterval 0.2 and
                // settleTime 0.35, a signature first seen at time t is still under 0.35 s old at
                // the poll near t+0.2 and is committed at the poll near t+0.4.
                hist.lastSeenSig = sig;
                hist.lastChangeTime = Time.unscaledTime;
                return;
            }

            // 変化が無い
            if(sig == hist.CurrentSig) return;   // 記録済みの状態と同じ：何もしない

            // Elapsed time is measured from the last signature change, so continuous edits keep
            // postponing the commit.
            if(Time.unscaledTime - hist.lastChangeTime < settleTime) return;

            // 安定したので確定する
            Commit(hist, info, sig);
        }

        private ProjectHistory GetOrCreate(NodeProject project) {
            if(!histories.TryGetValue(project, out var hist)) {
                hist = new ProjectHistory();
                histories[project] = hist;
            }
            return hist;
        }

        /// <summary>index より後ろの履歴を捨て、新しいスナップショットを末尾に追加</summary>
        private void Commit(ProjectHistory hist, NodeProjectInformation info, string sig) {
            // Committing after an undo discards the redo branch. For example, index 2 of five
            // snapshots removes entries 3 and 4 before appending.
            if(hist.index < hist.snapshots.Count - 1) {
                hist.snapshots.RemoveRange(hist.index + 1, hist.snapshots.Count - hist.index - 1);
            }
            hist.snapshots.Add(new Snapshot { json = JsonUtility.ToJson(info), signature = sig });
            // Trimming from the front keeps the new entry last, so index then points at it. For
            // example, maxDepth 50 with 51 entries drops the oldest one.
            while(hist.snapshots.Count > Mathf.Max(2, maxDepth)) {
                hist.snapshots.RemoveAt(0);
            }
            hist.index = hist.snapshots.Count - 1;
        }

        public bool CanUndo {
            get {
                var hist = ActiveHistory();
                // Index 0 is the baseline, so undo needs an index of at least 1.
                return hist != null && hist.index > 0;
            }
        }
        public bool CanRedo {
            get {
                var hist = ActiveHistory();
                return hist != null && hist.index >= 0 && hist.index < hist.snapshots.Count - 1;
            }
        }

        /// <summary>表示中のプロジェクトの履歴。履歴が無ければ null</summary>
        private ProjectHistory ActiveHistory() {
            var pr = EdgeManager.instance?.GetActiveProject();
            return pr != null && histories.TryGetValue(pr, out var h) ? h : null;
        }

        public void Undo() {
            if(IsBusy) return;
            var em = EdgeManager.instance;
            NodeProject project = em?.GetActiveProject();
            if(project == null) return;
            if(project.IsAppScope) return;

            var hist = GetOrCreate(project);

            // 保留中の変更を履歴に積む：
            //  ここで積んでおかないと、「直前の変更」を取り消すのに 2 回押す羽目になる
            FlushPending(em, project, hist);

            if(hist.index <= 0) return;
            // Set here, before ApplyAsync starts, so that IsBusy blocks Update and further
            // undo/redo calls immediately.
            isApplying = true;
            hist.index--;
            ApplyAsync(em, project, hist, hist.snapshots[hist.index]).Forget();
        }

        public void Redo() {
            if(IsBusy) return;
            var em = EdgeManager.instance;
            NodeProject project = em?.GetActiveProject();
            if(project == null) return;
            if(project.IsAppScope) return;

            var hist = GetOrCreate(project);
            // If there was an uncommitted change, Commit truncates the redo entries and makes that
            // change the last entry, so the check below returns without redoing.
            FlushPending(em, project, hist);

            if(hist.index < 0 || hist.index >= hist.snapshots.Count - 1) return;
            isApplying = true;
            hist.index++;
            ApplyAsync(em, project, hist, hist.snapshots[hist.index]).Forget();
        }

        private void FlushPending(EdgeManager em, NodeProject project, ProjectHistory hist) {
            // 呼ぶのは頻度の低い undo/redo の時だけなので、常にシリアライズして比較する
            NodeProjectInformation info;
            try { info = em.SerializeProjectSnapshot(project); }
            catch { return; }
            if(info == null) return;

            // Uses the existing volatility masks without updating them. A signature equal to the
            // current snapshot's commits nothing.
            string sig = SignatureOf(info, hist);
            if(hist.snapshots.Count == 0 || sig != hist.CurrentSig) {
                Commit(hist, info, sig);
                hist.lastSeenSig = sig;
                hist.lastChangeTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// undo / redo の反映。
        /// </summary>
        private async UniTaskVoid ApplyAsync(EdgeManager em, NodeProject project, ProjectHistory hist, Snapshot snap) {
            isApplying = true;
            try {
                NodeProjectInformation info;
                // A parse failure returns through finally, which clears isApplying, but RecheckAll
                // below then does not run.
                try { info = JsonUtility.FromJson<NodeProjectInformation>(snap.json); }
                catch(Exception e) { Debug.LogError("[GraphHistory] snapshot parse failed: " + e.Message); return; }

                // The cancellation token ends the await when this component is destroyed. An
                // exception here also leaves through finally and skips the steps after it.
                await ProjectReconciler.Apply(em, project, info, ProjectReconcileOptions.Undo, this.GetCancellationTokenOnDestroy());
                // 反映後のシグネチャを「最後に見た状態」とし、ポーリングの追い打ち確定を防ぐ
                hist.lastSeenSig = snap.signature;
                hist.lastChangeTime = Time.unscaledTime;
                // 次の検出は次のポーリング間隔まで待つ
                pollAccum = 0f;
            } finally {
                isApplying = false;
            }

            // 反映されたモジュールを再チェックする
            CustomNodeSync.RecheckAll();
        }

        // ================================================================
        // 揮発フィールドの検出
        //
        // 映像入力・OSC 受信のように、正常に動いていても値が変わり続けるフィールドがある。
        // これを比較に含めると収束判定が成り立たないため、モジュール guid ごとに
        // 「フィールド名 → 直前の値」を記録し、変化し続けるフィールドをシグネチャから除外する。
        // ================================================================

        private static void UpdateVolatility(ProjectHistory hist, NodeProjectInformation info) {
            if(info.ModuleDataJsonList == null) return;
            // ThreadStatic gives each thread its own list starting as null, so it is created here
            // on first use. The list is then cleared and refilled for each module.
            if(fieldScratch == null) fieldScratch = new List<(string, string)>(32);
            foreach(string mod in info.ModuleDataJsonList) {
                string guid = ExtractGuid(mod);
                // Modules without a readable guidStr are skipped here and are never masked in the
                // signature.
                if(guid == null) continue;

                if(!hist.moduleVol.TryGetValue(guid, out var vol)) {
                    vol = new ModuleVolatility();
                    hist.moduleVol[guid] = vol;
                }
                SplitTopLevelFields(mod, fieldScratch);
                foreach(var (field, val) in fieldScratch) {
                    // A field not seen before counts as changed, so a module's first poll gives
                    // each field a change count of 1.
                    bool changed = !vol.prevValue.TryGetValue(field, out var prev) || prev != val;
                    vol.prevValue[field] = val;
                    if(changed) {
                        vol.calmStreak[field] = 0;
                        // Unchanged polls do not reset the change count; only releasing a volatile
                        // field does. Changes therefore accumulate: the 25th changed poll marks
                        // the field volatile even if calm polls came between.
                        int streak = vol.changeStreak.TryGetValue(field, out var s) ? s + 1 : 1;
                        vol.changeStreak[field] = streak;
                        if(streak >= VolatileOnStreak) vol.volatileFields.Add(field);
                    } else {
                        int calm = vol.calmStreak.TryGetValue(field, out var c) ? c + 1 : 1;
                        vol.calmStreak[field] = calm;
                        // Five unchanged polls in a row release a volatile field and zero its
                        // change count, so it must change 25 more times to be masked again. For
                        // other fields the calm count simply grows.
                        if(calm >= CalmOffStreak && vol.volatileFields.Remove(field)) {
                            vol.changeStreak[field] = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 収束判定用のシグネチャ。
        /// 揮発フィールドは値の代わりに「~」に潰す。
        /// モジュールとエッジはそれぞれ並べ替えてから連結するので、並び順には依存しない。
        /// </summary>
        private static string SignatureOf(NodeProjectInformation info, ProjectHistory hist) {
            var sb = new StringBuilder(1024);
            var mods = info.ModuleDataJsonList ?? new List<string>();
            var normalized = new List<string>(mods.Count);
            if(fieldScratch == null) fieldScratch = new List<(string, string)>(32);
            foreach(string mod in mods) {
                string guid = ExtractGuid(mod);
                ModuleVolatility vol = null;
                if(guid != null) hist.moduleVol.TryGetValue(guid, out vol);
                // A module with no volatile field, or no guid, goes in as its raw JSON text.
                if(vol == null || vol.volatileFields.Count == 0) {
                    normalized.Add(mod);
                    continue;
                }
                SplitTopLevelFields(mod, fieldScratch);
                var sb2 = new StringBuilder(mod.Length);
                // In the masked form a volatile field t gives "t=~;" whatever its value, so only
                // non-volatile values and the list of fields affect the result.
                sb2.Append("F:").Append(guid).Append('{');
                foreach(var (field, val) in fieldScratch) {
                    sb2.Append(field).Append('=')
                       .Append(vol.volatileFields.Contains(field) ? "~" : val)
                       .Append(';');
                }
                sb2.Append('}');
                normalized.Add(sb2.ToString());
            }
            normalized.Sort(StringComparer.Ordinal);
            sb.Append('M').Append(normalized.Count).Append(';');
            // Each item is written as length, colon, text, so "ab" becomes 2:ab and item
            // boundaries stay unambiguous.
            foreach(var m in normalized) sb.Append(m.Length).Append(':').Append(m);

            var edges = new List<string>();
            if(info.edges != null) {
                foreach(var e in info.edges) {
                    // The muted flag is part of the edge key, so muting or unmuting an edge counts
                    // as a change.
                    edges.Add(e.fromNodeGUID + ":" + e.fromPortID + ">" +
                              e.toNodeGUID + ":" + e.toPortID + (e.muted ? "|m" : ""));
                }
            }
            edges.Sort(StringComparer.Ordinal);
            sb.Append('E').Append(edges.Count).Append(';');
            foreach(var e in edges) sb.Append(e.Length).Append(':').Append(e);

            // uiControls（制御スライダー）はシグネチャに含めない。
            return sb.ToString();
        }

        // ---- 直列化済み JSON の低コスト走査（正規化シグネチャ用） ----

        /// <summary>
        /// module の直列化済み JSON から guidStr の値を取り出す。見つからなければ null。
        /// </summary>
        private static string ExtractGuid(string moduleJson) {
            const string prefix = "\"guidStr\":\"";
            // Takes the first occurrence and expects no space around the colon. For example,
            // {"guidStr":"abc",...} gives abc, and an empty value gives null because end must come
            // after start.
            int at = moduleJson.IndexOf(prefix, StringComparison.Ordinal);
            if(at < 0) return null;
            int start = at + prefix.Length;
            int end = moduleJson.IndexOf('"', start);
            return end > start ? moduleJson.Substring(start, end - start) : null;
        }

        /// <summary>
        /// オブジェクト JSON の最上位フィールドを (名前, 値の生文字列) に分割して outFields へ入れる。
        /// 値はエスケープを外さず、JSON 上の表記のまま切り出す。
        /// </summary>
        private static void SplitTopLevelFields(string json, List<(string, string)> outFields) {
            outFields.Clear();
            int open = json.IndexOf('{');
            int close = json.LastIndexOf('}');
            if(open < 0 || close <= open) return;
            int i = open + 1;
            while(i < close) {
                int q1 = json.IndexOf('"', i);
                if(q1 < 0 || q1 >= close) break;
                int q2 = json.IndexOf('"', q1 + 1);
                if(q2 < 0 || q2 >= close) break;
                string field = json.Substring(q1 + 1, q2 - q1 - 1);
                int colon = json.IndexOf(':', q2);
                if(colon < 0 || colon >= close) break;
                int vs = colon + 1;
                // Scans the value while tracking string state and bracket depth, stopping at the
                // first comma outside strings and nested brackets, or at the closing brace.
                int depth = 0;
                bool inStr = false;
                int j = vs;
                for(; j < close; j++) {
                    char c = json[j];
                    if(inStr) {
                        if(c == '\\') j++;
                        else if(c == '"') inStr = false;
                    } else if(c == '"') {
                        inStr = true;
                    } else if(c == '{' || c == '[') {
                        depth++;
                    } else if(c == '}' || c == ']') {
                        depth--;
                    } else if(c == ',' && depth == 0) {
                        break;
                    }
                }
                // For example, {"a":1,"b":{"c":2}} yields (a, 1) and (b, {"c":2}). The value text
                // is kept raw, including any surrounding whitespace.
                outFields.Add((field, json.Substring(vs, j - vs)));
                i = j + 1;
            }
        }

        /// <summary>スナップショット（操作の区切り）1 件</summary>
        private sealed class Snapshot {
            public string json;        // NodeProjectInformation（モジュール＋エッジ）
            public string signature;   // 収束判定に使う文字列
        }

        /// <summary>NodeProject 単位の履歴</summary>
        private sealed class ProjectHistory {
            public readonly List<Snapshot> snapshots = new List<Snapshot>();
            /// <summary>
            /// -1 marks an empty history; otherwise it is the position of the state currently
            /// shown.
            /// </summary>
            public int index = -1;

            public string lastSeenSig;       // 直前のポーリング時点のシグネチャ
            public float lastChangeTime;     // シグネチャが最後に変わった時刻

            /// <summary>
            /// 揮発フィールドの検出状態。モジュール guid でキーを引く。
            /// </summary>
            public readonly Dictionary<string, ModuleVolatility> moduleVol
                = new Dictionary<string, ModuleVolatility>();

            public string CurrentSig =>
                index >= 0 && index < snapshots.Count ? snapshots[index].signature : null;
        }

        /// <summary>
        /// Tracks each module per top-level field name: the last value seen, the change count, the
        /// unchanged-poll count and the set of masked fields.
        /// </summary>
        private sealed class ModuleVolatility {
            public readonly Dictionary<string, string> prevValue = new Dictionary<string, string>();
            public readonly Dictionary<string, int> changeStreak = new Dictionary<string, int>();
            public readonly Dictionary<string, int> calmStreak = new Dictionary<string, int>();
            public readonly HashSet<string> volatileFields = new HashSet<string>();
        }

        /// <summary>フィールド分割用の一時リスト（再割り当てせず使い回す）</summary>
        [ThreadStatic] private static List<(string, string)> fieldScratch;
    }
}
