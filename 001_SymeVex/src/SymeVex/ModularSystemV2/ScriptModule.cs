using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Runs a small JavaScript program inside a module.
    ///
    /// The code declares its ports with <c>input.&lt;type&gt;(name, default)</c> and
    /// <c>output.&lt;type&gt;(name)</c>. Whenever an input changes the outputs are
    /// recomputed by calling the global <c>run()</c> function.
    /// </summary>
    [NodeCategory("Operation", "Script", "Run JavaScript with inputs/outputs declared in the code (Preview)", 28, "Script", false, null)]
    public partial class ScriptModule : Module, IModuleStatus
    {
        private const string DefaultCode =
            "// 入出力を宣言すると、ポートが生える\n" +
            "const a = input.float(\"a\", 0);\n" +
            "const b = input.float(\"b\", 1);\n" +
            "const sum = output.float(\"sum\");\n" +
            "\n" +
            "// 入力が変わるたびに呼ばれる（changed = 変わった入力の名前。初回は \"\"）\n" +
            "function run(changed) {\n" +
            "  sum.set(a.value + b.value);\n" +
            "}\n";

        // Builds the `input` / `output` objects used by the code. It runs before the module code.
        private const string Prelude =
            "Math.random = __random;\n" +
            "const input = {}, output = {};\n" +
            "for (const kind of __kinds.split(',')) {\n" +
            "  input[kind] = (name, def) => { __declIn(kind, name, def); return { get value() { return __get(name); } }; };\n" +
            "  output[kind] = (name) => { __declOut(kind, name); return { set(v) { __set(name, v); }, fire() { __fire(name); } }; };\n" +
            "}\n";

        // run() is called on the main thread, so a hung script must not be able to freeze the editor.
        private const int MaxStatements = 200000;
        private const int MaxRecursion = 64;
        private const int TimeoutMs = 100;

        // Bounds the re-runs caused by outputs that feed back into the inputs.
        private const int MaxChainedRuns = 16;

        // Height of the code field, collapsed and expanded.
        private const float CodeFieldHeight = 180f;
        private const float ExpandedCodeFieldHeight = 480f;

        // Status row colours for errors and for normal status.
        private static readonly Color ErrorTextColor = new Color(1f, 0.55f, 0.45f);
        private static readonly Color StatusTextColor = new Color(0.7f, 0.7f, 0.7f);

        private static readonly Regex NamePattern = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

        private static readonly Dictionary<string, KindDef> Kinds = new Dictionary<string, KindDef>
        {
            { "float", new KindDef(MakeFloatInput, MakeFloatOutput) },
            { "string", new KindDef(MakeStringInput, MakeStringOutput) },
            { "bool", new KindDef(MakeBoolInput, MakeBoolOutput) },
            { "int", new KindDef(MakeIntInput, MakeIntOutput) },
            { "color", new KindDef(MakeColorInput, MakeColorOutput, NormalizeColorDefault) },
            { "trigger", new KindDef(MakeTriggerInput, MakeTriggerOutput) }
        };

        [Serializable]
        public class ScriptModuleData : PolymorphicModuleData
        {
            // Seeds Math.random, so a module's random sequence is repeatable.
            public int seed;

            public string code = DefaultCode;

            // The source of the running program when it differs from `code` (an edit that was
            // not applied yet); empty otherwise.
            public string runningCode = "";

            // The values of the inputs at save time, parallel to inputNames.
            public List<string> inputNames = new List<string>();
            public List<string> inputValues = new List<string>();
        }

        /// <summary>A name/type declared by the script. Input carries an initial value.</summary>
        private sealed class Declaration
        {
            public bool IsOutput;
            public string Kind;
            public string Name;
            public JsValue Default;
        }

        /// <summary>One live engine. A recompile that succeeded replaces this whole object,
        /// so the values bound as <c>__get</c>/<c>__set</c>/etc. stay fixed for the lifetime
        /// of an engine. <c>Run</c> stays <see cref="JsValue.Undefined"/> when the script
        /// defines no run().</summary>
        private sealed class Program
        {
            public Engine Engine;
            public JsValue Run = JsValue.Undefined;
            public readonly List<Declaration> Declared = new List<Declaration>();
        }

        /// <summary>A declared port together with the handle that owns it. Replacing the code
        /// only touches the rows whose declaration changed, so an edge on a port that still
        /// exists survives the edit.</summary>
        private sealed class Slot
        {
            public bool IsOutput;
            public string Kind;
            public string Name;
            public VisualElement Row;
            public IDisposable Handle;
            public IDisposable Subscription;
            public Func<Engine, JsValue> Read;
            public Func<IDisposable> Watch;
            public Action<JsValue> Write;
            public Action Fire;
            public Func<string> Save;
            public Action<string> Load;
        }

        /// <summary>How a kind is built. Color adds a default normaliser.</summary>
        private sealed class KindDef
        {
            public Func<ScriptModule, string, JsValue, Slot> MakeInput;
            public Func<ScriptModule, string, Slot> MakeOutput;
            public Func<Engine, JsValue, JsValue> NormalizeDefault;

            public KindDef(Func<ScriptModule, string, JsValue, Slot> makeInput, Func<ScriptModule, string, Slot> makeOutput,
                Func<Engine, JsValue, JsValue> normalizeDefault = null)
            {
                MakeInput = makeInput;
                MakeOutput = makeOutput;
                NormalizeDefault = normalizeDefault;
            }
        }

        /// <summary>
        /// A message both in English (<see cref="English"/>, for <see cref="StatusMessage"/>)
        /// and localized (<see cref="Localized"/>, for the status row). <see cref="Raw"/>
        /// takes a text that is used as it is.
        /// </summary>
        private sealed class Notice
        {
            public readonly string English;
            public readonly string Localized;

            private Notice(string english, string localized)
            {
                English = english;
                Localized = localized;
            }

            public static Notice Of(string template, params object[] args) =>
                new Notice(string.Format(CultureInfo.InvariantCulture, template, args), Loc.T(template, args));

            public static Notice Raw(string text) => new Notice(text, text);
        }

        /// <summary>A script error, prefixed with its line when the engine knows it.</summary>
        private static Notice Describe(JavaScriptException e) =>
            e.Location.Start.Line > 0 ? Notice.Of("Line {0}: {1}", e.Location.Start.Line, e.Message) : Notice.Raw(e.Message);

        private static string InputPortId(string name) => "in_" + name;
        private static string OutputPortId(string name) => "out_" + name;

        public readonly ReactiveProperty<string> codeProperty = new ReactiveProperty<string>(DefaultCode);

        private readonly List<Slot> slots = new List<Slot>();
        private readonly Dictionary<string, string> savedInputs = new Dictionary<string, string>();
        private readonly Queue<string> pendingRuns = new Queue<string>();

        [SerializeField]
        private ScriptModuleData data;
        private Program program;

        // The last source that Apply handled, whether it compiled or not.
        private string appliedCode;

        // The source of the installed program.
        private string runningCode;

        // runningCode as read from the saved data.
        private string savedRunningCode;

        /// <summary>Set while <see cref="ApplyDataToWrappers"/> writes the saved code into
        /// <see cref="codeProperty"/>, so that write is not treated as an edit.</summary>
        private bool applyingData;

        private bool uiReady;
        private bool codeFieldFocused;
        private bool running;

        private Label statusLabel;
        private bool statusIsError;
        private Notice status = Notice.Of("OK");

        /// <summary>
        /// The first error of an output write in the current run; later ones are not kept.
        /// </summary>
        private Notice outputError;

        /// <summary>Null when the code compiles. While set, the last good program keeps
        /// running and this error stays on the status row. Cleared by a recompile that
        /// succeeds.</summary>
        private Notice compileError;

        public bool HasError => statusIsError;

        public string StatusMessage => status.English;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new ScriptModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
                seed = NewSeed()
            };

            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out ScriptModuleData typed)) return false;

            data = typed;
            moduleData = data;
            ApplyDataToWrappers();

            return true;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();
        }

        private void ApplyDataToWrappers()
        {
            if (data == null) return;

            savedRunningCode = data.runningCode ?? "";

            // The flag is cleared in finally so that a throwing subscriber cannot leave every
            // later edit ignored.
            applyingData = true;
            try
            {
                codeProperty.Value = data.code ?? "";
            }
            finally
            {
                applyingData = false;
            }

            savedInputs.Clear();
            // The two saved lists are paired by index; if their lengths differ, the entries beyond
            // the shorter one are ignored.
            int count = Mathf.Min(data.inputNames?.Count ?? 0, data.inputValues?.Count ?? 0);
            for (int i = 0; i < count; i++) savedInputs[data.inputNames[i]] = data.inputValues[i];

            // Inputs that already exist take their saved values now; the others take them
            // when their ports are created.
            foreach (Slot slot in slots)
            {
                // Load runs before or outside the change subscription only for new ports; for live
                // ports it can start a run through the port's change stream.
                if (slot.Load != null && savedInputs.TryGetValue(slot.Name, out string saved)) slot.Load(saved);
            }
        }

        public override void InitCustomUI()
        {
            // Inputs and outputs come from the code, so the port containers must exist
            // before the first compile.
            GeneratedNode.InitDynamicPortContainers();

            VisualElement bodyRow = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column
                }
            };
            bodyRow.AddToClassList("non-draggable-node-ui");

            TextField codeField = ModuleUIHelper.CreateBodyField(codeProperty, this, CodeFieldHeight);
            // Edits are applied when the field is left.
            codeField.RegisterCallback<FocusInEvent>(_ => codeFieldFocused = true);
            codeField.RegisterCallback<FocusOutEvent>(_ =>
            {
                codeFieldFocused = false;
                Apply();
            });

            // Ctrl/Cmd+Enter applies the edit; a plain Enter still inserts a newline.
            codeField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if ((evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) || !(evt.commandKey || evt.ctrlKey)) return;
                Apply();
                evt.StopPropagation();
            }, TrickleDown.TrickleDown);

            bodyRow.Add(codeField);

            Button expand = new Button
            {
                text = Loc.T("Expand"),
                style = { marginTop = 2 }
            };
            bool expanded = false;
            expand.clicked += () =>
            {
                expanded = !expanded;
                codeField.style.height = expanded ? ExpandedCodeFieldHeight : CodeFieldHeight;
                expand.text = Loc.T(expanded ? "Collapse" : "Expand");
            };

            bodyRow.Add(expand);

            statusLabel = new Label("")
            {
                style =
                {
                    fontSize = 11,
                    whiteSpace = WhiteSpace.Normal,
                    color = StatusTextColor
                }
            };

            bodyRow.Add(statusLabel);

            GeneratedNode.AddContent(bodyRow);

            // A change from outside the field is applied at once; while the field has focus
            // an edit is only marked as unapplied.
            codeProperty.Skip(1)
                .Subscribe(_ =>
                {
                    // The saved code is applied by ApplyFromData, which decides between it and
                    // runningCode.
                    if (applyingData) return; // written by ApplyDataToWrappers
                    if (!codeFieldFocused)
                    {
                        Apply(); // an edit made somewhere else
                    }
                    else if ((codeProperty.Value ?? "") != appliedCode)
                    {
                        ShowStatus(UnappliedNotice());
                    }
                })
                .AddTo(this);

            uiReady = true;
            ApplyFromData();
        }

        /// <summary>
        /// Re-reads the saved data and applies it.
        /// </summary>
        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
            ApplyFromData();
        }

        /// <summary>
        /// Shown while the field holds edits that are not applied yet.
        /// </summary>
        private static Notice UnappliedNotice() => Notice.Of("Unapplied edits (leave the field or press Ctrl/Cmd+Enter to apply)");

        /// <summary>
        /// Decides what to do now that the UI exists or the saved data arrived. The running
        /// program (which is in data.runningCode, not data.code) must win over whatever the
        /// field shows. Only when runningCode is missing or equal to code does the code get
        /// applied as-is.
        /// </summary>
        private void ApplyFromData()
        {
            if (!uiReady) return;

            string shown = codeProperty.Value ?? "";
            if (string.IsNullOrEmpty(savedRunningCode) || savedRunningCode == shown)
            {
                Apply();
                return;
            }

            // Bring back the program that ran when the data was saved; if it no longer
            // compiles, the shown code is applied instead.
            if (runningCode != savedRunningCode)
            {
                if (!TryCompile(savedRunningCode, out Program restored, out Notice _))
                {
                    Apply();
                    return;
                }

                Install(restored, savedRunningCode);
                Run("");
            }

            // The shown code is not yet applied, so leaving the field later compiles it.
            appliedCode = savedRunningCode;

            // The unapplied edit is compiled only for the notice.
            if (TryCompile(shown, out var pending, out var pendingError))
            {
                // The pending program is only checked, never installed; its engine is disposed
                // right away.
                pending.Engine.Dispose();
                compileError = null;
                ShowStatus(UnappliedNotice());
                return;
            }

            compileError = pendingError;
            ShowError(pendingError);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (ScriptModuleData)md;

            data.code = codeProperty.Value ?? "";
            // Only unapplied/invalid edits need a saved copy. Keep runningCode empty for the normal
            // applied case so project files do not store every Script node's source twice.
            data.runningCode = runningCode != null && runningCode != data.code ? runningCode : "";

            data.inputNames = new List<string>();
            data.inputValues = new List<string>();
            foreach (Slot slot in slots)
            {
                // Trigger inputs have no Save, so they keep no saved value.
                if (slot.Save == null) continue; // outputs only come back from the code
                data.inputNames.Add(slot.Name);
                data.inputValues.Add(slot.Save());
            }

            return data;
        }

        protected override void OnModuleDestroy()
        {
            foreach (Slot slot in slots)
            {
                slot.Subscription?.Dispose();
                slot.Handle?.Dispose();
            }

            slots.Clear();
            program?.Engine?.Dispose();
            program = null;
        }

        private void Apply()
        {
            if (!uiReady) return;

            string code = codeProperty.Value ?? "";
            // Source that was already handled, good or bad, is not compiled again; a focus-out
            // with no edit does nothing.
            if (code == appliedCode) return;
            // Recorded before compiling, so broken code is not recompiled on every focus change
            // until it is edited again.
            appliedCode = code;

            if (!TryCompile(code, out Program next, out Notice error))
            {
                compileError = error;
                ShowError(error);
                return;
            }

            compileError = null;
            Install(next, code);
            // This status is set before the first run, which then replaces it with the run's own
            // result.
            ShowStatus(Notice.Of(next.Run.IsUndefined() ? "No run() function" : "OK")); // a script with no run() just declares ports
            Run("");
        }

        /// <summary>
        /// Compiles <paramref name="source"/> in a fresh engine and checks its declarations.
        /// Nothing is installed yet, so on failure the engine is disposed and the running
        /// program and its ports stay in place.
        /// </summary>
        private bool TryCompile(string source, out Program compiled, out Notice error)
        {
            compiled = null;
            error = null;

            Program candidate = CreateProgram();

            try
            {
                // The prelude runs first in the same engine, so the script sees input, output and
                // the seeded Math.random as globals.
                candidate.Engine.Execute(Prelude, (string)null);
                candidate.Engine.Execute(source, "script.js");

                // Defaults are normalised here, so one that could never pass the kind's shape
                // check is replaced before any port is built from it.
                foreach (Declaration declaration in candidate.Declared)
                {
                    // Only input defaults are normalised; outputs carry no default.
                    if (!declaration.IsOutput && Kinds[declaration.Kind].NormalizeDefault != null)
                        declaration.Default = Kinds[declaration.Kind].NormalizeDefault(candidate.Engine, declaration.Default);
                }
            }
            catch (JavaScriptException e)
            {
                error = Describe(e);
            }
            catch (JintException e)
            {
                error = Notice.Raw(e.Message);
            }
            catch (TimeoutException)
            {
                error = Notice.Of("Loading took longer than {0} ms", TimeoutMs);
            }

            // Declarations are checked only if the script loaded, so a thrown script reports its
            // own error and not a half-built list.
            if (error == null) error = Validate(candidate.Declared);
            if (error != null)
            {
                candidate.Engine.Dispose();
                return false;
            }

            compiled = candidate;
            return true;
        }

        /// <summary>Makes a compiled program the running one and brings the ports in line
        /// with its declarations.</summary>
        private void Install(Program next, string source)
        {
            // Read after the script ran, so run is whatever global the script defined; a script
            // without it leaves Undefined and Run() then does nothing.
            next.Run = next.Engine.GetValue("run");

            // Ports are matched by name + kind: ones that still exist keep their edges,
            // vanished ones are torn down, new ones are created.
            Program previous = program;
            // Ports are reconciled while the old program is still installed; program is switched
            // only afterwards.
            ReconcilePorts(next.Declared);

            program = next;
            runningCode = source;

            // The old engine goes only after the ports were reconciled.
            previous?.Engine?.Dispose();
        }

        private Program CreateProgram()
        {
            var next = new Program();
            next.Engine = new Engine(options =>
            {
                options.LimitRecursion(MaxRecursion)
                    .MaxStatements(MaxStatements)
                    .TimeoutInterval(TimeSpan.FromMilliseconds(TimeoutMs))
                    .Strict();
            });

            // Each callback captures this program, so a late call from a replaced engine still
            // reads that program's own declarations.
            Program captured = next; // the engine belongs to exactly this program
            next.Engine.SetValue("__kinds", string.Join(",", Kinds.Keys));
            next.Engine.SetValue<Action<string, string, JsValue>>("__declIn", (kind, name, def) =>
                captured.Declared.Add(new Declaration { IsOutput = false, Kind = kind, Name = name, Default = def }));
            next.Engine.SetValue<Action<string, string>>("__declOut", (kind, name) =>
                captured.Declared.Add(new Declaration { IsOutput = true, Kind = kind, Name = name, Default = JsValue.Undefined }));
            next.Engine.SetValue<Func<string, JsValue>>("__get", name => ReadInput(captured, name));
            next.Engine.SetValue<Action<string, JsValue>>("__set", (name, value) => WriteOutput(captured, name, value));
            next.Engine.SetValue<Action<string>>("__fire", name => FireOutput(captured, name));
            next.Engine.SetValue<Action<JsValue>>("log", value => Log(TypeConverter.ToString(value)));

            // Math.random is seeded from the module's seed, so its sequence is repeatable.
            System.Random random = new System.Random(data != null ? data.seed : 0);
            next.Engine.SetValue<Func<double>>("__random", () => random.NextDouble());

            return next;
        }

        private static Notice Validate(List<Declaration> declared)
        {
            var seen = new HashSet<string>();
            foreach (Declaration declaration in declared)
            {
                // Names become port ids and saved keys, so they must match NamePattern, for
                // example "sum" or "_a1", but not "1a" or "a-b".
                if (string.IsNullOrEmpty(declaration.Name) || !NamePattern.IsMatch(declaration.Name))
                    return Notice.Of("Names may use only letters, digits and _: \"{0}\"", declaration.Name);
                // An input and an output may share a name: their keys have different prefixes, and
                // the port ids differ ("in_" against "out_").
                if (!seen.Add((declaration.IsOutput ? "out:" : "in:") + declaration.Name))
                    return Notice.Of(declaration.IsOutput ? "Output \"{0}\" is declared twice" : "Input \"{0}\" is declared twice", declaration.Name);
            }

            return null;
        }

        private Slot FindSlot(bool isOutput, string name)
        {
            foreach (Slot slot in slots)
            {
                if (slot.IsOutput == isOutput && slot.Name == name) return slot;
            }

            return null;
        }

        /// <summary>
        /// Reads an input for the script: the port's current value, or the declared default
        /// while there is no port of the declared kind.
        /// </summary>
        private JsValue ReadInput(Program owner, string name)
        {
            Declaration declaration = owner.Declared.Find(d => !d.IsOutput && d.Name == name);
            Slot slot = FindSlot(false, name);
            // The port is read only when its kind still matches the declaration; while a kind
            // change is pending, the script sees its declared default instead of a value of the
            // wrong type.
            if (slot?.Read != null && (declaration == null || declaration.Kind == slot.Kind)) return slot.Read(owner.Engine);
            return declaration?.Default ?? JsValue.Undefined;
        }

        private void WriteOutput(Program owner, string name, JsValue value)
        {
            // Writes from a program that is no longer installed are dropped, so a run() still
            // finishing on a replaced engine cannot push values into the new ports.
            if (owner != program) return;

            FindSlot(true, name)?.Write?.Invoke(value);
        }

        private void FireOutput(Program owner, string name)
        {
            if (owner != program) return;

            FindSlot(true, name)?.Fire?.Invoke();
        }

        /// <summary>
        /// Calls run() with the name of the changed input. Changes that arrive while a run is
        /// already in progress (for example an output that feeds back into an input) are
        /// queued and run afterwards, up to <see cref="MaxChainedRuns"/> times.
        /// Every way run() can fail is caught, so an error cannot stop the module's loop.
        /// </summary>
        private void Run(string changed)
        {
            if (program == null || program.Run.IsUndefined()) return;
            // Re-entrant calls (an output feeding back into an input during run()) are queued
            // instead of nesting inside the engine.
            if (running)
            {
                pendingRuns.Enqueue(changed);
                return;
            }

            running = true;
            // Only the first output error of this run is kept; it decides the final status, even
            // if later writes succeed.
            outputError = null;
            try
            {
                int runs = 0;
                string name = changed;
                while (true)
                {
                    program.Engine.Invoke(program.Run, name);
                    // The loop ends as soon as no change was queued during the last call.
                    if (pendingRuns.Count == 0) break;

                    // With MaxChainedRuns = 16 the loop calls run() at most 16 times in all (the
                    // first call plus 15 queued ones) before the rest of the queue is discarded.
                    if (++runs >= MaxChainedRuns)
                    {
                        pendingRuns.Clear();
                        ShowRunStatus(Notice.Of("Outputs keep feeding back into the inputs"), true);
                        return;
                    }

                    name = pendingRuns.Dequeue();
                }

                ShowRunStatus(outputError ?? Notice.Of("OK"), outputError != null);
            }
            catch (JavaScriptException e)
            {
                // A failed run drops everything queued, so the error is not followed by runs that
                // carry on from a half-updated state.
                pendingRuns.Clear();
                ShowRunStatus(Describe(e), true);
            }
            catch (JintException e)
            {
                pendingRuns.Clear();
                ShowRunStatus(Notice.Raw(e.Message), true);
            }
            catch (TimeoutException)
            {
                pendingRuns.Clear();
                ShowRunStatus(Notice.Of("run() took longer than {0} ms", TimeoutMs), true);
            }
            finally
            {
                // Cleared on every exit, so one failed run does not leave later changes queued
                // forever.
                running = false;
            }
        }

        private void ReportOutputError(Notice notice)
        {
            if (outputError == null) outputError = notice;
            // Every output error is shown at once; the status at the end of the run falls back to
            // the first one.
            ShowRunStatus(notice, true);
        }

        /// <summary>
        /// A run's own status must not replace an outstanding compile error: if the last
        /// compile failed the program keeps running the previous (good) one, and the failed
        /// compile is what the user has to see. A successful compile clears this (Apply), so
        /// the icon updates once the code is right.
        /// </summary>
        private void ShowRunStatus(Notice notice, bool isError)
        {
            // A failed compile outranks every run status, so the error stays visible while the
            // previous program keeps running.
            if (compileError != null)
            {
                SetStatus(compileError, true);
                return;
            }

            SetStatus(notice, isError);
        }

        private void ShowStatus(Notice notice) => SetStatus(notice, false);
        private void ShowError(Notice notice) => SetStatus(notice, true);

        private void SetStatus(Notice notice, bool isError)
        {
            status = notice;
            statusIsError = isError;

            if (statusLabel == null) return;
            string text = isError ? "⚠ " + notice.Localized : notice.Localized;
            if (statusLabel.text != text) statusLabel.text = text;
            statusLabel.style.color = isError ? ErrorTextColor : StatusTextColor;
        }

        private void Log(string text)
        {
            // The script's log() output, prefixed with the module ID so output from several
            // scripts can be told apart.
            Debug.Log($"[Script:{moduleData?.moduleID}] {text}");
        }

        /// <summary>
        /// Makes the port rows match the declarations of <paramref name="declared"/>: ports
        /// whose name and kind are declared again are kept (together with their edges),
        /// ports that are gone are removed, new ones are created. A changed kind is a new
        /// port: the wrapper is typed.
        /// </summary>
        private void ReconcilePorts(List<Declaration> declared)
        {
            var wanted = new List<Slot>();
            foreach (Declaration declaration in declared)
            {
                Slot existing = FindSlot(declaration.IsOutput, declaration.Name);
                wanted.Add(existing != null && existing.Kind == declaration.Kind ? existing : null);
            }

            // Iterates over a copy because slots is changed inside the loop.
            foreach (Slot slot in new List<Slot>(slots))
            {
                // A slot survives only if some declaration matched it by direction, name and kind;
                // anything else is torn down with its row and edges.
                if (wanted.Contains(slot)) continue;

                // The change stream is disposed before the row goes, so removing the port cannot
                // trigger one last run.
                slot.Subscription?.Dispose();
                GeneratedNode.RemoveDynamicPortRow(slot.Row);
                slot.Handle?.Dispose();
                slots.Remove(slot);
            }

            bool rowsAdded = false;
            for (int i = 0; i < declared.Count; i++)
            {
                if (wanted[i] != null) continue;

                Declaration declaration = declared[i];
                KindDef kind = Kinds[declaration.Kind];

                Slot slot = declaration.IsOutput
                    ? kind.MakeOutput(this, declaration.Name)
                    : kind.MakeInput(this, declaration.Name, declaration.Default);

                slot.IsOutput = declaration.IsOutput;
                slot.Kind = declaration.Kind;
                slot.Name = declaration.Name;

                // A saved value is used only once; after it is restored it is removed, so a port
                // that is dropped and declared again later starts from its code default.
                if (slot.Load != null && savedInputs.TryGetValue(declaration.Name, out string saved))
                {
                    slot.Load(saved);
                    savedInputs.Remove(declaration.Name);
                }

                // The change stream starts once the saved value is back, so restoring it does
                // not run the program.
                slot.Subscription = slot.Watch?.Invoke();

                GeneratedNode.AddDynamicPortRow(slot.Row, declaration.IsOutput);

                slots.Add(slot);
                wanted[i] = slot;
                rowsAdded = true;
            }

            // The visual order follows the code, grouped by direction.
            var inputs = new List<VisualElement>();
            var outputs = new List<VisualElement>();
            foreach (Slot slot in wanted) (slot.IsOutput ? outputs : inputs).Add(slot.Row);

            GeneratedNode.ReorderDynamicPortRows(inputs, false);
            GeneratedNode.ReorderDynamicPortRows(outputs, true);

            // Edge subscriptions are refreshed only when new rows appeared; kept ports already
            // have theirs.
            if (rowsAdded) EdgeManager.instance?.RefreshPortSubscriptions();
        }

        // ---------------------------------------------------------------- kinds

        private static int ToInt(double number)
        {
            if (double.IsNaN(number)) return 0;
            // Saturates instead of overflowing: 3e9 becomes int.MaxValue and -3e9 becomes
            // int.MinValue; NaN becomes 0.
            if (number >= int.MaxValue) return int.MaxValue;
            if (number <= int.MinValue) return int.MinValue;
            // Math.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(number);
        }

        // ------------------------------------------------------------- colour

        /// <summary>
        /// Colours cross the engine boundary as plain objects: <c>{r, g, b, a}</c>.
        /// </summary>
        private static JsValue ColorToJs(Engine engine, Color color)
        {
            var obj = new JsObject(engine);
            obj.Set("r", JsNumber.Create((double)color.r));
            obj.Set("g", JsNumber.Create((double)color.g));
            obj.Set("b", JsNumber.Create((double)color.b));
            obj.Set("a", JsNumber.Create((double)color.a));
            return obj;
        }

        /// <summary>
        /// Accepts an object with r, g, b (a optional) or an array of 3 or 4 numbers - the
        /// two shapes a script writes - and rejects anything else, so a bad write is
        /// reported rather than silently becoming white.
        /// </summary>
        private static bool TryReadColor(JsValue value, out Color color)
        {
            color = Color.white;
            if (value == null || value.IsUndefined() || value.IsNull()) return false;

            double r, g, b, a = 1d;
            if (value.IsArray())
            {
                JsArray array = value.AsArray();
                // An array with fewer than 3 items is rejected; items after the fourth are
                // ignored.
                if (array.Length < 3) return false;

                r = TypeConverter.ToNumber(array.Get(0));
                g = TypeConverter.ToNumber(array.Get(1));
                b = TypeConverter.ToNumber(array.Get(2));
                if (array.Length > 3) a = TypeConverter.ToNumber(array.Get(3));
            }
            else if (value.IsObject())
            {
                ObjectInstance obj = value.AsObject();
                r = TypeConverter.ToNumber(obj.Get("r"));
                g = TypeConverter.ToNumber(obj.Get("g"));
                b = TypeConverter.ToNumber(obj.Get("b"));

                JsValue alpha = obj.Get("a");
                // A missing alpha keeps 1, so {r:1,g:0,b:0} reads as opaque red.
                if (!alpha.IsUndefined()) a = TypeConverter.ToNumber(alpha);
            }
            else
            {
                return false;
            }

            Color candidate = new Color((float)r, (float)g, (float)b, (float)a);
            for (int i = 0; i < 4; i++)
            {
                // A missing channel turns into NaN through ToNumber, so an object without g, for
                // example, is rejected here.
                if (float.IsNaN(candidate[i]) || float.IsInfinity(candidate[i])) return false;
            }

            color = candidate;
            return true;
        }

        /// <summary>Culture-invariant, round-trip text form of a colour for saving.</summary>
        private static string FormatColor(Color color)
        {
            return string.Join(",",
                color.r.ToString("R", CultureInfo.InvariantCulture),
                color.g.ToString("R", CultureInfo.InvariantCulture),
                color.b.ToString("R", CultureInfo.InvariantCulture),
                color.a.ToString("R", CultureInfo.InvariantCulture));
        }

        private static bool TryParseColor(string saved, out Color color)
        {
            color = Color.white;
            string[] parts = (saved ?? "").Split(',');
            // Exactly four fields are needed; with anything else the port keeps its current value.
            if (parts.Length != 4) return false;

            float[] values = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            }

            color = new Color(values[0], values[1], values[2], values[3]);
            return true;
        }

        private static Slot MakeFloatInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<FloatInput>(name, InputPortId(name), PortDirection.Input);
            // A default of the wrong type falls back to 0 for numbers, "" for strings and false
            // for bools.
            port.Wrapper.Value = def.IsNumber() ? (float)def.AsNumber() : 0f;

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Read = engine => JsValue.FromObject(engine, (double)port.Wrapper.Value),
                Watch = () => port.Wrapper.OnFloatChanged.Skip(1).Subscribe(_ => module.Run(name)),
                Save = () => port.Wrapper.Value.ToString("R", CultureInfo.InvariantCulture),
                Load = saved =>
                {
                    if (float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) port.Wrapper.Value = value;
                }
            };
        }

        private static Slot MakeStringInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<StringInput>(name, InputPortId(name), PortDirection.Input);
            port.Wrapper.Value = def.IsString() ? def.AsString() : "";

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Read = engine => JsValue.FromObject(engine, port.Wrapper.Value ?? ""),
                Watch = () => port.Wrapper.OnStringChanged.Skip(1).Subscribe(_ => module.Run(name)),
                Save = () => port.Wrapper.Value ?? "",
                Load = saved => port.Wrapper.Value = saved ?? ""
            };
        }

        private static Slot MakeBoolInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<BoolInput>(name, InputPortId(name), PortDirection.Input);
            port.Wrapper.Value = def.IsBoolean() && def.AsBoolean();

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Read = engine => JsValue.FromObject(engine, port.Wrapper.Value),
                Watch = () =>
                {
                    // A set to the value already held is not a change: run()'s contract is
                    // that its inputs changed.
                    bool last = port.Wrapper.Value;
                    return port.Wrapper.OnBoolChanged.Skip(1).Subscribe(value =>
                    {
                        // last is captured when the watch starts, after any saved value was
                        // loaded.
                        if (value == last) return;
                        last = value;
                        module.Run(name);
                    });
                },
                Save = () => port.Wrapper.Value ? "1" : "0",
                Load = saved => port.Wrapper.Value = saved == "1"
            };
        }

        private static Slot MakeIntInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<IntInput>(name, InputPortId(name), PortDirection.Input);
            port.Wrapper.Value = def.IsNumber() ? ToInt(def.AsNumber()) : 0;

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Read = engine => JsValue.FromObject(engine, (double)port.Wrapper.Value),
                Watch = () =>
                {
                    // Same as MakeBoolInput: a set to the value already held is ignored.
                    int last = port.Wrapper.Value;
                    return port.Wrapper.OnIntChanged.Skip(1).Subscribe(value =>
                    {
                        if (value == last) return;
                        last = value;
                        module.Run(name);
                    });
                },
                Save = () => port.Wrapper.Value.ToString(CultureInfo.InvariantCulture),
                Load = saved =>
                {
                    if (int.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) port.Wrapper.Value = value;
                }
            };
        }

        private static Slot MakeColorInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<ColorInput>(name, InputPortId(name), PortDirection.Input);
            port.Wrapper.Value = TryReadColor(def, out Color initial) ? initial : Color.white;

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Read = engine => ColorToJs(engine, port.Wrapper.Value),
                Watch = () =>
                {
                    // Same as MakeBoolInput: a set to the value already held is ignored.
                    Color last = port.Wrapper.Value;
                    return port.Wrapper.OnColorChanged.Skip(1).Subscribe(value =>
                    {
                        if (value == last) return;
                        last = value;
                        module.Run(name);
                    });
                },
                Save = () => FormatColor(port.Wrapper.Value),
                Load = saved =>
                {
                    if (TryParseColor(saved, out Color value)) port.Wrapper.Value = value;
                }
            };
        }

        /// <summary>A color declared in code starts as a plain object or an array; replace
        /// anything the checker could not read with white instead of keeping an object that
        /// can never pass again.</summary>
        private static JsValue NormalizeColorDefault(Engine engine, JsValue value)
        {
            return ColorToJs(engine, TryReadColor(value, out Color color) ? color : Color.white);
        }

        private static Slot MakeTriggerInput(ScriptModule module, string name, JsValue def)
        {
            var port = new DynamicPort<TriggerInput>(name, InputPortId(name), PortDirection.Input);

            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Watch = () => port.Wrapper.OnTriggerChanged.Subscribe(_ => module.Run(name))
            };
        }

        private static Slot MakeFloatOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<FloatOutput>(name, OutputPortId(name), PortDirection.Output);

            // Equal consecutive values are dropped: re-emitting an unchanged value would run
            // downstream for nothing.
            float? last = null;
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Write = value =>
                {
                    float number = (float)TypeConverter.ToNumber(value);
                    // The check is made after the cast, so a double too large for float also
                    // counts as infinite and is reported.
                    if (float.IsNaN(number) || float.IsInfinity(number))
                    {
                        module.ReportOutputError(Notice.Of("{0}: cannot output a value that is not a number", name));
                        return;
                    }

                    // Mathf.Approximately makes nearly equal floats count as unchanged, so a tiny
                    // drift does not re-emit.
                    if (last.HasValue && Mathf.Approximately(last.Value, number)) return;

                    last = number;
                    port.Wrapper.OnNext(number);
                }
            };
        }

        private static Slot MakeIntOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<IntOutput>(name, OutputPortId(name), PortDirection.Output);
            int? last = null;
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Write = value =>
                {
                    // ToNumber rather than ToInt32, which wraps modulo 2^32: NaN is reported
                    // and out-of-range values saturate.
                    double number = TypeConverter.ToNumber(value);
                    if (double.IsNaN(number) || double.IsInfinity(number))
                    {
                        module.ReportOutputError(Notice.Of("{0}: cannot output a value that is not a number", name));
                        return;
                    }

                    int integer = ToInt(number);
                    if (last.HasValue && last.Value == integer) return;

                    last = integer;
                    port.Wrapper.OnNext(integer);
                }
            };
        }

        private static Slot MakeColorOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<ColorOutput>(name, OutputPortId(name), PortDirection.Output);
            Color? last = null;
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Write = value =>
                {
                    if (!TryReadColor(value, out Color color))
                    {
                        module.ReportOutputError(Notice.Of("{0}: expected a color (an object with r, g, b, a or an array of 3 or 4 numbers)", name));
                        return;
                    }

                    // Colours are compared with Unity's == for Color, so nearly equal colours also
                    // count as unchanged.
                    if (last.HasValue && last.Value == color) return;

                    last = color;
                    port.Wrapper.OnNext(color);
                }
            };
        }

        private static Slot MakeStringOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<StringOutput>(name, OutputPortId(name), PortDirection.Output);
            string last = null;
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                // ToString stringifies numbers with JS rules and tolerates undefined/null.
                Write = value =>
                {
                    string text = TypeConverter.ToString(value);
                    // last starts as null, so the first write is always emitted, even "".
                    if (text == last) return;

                    last = text;
                    port.Wrapper.OnNext(text);
                }
            };
        }

        private static Slot MakeBoolOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<BoolOutput>(name, OutputPortId(name), PortDirection.Output);
            bool? last = null;
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                // JS truthiness, so a script echoing a numeric input still gates.
                Write = value =>
                {
                    bool flag = TypeConverter.ToBoolean(value);
                    // last starts null, so the first write is emitted whether it is true or false.
                    if (last == flag) return;

                    last = flag;
                    port.Wrapper.OnNext(flag);
                }
            };
        }

        private static Slot MakeTriggerOutput(ScriptModule module, string name)
        {
            var port = new DynamicPort<TriggerOutput>(name, OutputPortId(name), PortDirection.Output);
            return new Slot
            {
                Row = port.Row,
                Handle = port,
                Fire = () => port.Wrapper.OnNext()
            };
        }
    }
}
