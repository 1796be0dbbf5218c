/*
 * Pans and zooms a content element by writing translate and scale styles to it, while pointer and
 * wheel input arrive on a separate viewport element. Dragging changes the pan offset directly. The
 * wheel only sets a target zoom and an anchor point, and the host must call ProcessZoomAnimation
 * every frame to ease the zoom toward that target. Each eased step recomputes the pan offset so
 * the content point under the cursor stays put. Edge auto-scroll works the same way:
 * UpdateAutoScroll picks a direction from the pointer position, and ProcessAutoScroll, called per
 * frame, moves the offset. Methods that set the view directly also stop any running zoom
 * animation, so it cannot overwrite their offset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class PanZoomManipulator : PointerManipulator
    {
        private bool isPanning;
        private Vector2 panOffset = Vector2.zero;
        private Vector2 lastMousePos;
        /// <summary>
        /// Reads the static ZoomSpeed on every access, so changing the static affects the next
        /// wheel event.
        /// </summary>
        private float zoomSpeed => ZoomSpeed;
        private float zoomScale = 1f;
        private float minZoom = 0.05f;
        private float maxZoom = 30f;
        public System.Action<float> OnZoomChanged;
        private float targetZoom = 1f;
        /// <summary>
        /// The wheel anchor is a content-space point and its local position in the viewport;
        /// ProcessZoomAnimation keeps the first drawn at the second.
        /// </summary>
        private Vector2 zoomAnchorWorld;
        private Vector2 zoomAnchorScreen;
        private bool isZoomAnimating;

        // マウスホイール単体では追従を抑え、トラックパッドのピンチは追従させるための感度帯。
        public static float ZoomSpeed = 2f;
        public static float ContinuousWheelInputScale = 0.03125f;
        public static float ZoomLerpSpeed = 18f;
        /// <summary>
        /// Limits how far the target zoom may run ahead of the current zoom, as a ratio: 1.18 for
        /// slow input, up to 1.8 for fast gestures.
        /// </summary>
        private const float PrecisePendingZoomRatio = 1.18f;
        private const float FastPendingZoomRatio = 1.8f;
        private const float PreciseInputScale = 0.35f;
        /// <summary>
        /// Log-delta ranges over which small inputs are damped (to 0.35x) and over which the
        /// ahead-limit widens from the precise ratio to the fast one.
        /// </summary>
        private const float PrecisionCurveStartLogDelta = 0.02f;
        private const float PrecisionCurveEndLogDelta = 0.25f;
        private const float FastGestureStartLogDelta = 0.08f;
        private const float FastGestureFullLogDelta = 0.45f;
        private const float ZoomSnapEpsilon = 0.0005f;

        private VisualElement eventTarget;
        private VisualElement transformTarget;
        private bool autoScrollEnabled = false;
        private Vector2 autoScrollDirection = Vector2.zero;
        private float autoScrollSpeed = 500f;
        private float edgeThreshold = 50f;

        public PanZoomManipulator(VisualElement eventTarget, VisualElement transformTarget)
        {
            target = eventTarget;
            this.eventTarget = eventTarget;
            this.transformTarget = transformTarget;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            // TrickleDown lets these handlers see events before child elements, and
            // StopImmediatePropagation in them keeps children from also acting on pan and wheel
            // input.
            target.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            target.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
            target.UnregisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button == 2 || (evt.button == 0 && evt.ctrlKey))
            {
                // Ends the zoom animation first; otherwise a later animation step would rebuild
                // panOffset from its anchor and throw away the drag.
                FinishZoomAnimation();
                isPanning = true;
                lastMousePos = evt.position;
                // Capture keeps move and up events coming when the cursor leaves the element.
                target.CapturePointer(evt.pointerId);
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (isPanning)
            {
                isPanning = false;
                if (target.HasPointerCapture(evt.pointerId))
                {
                    target.ReleasePointer(evt.pointerId);
                }
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (isPanning)
            {
                Vector2 currentMousePos = new Vector2(evt.position.x, evt.position.y);
                // panOffset is in unscaled viewport pixels, so the raw cursor delta moves the
                // content exactly with the cursor at any zoom.
                Vector2 panDelta = currentMousePos - lastMousePos;
                panOffset += panDelta;
                lastMousePos = currentMousePos;

                ApplyTransform();
                evt.StopImmediatePropagation();
            }
        }

        private void OnPointerCancel(PointerCancelEvent evt)
        {
            if (isPanning)
            {
                isPanning = false;
                if (target.HasPointerCapture(evt.pointerId))
                {
                    target.ReleasePointer(evt.pointerId);
                }
            }
        }

        private void OnWheel(WheelEvent evt)
        {
            // While a node creator exists the wheel does nothing, and the event is not stopped, so
            // it keeps propagating.
            if(EdgeManager.instance?.nodeCreator != null)
            {
                return;
            }
            var localMousePos = evt.localMousePosition;

            // Zoom is handled in log space so each input step multiplies the scale by the same
            // ratio at any zoom level; Max keeps Log away from zero.
            float currentLogZoom = Mathf.Log(Mathf.Max(zoomScale, minZoom));
            float targetLogZoom = Mathf.Log(Mathf.Max(targetZoom, minZoom));
            float inputScale = IsDiscreteMouseWheelDelta(evt.delta.y)
                ? 1f
                : ContinuousWheelInputScale;

            // Example: one mouse click with delta.y 3 gives raw -3*2*1 = -6. That is past both
            // curves, so the limit is ln 1.8 ≈ 0.588, and the target shrinks to at most
            // current/1.8. A trackpad delta of 0.5 gives raw -0.03125, which is damped to about
            // -0.011 with a limit of ln 1.18.
            float rawLogDelta = -evt.delta.y * zoomSpeed * inputScale;
            float precisionT = Mathf.InverseLerp(
                PrecisionCurveStartLogDelta,
                PrecisionCurveEndLogDelta,
                Mathf.Abs(rawLogDelta)
            );
            // Smoothstep, so the damping fades in and out without a visible kink.
            precisionT = precisionT * precisionT * (3f - 2f * precisionT);
            float adjustedLogDelta = rawLogDelta * Mathf.Lerp(
                PreciseInputScale,
                1f,
                precisionT
            );
            float gestureT = Mathf.InverseLerp(
                FastGestureStartLogDelta,
                FastGestureFullLogDelta,
                Mathf.Abs(adjustedLogDelta)
            );
            gestureT = gestureT * gestureT * (3f - 2f * gestureT);
            float maxPendingLogDelta = Mathf.Lerp(
                Mathf.Log(PrecisePendingZoomRatio),
                Mathf.Log(FastPendingZoomRatio),
                gestureT
            );
            // The lead the target already has is clamped, then the new input is added and clamped
            // again. Rapid input therefore accumulates only up to the limit ahead of the current
            // zoom, and reversing direction cancels the pending lead first.
            float clampedPendingDelta = Mathf.Clamp(
                targetLogZoom - currentLogZoom,
                -maxPendingLogDelta,
                maxPendingLogDelta
            );
            float clampedInputLogDelta = Mathf.Clamp(
                clampedPendingDelta + adjustedLogDelta,
                -maxPendingLogDelta,
                maxPendingLogDelta
            );
            float nextLogZoom = currentLogZoom + clampedInputLogDelta;
            // The range clamp is applied after Exp, so the target always stays within 0.05 to 30.
            targetZoom = Mathf.Clamp(Mathf.Exp(nextLogZoom), minZoom, maxZoom);
            zoomAnchorScreen = localMousePos;
            // The anchor uses the current scale and offset, not the target, so the point under the
            // cursor right now is the one kept fixed. Each wheel event replaces the anchor.
            zoomAnchorWorld = (localMousePos - panOffset) / zoomScale;
            isZoomAnimating = true;

            evt.StopImmediatePropagation();
        }

        /// <summary>
        /// Treats a delta as discrete when |delta|/3 is at least 0.75 and within 0.05 of a whole
        /// number. For example, 3 or 6 count as discrete, while 1.5 (0.5 clicks) or 4.5 (1.5
        /// clicks) do not.
        /// </summary>
        private static bool IsDiscreteMouseWheelDelta(float deltaY)
        {
            float approximateClicks = Mathf.Abs(deltaY) / 3f;
            return approximateClicks >= 0.75f
                && Mathf.Abs(approximateClicks - Mathf.Round(approximateClicks)) < 0.05f;
        }

        /// <summary>
        /// The host must call this once per frame. It does nothing while a drag is active, so the
        /// zoom resumes after the drag ends.
        /// </summary>
        public void ProcessZoomAnimation()
        {
            if (!isZoomAnimating || isPanning)
            {
                return;
            }

            // Frame-rate-independent easing: at 60 fps, t = 1 - e^(-18*0.0167) ≈ 0.26 of the
            // remaining gap per frame.
            float t = 1f - Mathf.Exp(-ZoomLerpSpeed * Time.deltaTime);
            float nextZoom = Mathf.Lerp(zoomScale, targetZoom, t);
            // Snaps to the target once it is within 0.0005, so the animation ends instead of
            // approaching forever.
            if (Mathf.Abs(nextZoom - targetZoom) < ZoomSnapEpsilon)
            {
                nextZoom = targetZoom;
                isZoomAnimating = false;
            }

            zoomScale = nextZoom;
            panOffset = zoomAnchorScreen - zoomAnchorWorld * zoomScale;
            ApplyTransform();
            OnZoomChanged?.Invoke(zoomScale);
        }

        /// <summary>
        /// Jumps straight to the target zoom and anchored offset, then notifies listeners.
        /// </summary>
        private void FinishZoomAnimation()
        {
            if (!isZoomAnimating)
            {
                return;
            }

            zoomScale = targetZoom;
            panOffset = zoomAnchorScreen - zoomAnchorWorld * zoomScale;
            isZoomAnimating = false;
            ApplyTransform();
            OnZoomChanged?.Invoke(zoomScale);
        }

        private void ApplyTransform()
        {
            transformTarget.style.translate = new Translate(panOffset.x, panOffset.y);
            transformTarget.style.scale = new Scale(new Vector2(zoomScale, zoomScale));
            // A top-left origin makes viewport = panOffset + content * zoomScale, the mapping that
            // PannnableToTransformed, the anchor math and PanTo all rely on.
            transformTarget.style.transformOrigin = new TransformOrigin(0f, 0f);
        }

        public void ResetTransform()
        {
            panOffset = Vector2.zero;
            zoomScale = 1f;
            targetZoom = 1f;
            isZoomAnimating = false;

            ApplyTransform();
        }

        /// <summary>
        /// Measures the visible children of the event element in its local space, centers their
        /// bounds in that element and resets the zoom to 1. It returns without change if there are
        /// no children or all of them are hidden.
        /// </summary>
        public void FitToContent()
        {
            IEnumerable<VisualElement> children = target.Children();
            if (!children.Any())
            {
                return;
            }

            // This placeholder is replaced by the first visible child's bounds; isFirst tracks
            // whether that has happened yet.
            Rect contentBounds = new Rect();
            bool isFirst = true;

            foreach (VisualElement child in children)
            {
                // display: none の要素はスキップ
                if (child.resolvedStyle.display == DisplayStyle.None)
                {
                    continue;
                }

                if (isFirst)
                {
                    contentBounds = child.localBound;
                    isFirst = false;
                }
                else
                {
                    contentBounds = RectUtils.Encapsulate(contentBounds, child.localBound);
                }
            }

            if (isFirst)
            {
                return;
            }

            Vector2 targetCenter = new Vector2(
                target.resolvedStyle.width / 2f,
                target.resolvedStyle.height / 2f
            );

            // At scale 1, content coordinates equal viewport offsets, so this moves the bounds'
            // center onto the element's center.
            panOffset = targetCenter - contentBounds.center;
            zoomScale = 1f;
            targetZoom = 1f;
            isZoomAnimating = false;

            ApplyTransform();
        }

        public Vector2 GetPanOffset()
        {
            return panOffset;
        }

        public float GetZoomScale()
        {
            return zoomScale;
        }

        /// <summary>
        /// The inverse of ApplyTransform's mapping: converts a viewport-local point into content
        /// coordinates.
        /// </summary>
        public Vector2 PannnableToTransformed(Vector2 pannnableLocal)
        {
            return (pannnableLocal - panOffset) / zoomScale;
        }

        public void SetPanOffsetDirect(float x, float y)
        {
            panOffset = new Vector2(x, y);
            // Syncing the target to the current zoom stops a stale target from being resumed
            // later.
            targetZoom = zoomScale;
            isZoomAnimating = false;
            ApplyTransform();
        }

        public Vector2 GetViewCenter()
        {
            Vector2 eventCenter = new Vector2(
                eventTarget.resolvedStyle.width,
                eventTarget.resolvedStyle.height
            ) / 2;

            return PannnableToTransformed(eventCenter);
        }

        public void PanTo(Vector2 targetPosition)
        {
            Vector2 viewCenter = new Vector2(
                eventTarget.resolvedStyle.width,
                eventTarget.resolvedStyle.height
            ) / 2;

            // Example: an 800x600 viewport at zoom 2 with target (100,50) gives panOffset
            // (400,300) - (200,100) = (200,200). Then 100*2 + 200 = 400, the center.
            panOffset = viewCenter - (targetPosition * zoomScale);
            targetZoom = zoomScale;
            isZoomAnimating = false;
            ApplyTransform();
        }

        #region 自動スクロール機能

        public void EnableAutoScroll()
        {
            autoScrollEnabled = true;
        }

        public void DisableAutoScroll()
        {
            autoScrollEnabled = false;
            autoScrollDirection = Vector2.zero;
        }

        /// <summary>
        /// Within 50 px of an edge, the direction grows linearly from 0 to 1 toward that edge; x =
        /// 10 gives 1 - 10/50 = 0.8. Points past the edge clamp to 1. A positive x shifts the
        /// content right, which reveals what lies to the left.
        /// </summary>
        public void UpdateAutoScroll(Vector2 localMousePos)
        {
            if (!autoScrollEnabled) return;

            // The left and top checks take priority, so in a viewport narrower than 100 px only
            // one edge applies per axis.
            Rect viewRect = eventTarget.contentRect;
            autoScrollDirection = Vector2.zero;

            // 左端付近
            if (localMousePos.x < edgeThreshold)
            {
                float distance = 1f - localMousePos.x / edgeThreshold;
                autoScrollDirection.x = Mathf.Clamp01(distance);
            }
            // 右端付近
            else if (localMousePos.x > viewRect.width - edgeThreshold)
            {
                float distance = 1f - (viewRect.width - localMousePos.x) / edgeThreshold;
                autoScrollDirection.x = -Mathf.Clamp01(distance);
            }

            // 上端付近
            if (localMousePos.y < edgeThreshold)
            {
                float distance = 1f - localMousePos.y / edgeThreshold;
                autoScrollDirection.y = Mathf.Clamp01(distance);
            }
            // 下端付近
            else if (localMousePos.y > viewRect.height - edgeThreshold)
            {
                float distance = 1f - (viewRect.height - localMousePos.y) / edgeThreshold;
                autoScrollDirection.y = -Mathf.Clamp01(distance);
            }
        }

        public void ProcessAutoScroll()
        {
            if (!autoScrollEnabled || autoScrollDirection == Vector2.zero)
                return;

            float deltaTime = Time.deltaTime;

            // 方向ベクトルに速度を適用
            Vector2 scrollDelta = autoScrollDirection * autoScrollSpeed * deltaTime;
            panOffset += scrollDelta;
            ApplyTransform();
        }

        public VisualElement GetEventTarget()
        {
            return eventTarget;
        }
        #endregion
    }

    public static class RectUtils
    {
        /// <summary>
        /// Returns the smallest rect that contains both inputs.
        /// </summary>
        public static Rect Encapsulate(Rect rect, Rect other)
        {
            float xMin = Mathf.Min(rect.xMin, other.xMin);
            float yMin = Mathf.Min(rect.yMin, other.yMin);
            float xMax = Mathf.Max(rect.xMax, other.xMax);
            float yMax = Mathf.Max(rect.yMax, other.yMax);

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }
    }
}
