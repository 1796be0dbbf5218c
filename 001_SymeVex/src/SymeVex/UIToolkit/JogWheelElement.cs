/*
 * Draws a fixed-size dial with an outer ring and an inner platter, each with its own angle,
 * position marker and fading direction glow. Callers move the dial through Turn, which also sets
 * the glows, or through Rotate, which moves the platter only. They must call Tick every frame with
 * elapsed time and touch state: Tick fades the glows and asks for a repaint only when something
 * changed. OnGenerate then redraws everything from the stored state. When DragEnabled is on,
 * horizontal drags are reported as revolutions through DragTurned and press or release through
 * DragTouched, but the dial itself does not turn on drag.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit {

    /// <summary>
    /// ジョグダイアル。外周のリングと内側のプラッターがそれぞれ独立して回転し、
    /// 回した方向に慣性指示（光る弧）を出す。各々に位置マーカーを表示する。
    /// タッチ中はプラッターの色と輪郭が変わる。サイズは固定。
    /// </summary>
    public class JogWheelElement : VisualElement {

        public const float Size = 180f;
        /// <summary>
        /// Half of 180 is 90, and minus 6 this gives 84, so the ring stays 6 px inside the box;
        /// with a 14 px stroke the ring covers radii 70 to 84.
        /// </summary>
        private const float RingOuterRadius = Size / 2f - 6f;   // 84
        private const float RingWidth = 14f;
        /// <summary>
        /// This leaves an 8 px gap between the platter edge at 62 and the ring's inner edge at 70.
        /// </summary>
        private const float PlatterRadius = 62f;

        // 横ドラッグで 1 回転とみなす距離
        private const float PixelsPerRevolution = 240f;

        // 慣性指示の1秒あたりの減衰量
        private const float SpinDecayPerSecond = 6f;

        private static readonly Color RingColor = new Color(0.2f, 0.2f, 0.24f);
        private static readonly Color PlatterColor = new Color(0.12f, 0.12f, 0.15f);
        private static readonly Color PlatterTouchColor = new Color(0.18f, 0.16f, 0.22f);
        private static readonly Color MarkerColor = new Color(0.9f, 0.9f, 0.9f);
        private static readonly Color SpinColor = new Color(0.4f, 0.68f, 1f);
        private static readonly Color TouchOutlineColor = new Color(0.8f, 0.2f, 0.5f);

        /// <summary>プラッター相対回転角 0〜360。</summary>
        public float PlatterAngle { get; private set; }
        /// <summary>リングの角 0〜360。</summary>
        public float RingAngle { get; private set; }
        /// <summary>リングの慣性指示 −1〜1：回すと即値、無操作で減衰。</summary>
        public float RingSpin { get; private set; }
        /// <summary>プラッターの慣性指示 −1〜1。</summary>
        public float PlatterSpin { get; private set; }

        public bool Touching { get; private set; }

        /// <summary>ドラッグ操作を受け付けるか（既定で無効）。</summary>
        public bool DragEnabled = false;
        /// <summary>ドラッグ中の横移動量を回転数にして通知する。</summary>
        public Action<float> DragTurned;
        /// <summary>ドラッグの押下/解放を通知する。</summary>
        public Action<bool> DragTouched;

        private bool dragging;
        private float dragLastX;
        /// <summary>
        /// Set by Turn and Rotate and cleared by the next Tick, so several angle changes between
        /// ticks cause only one repaint.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Holds the touch state seen by the previous Tick, so a change in touch alone still
        /// triggers a repaint.
        /// </summary>
        private bool lastDrawnTouching;

        public JogWheelElement() {
            style.width = Size;
            style.height = Size;
            style.alignSelf = Align.Center;
            style.marginTop = 4f;

            generateVisualContent += OnGenerate;

            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
            // Cancel and loss of capture also end the drag, so DragTouched(false) is still sent
            // when no pointer-up arrives.
            RegisterCallback<PointerCancelEvent>(evt => EndDrag(evt.pointerId));
            RegisterCallback<PointerCaptureOutEvent>(evt => EndDrag(evt.pointerId));
        }

        /// <summary>二重指示：リング/プラッターを回して各方向に慣性指示を立てる。0 は無操作。</summary>
        public void Turn(float platterRevs, float ringRevs) {
            if (platterRevs != 0f) {
                // Repeat wraps into [0, 360). For example, 350 + 0.1 rev (36°) = 386, which
                // becomes 26; 10 − 36 = −26, which becomes 334.
                PlatterAngle = Mathf.Repeat(PlatterAngle + 360f * platterRevs, 360f);
                // The glow shows only the direction: any non-zero amount sets it to a full ±1,
                // whatever its size.
                PlatterSpin = platterRevs > 0f ? 1f : -1f;
                dirty = true;
            }
            if (ringRevs != 0f) {
                RingAngle = Mathf.Repeat(RingAngle + 360f * ringRevs, 360f);
                RingSpin = ringRevs > 0f ? 1f : -1f;
                dirty = true;
            }
        }

        /// <summary>プラッターの相対回転のみ（慣性指示は立てない）。</summary>
        public void Rotate(float platterRevs) {
            if (platterRevs == 0f) return;
            PlatterAngle = Mathf.Repeat(PlatterAngle + 360f * platterRevs, 360f);
            dirty = true;
        }

        /// <summary>
        /// 両指示を減衰させる。再描画は角度・指示・タッチ状態の変化時だけ。
        /// </summary>
        public void Tick(float dt, bool touching) {
            Touching = touching;
            PlatterSpin = Decay(PlatterSpin, dt);
            RingSpin = Decay(RingSpin, dt);

            // A glow that is still non-zero keeps the element repainting each tick while it fades.
            bool animating = dirty || PlatterSpin != 0f || RingSpin != 0f
                || touching != lastDrawnTouching;
            // Cleared here so that a Turn or Rotate made after this Tick is picked up by the next
            // one.
            dirty = false;
            lastDrawnTouching = touching;

            if (animating) MarkDirtyRepaint();
        }

        private static float Decay(float spin, float dt) {
            if (spin == 0f) return 0f;
            // For example, spin 1 with dt 0.016 gives 1 − 0.096 = 0.904. Values below 0.01 snap to
            // exactly 0, so Tick stops requesting repaints.
            float v = Mathf.MoveTowards(spin, 0f, dt * SpinDecayPerSecond);
            return Mathf.Abs(v) < 0.01f ? 0f : v;
        }

        private void OnPointerDown(PointerDownEvent evt) {
            // Only the primary button starts a drag, and only while dragging is enabled.
            if (!DragEnabled || evt.button != 0) return;
            dragging = true;
            dragLastX = evt.position.x;
            // Capturing the pointer keeps move and up events coming here after the pointer leaves
            // the dial.
            this.CapturePointer(evt.pointerId);
            DragTouched?.Invoke(true);
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt) {
            if (!dragging) return;
            // The delta is measured from the previous event, and rightward is positive; for
            // example, 12 px right reports 12 / 240 = 0.05 rev.
            float delta = evt.position.x - dragLastX;
            dragLastX = evt.position.x;
            if (delta != 0f) DragTurned?.Invoke(delta / PixelsPerRevolution);
            evt.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent evt) {
            if (!dragging) return;
            EndDrag(evt.pointerId);
            evt.StopPropagation();
        }

        private void EndDrag(int pointerId) {
            if (!dragging) return;
            // This flag is cleared before ReleasePointer. The capture-out event that the release
            // raises then reenters EndDrag, finds the guard false, and does not send a second
            // DragTouched(false).
            dragging = false;
            if (this.HasPointerCapture(pointerId)) this.ReleasePointer(pointerId);
            DragTouched?.Invoke(false);
        }

        private void OnGenerate(MeshGenerationContext context) {
            Rect rect = contentRect;
            // Nothing is drawn before layout gives the element a size.
            if (rect.width <= 0f || rect.height <= 0f) return;
            Vector2 center = rect.center;

            Painter2D painter = context.painter2D;

            // リング
            painter.lineWidth = RingWidth;
            painter.strokeColor = RingColor;
            painter.BeginPath();
            // A stroke is centred on its path, so a radius of 84 − 7 puts the ring's outer edge
            // exactly at RingOuterRadius.
            painter.Arc(center, RingOuterRadius - RingWidth / 2f,
                Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Stroke();

            // プラッター
            painter.fillColor = Touching ? PlatterTouchColor : PlatterColor;
            painter.BeginPath();
            painter.Arc(center, PlatterRadius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Fill();

            // タッチ中はプラッターの輪郭を強調
            if (Touching) {
                painter.lineWidth = 2f;
                painter.strokeColor = TouchOutlineColor;
                painter.BeginPath();
                // Drawing at radius 61 keeps the 2 px outline inside the platter's edge at 62.
                painter.Arc(center, PlatterRadius - 1f, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
            }

            // 慣性指示の弧
            DrawSpinGlow(painter, center, RingOuterRadius - RingWidth / 2f,
                RingWidth, RingSpin);                                              // リング
            // The platter glow is a 6 px stroke at radius 57, covering radii 54 to 60 just inside
            // the platter edge.
            DrawSpinGlow(painter, center, PlatterRadius - 5f, 6f, PlatterSpin);    // プラッター

            // 位置マーカー
            DrawMarker(painter, center, RingAngle, RingOuterRadius - 14f, RingOuterRadius, 3f);
            // The platter marker runs from radius 18.6 out to 58.
            DrawMarker(painter, center, PlatterAngle, 18.6f, PlatterRadius - 4f, 2f);
        }

        private static void DrawSpinGlow(Painter2D painter, Vector2 center, float radius,
            float width, float spin) {
            if (Mathf.Abs(spin) < 0.01f) return;
            Color c = SpinColor;
            // Alpha follows the magnitude, so the arc fades as Decay brings the spin toward 0.
            c.a = Mathf.Clamp01(Mathf.Abs(spin));
            painter.strokeColor = c;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Round;
            painter.BeginPath();
            // Angle 0 points along +x and rises clockwise with y pointing down. A positive spin
            // therefore lights the right-hand 120° arc, and a negative spin lights the left-hand
            // one.
            if (spin > 0f) painter.Arc(center, radius, Angle.Degrees(-60f), Angle.Degrees(60f));
            else painter.Arc(center, radius, Angle.Degrees(120f), Angle.Degrees(240f));
            painter.Stroke();
        }

        // 画面Y下向き。角0°が上、時計回りが正。
        private static void DrawMarker(Painter2D painter, Vector2 center, float angleDeg,
                                       float fromRadius, float toRadius, float width) {
            // Subtracting 90 makes 0° point up. For example, 90° gives 0 rad, dir (1, 0), pointing
            // right; 180° gives dir (0, 1), pointing down on screen.
            float rad = (angleDeg - 90f) * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            painter.strokeColor = MarkerColor;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Round;
            painter.BeginPath();
            painter.MoveTo(center + dir * fromRadius);
            painter.LineTo(center + dir * toRadius);
            painter.Stroke();
        }
    }
}
