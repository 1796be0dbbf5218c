/*
 * Drives a drawn curve either as a time-based envelope or as a transfer function from In to Out.
 * Each frame, Update picks a phase in [0, 1] and evaluates the shared CurveShape there. In Shaper
 * mode the phase is the clamped In value; in Envelope mode it is a clock that AdvanceEnvelope
 * moves and a trigger restarts. Out is published only when the value changes. ApplyDataToWrappers
 * pushes saved mode, loop, duration and points into the ports and the shape, and
 * GetDerivedModuleData reads them back. The curve editor edits the shape's point list in place and
 * calls OnCurveEdited so the shape rebuilds and the scopes redraw.
 */
using System;
using System.Collections.Generic;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Draw a curve once; use it as an envelope (Time + Trigger restart) or as a
    /// signal shaper (input x → output f(x)).
    /// </summary>
    [NodeCategory("Signal", "Curve", "Freehand curve (envelope or shaper)", 3, "Curve")]
    public class CurveModule : Module
    {
        /// <summary>
        /// Order matters: the saved integer mode is cast to this enum, so Envelope is 0 and Shaper
        /// is 1.
        /// </summary>
        public enum CurveMode
        {
            Envelope,
            Shaper,
        }

        [InputPort("In", "In", 0)]
        public FloatInput inInput = new FloatInput(true);

        /// <summary>
        /// Any trigger restarts the envelope at phase 0. In Shaper mode the restart has no effect
        /// on Out.
        /// </summary>
        [InputPort("Trig", "Trigger", 1)]
        public TriggerInput trigInput = new TriggerInput(true);

        /// <summary>
        /// Seconds per pass. AdvanceEnvelope floors it at 0.0001, so zero or negative values never
        /// divide by zero.
        /// </summary>
        [InputPort("Time", "Duration", 2)]
        public FloatInput timeInput = new FloatInput(true);

        [InputPort("Loop", "Loop", 3)]
        public BoolInput loopInput = new BoolInput(true);

        [OutputPort("Out", "Value", 0)]
        public FloatOutput output = new FloatOutput();

        /// <summary>
        /// Fires when the envelope reaches the end of a pass, including once per wrap while
        /// looping.
        /// </summary>
        [OutputPort("End", "On Complete", 1)]
        public TriggerOutput endOutput = new TriggerOutput();

        public ReactiveProperty<CurveMode> currentMode = new ReactiveProperty<CurveMode>(CurveMode.Envelope);

        [Serializable]
        public class CurveModuleData : PolymorphicModuleData
        {
            public int mode = 0;
            public bool loop = false;
            public float duration = 1f;

            public List<Vector2> points = new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 1f),
            };
        }

        /// <summary>
        /// After a load this is the same object as moduleData, and GetDerivedModuleData overwrites
        /// its fields in place.
        /// </summary>
        [SerializeField] private CurveModuleData curveData;

        /// <summary>
        /// The single curve used by Update, every editor and serialization.
        /// </summary>
        private readonly CurveShape shape = new CurveShape();
        private readonly CurveScopeGroup scopes = new CurveScopeGroup();

        /// <summary>Envelope-mode phase position in [0, 1].</summary>
        private float playPosition;
        private bool playing;
        private float lastPublished;
        /// <summary>
        /// Forces the first evaluated value out even when it equals the default lastPublished of 0.
        /// </summary>
        private bool hasPublished;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            curveData = new CurveModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return curveData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<CurveModuleData>(baseData, rawJson, out var data))
            {
                curveData = data;
                moduleData = curveData;
                ApplyDataToWrappers();
                return true;
            }

            return false;
        }

        protected override void SetupEvent()
        {
            ApplyDataToWrappers();

            // A later trigger during playback also rewinds to 0 rather than being ignored.
            trigInput.OnTriggerChanged.Subscribe(_ =>
            {
                playPosition = 0f;
                playing = true;
            }).AddTo(this);

            // UniRx ReactiveProperty emits its current value on subscribe, so setup also resets
            // the envelope. Switching to Envelope parks it at phase 0 until the next trigger.
            currentMode.Subscribe(mode =>
            {
                if (mode == CurveMode.Envelope)
                {
                    playPosition = 0f;
                    playing = false;
                }

                scopes.Repaint();
            }).AddTo(this);
        }

        private void ApplyDataToWrappers()
        {
            if (curveData == null)
            {
                return;
            }

            timeInput.Value = curveData.duration;
            loopInput.Value = curveData.loop;
            // Out-of-range stored values fall back to a valid mode, e.g. 5 becomes Shaper and -2
            // becomes Envelope.
            currentMode.Value = (CurveMode)Mathf.Clamp(curveData.mode, 0, 1);
            // Copies the saved points into the shape's own list; sorting and clamping happen on
            // the next Evaluate.
            shape.SetPoints(curveData.points);
        }

        private void Update()
        {
            float phase;
            if (currentMode.Value == CurveMode.Shaper)
            {
                phase = Mathf.Clamp01(inInput.Value);
            }
            else
            {
                phase = AdvanceEnvelope();
                // Stored so the next frame advances from here, and so a stopped envelope keeps its
                // last phase.
                playPosition = phase;
            }

            float value = shape.Evaluate(phase);

            if (!hasPublished || !Mathf.Approximately(value, lastPublished))
            {
                lastPublished = value;
                hasPublished = true;
                output.OnNext(value);
            }

            // With no editor tracked there is nothing to draw, so the scope work is skipped.
            if (!scopes.HasAny)
            {
                return;
            }

            scopes.SetPhase(phase);

            // Shaper scopes move with the input every frame; an envelope only
            // while it is actually running.
            if (currentMode.Value == CurveMode.Shaper || playing)
            {
                // Redraws on even frames only, halving repaint cost while the phase moves.
                if (Time.frameCount % 2 == 0)
                {
                    scopes.Repaint();
                }
            }
        }

        /// <summary>Advance the envelope clock; fires End when a one-shot finishes.</summary>
        private float AdvanceEnvelope()
        {
            if (!playing)
            {
                return playPosition;
            }

            // E.g. a duration of 2 s at deltaTime 0.016 adds 0.008 per frame, reaching 1 after
            // about 125 frames.
            float duration = Mathf.Max(0.0001f, timeInput.Value);
            float next = playPosition + Time.deltaTime / duration;

            if (next < 1f)
            {
                return next;
            }

            if (loopInput.Value)
            {
                endOutput.OnNext();
                // Keeps the overshoot, e.g. 1.03 wraps to 0.03. A frame longer than the duration,
                // giving 2.5, wraps to 0.5 and still fires End only once.
                return next - Mathf.Floor(next);
            }

            playing = false;
            endOutput.OnNext();
            // Holding at exactly 1 keeps Out at the curve's final value until the next trigger.
            return 1f;
        }

        // ── Test seams (Edit Mode tests) ──────────────────────────────────────

        public int PointCountForTest => shape.Points.Count;
        public Vector2 PointForTest(int index) => shape.Points[index];
        public float EvaluateForTest(float x) => shape.Evaluate(x);

        /// <summary>
        /// The edit runs on the live point list, and OnCurveEdited invalidates afterwards as a real
        /// editor edit would.
        /// </summary>
        public void EditPointsForTest(Action<List<Vector2>> edit)
        {
            edit(shape.Points);
            OnCurveEdited();
        }

        // ── UI ────────────────────────────────────────────────────────────────

        private void OnCurveEdited()
        {
            // Needed because editors mutate shape.Points directly, and without it Evaluate would
            // keep the old tangents.
            shape.Invalidate();
            scopes.Repaint();
        }

        private VisualElement BuildUI()
        {
            var root = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Column,
                },
            };
            root.AddToClassList("non-draggable-node-ui");

            root.Add(ModuleUIHelper.CreateEnumDropdown(currentMode, this));

            // The editor receives the shape's own list, so its edits change the curve directly.
            // Track registers the editor so SetPhase and Repaint reach it.
            var editor = scopes.Track(new CurveEditor(shape.Points)
            {
                Shape = shape.Evaluate,
                AutoFit = false,
            });
            editor.OnChanged = OnCurveEdited;
            root.Add(editor);

            return root;
        }

        public override void InitCustomUI()
        {
            GeneratedNode.AddContent(BuildUI());
        }

        /// <summary>
        /// Builds a separate editor instance, also tracked, alongside any made by InitCustomUI.
        /// </summary>
        public override VisualElement CreateControlUI()
        {
            return BuildUI();
        }

        public override void RefreshFromData()
        {
            ApplyDataToWrappers();
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            curveData = (CurveModuleData)md;
            curveData.mode = (int)currentMode.Value;
            curveData.duration = timeInput.Value;
            curveData.loop = loopInput.Value;
            // Saves a copy so that later edits to the live list do not alter the saved data.
            curveData.points = new List<Vector2>(shape.Points);
            return curveData;
        }
    }
}
