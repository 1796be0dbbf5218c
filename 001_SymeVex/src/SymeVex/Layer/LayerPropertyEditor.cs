/*
 * Relays the fields of one selected layer to editor listeners and writes edits back to that layer.
 * SetLayer drops the previous subscriptions, stores the new layer, subscribes to six of its
 * reactive fields and then reports the selection on OnAnySelect. Each subscription forwards that
 * field's values through its own subject, so listeners see both their own edits and changes made
 * elsewhere. The setters replace one component of a vector field and assign the vector back, and
 * that assignment is what reaches listeners through the same subscriptions. Every setter does
 * nothing while no layer has been set.
 */
using System;
using System.Collections.Generic;
using UniRx;
using TMPro;
using SymeVex;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace SymeVex.Layer
{
    public class LayerPropertyEditor : MonoBehaviour
    {
        /// <summary>
        /// Holds the layer being edited. Passing null to SetLayer leaves this value unchanged, so
        /// the setters keep writing to the last non-null layer.
        /// </summary>
        private ReactiveProperty<LayerAbstract> targetLayerAbstract = new ReactiveProperty<LayerAbstract>();

        public ReactiveProperty<LayerAbstract> TargetLayerAbstract
        {
            get { return targetLayerAbstract; }
        }

        /// <summary>
        /// Emits true when SetLayer receives a layer and false when it receives null.
        /// </summary>
        private Subject<bool> onSelectSubject = new Subject<bool>();

        [Space]
        private List<IDisposable> disposables = new List<IDisposable>();

        /// <summary>
        /// Each subject re-emits one field of the current layer. Only one layer's subscriptions are
        /// active at a time, so these streams carry values from that layer alone.
        /// </summary>
        private Subject<string> onLayerNameChangedSubject = new Subject<string>();
        private Subject<Vector3> onPositionChangedSubject = new Subject<Vector3>();
        private Subject<Vector3> onRotationChangedSubject = new Subject<Vector3>();
        private Subject<Vector2> onScaleChangedSubject = new Subject<Vector2>();
        private Subject<Vector4> onRectMaskPaddingChangedSubject = new Subject<Vector4>();
        private Subject<Vector2Int> onRectMaskSoftnessChangedSubject = new Subject<Vector2Int>();
        public IObservable<string> OnLayerNameChanged
        {
            get { return onLayerNameChangedSubject; }
        }   
        public IObservable<Vector3> OnPositionChanged
        {
            get { return onPositionChangedSubject; }
        }

        public IObservable<Vector3> OnRotationChanged
        {
            get { return onRotationChangedSubject; }
        }
        public IObservable<Vector2> OnScaleChanged
        {
            get { return onScaleChangedSubject; }
        }   
        public IObservable<Vector4> OnRectMaskPaddingChanged
        {
            get { return onRectMaskPaddingChangedSubject; }
        }   
        public IObservable<Vector2Int> OnRectMaskSoftnessChanged
        {
            get { return onRectMaskSoftnessChangedSubject; }
        }   
        public IObservable<bool> OnAnySelect { get { return onSelectSubject; } }

        /// <summary>
        /// Disposing first means a listener never receives values from two layers. For example,
        /// after switching from layer A to layer B, changes to A no longer reach OnPositionChanged.
        /// </summary>
        public void SetLayer(LayerAbstract layerAbstract)
        {
            DisposeLayerProperty();
            if (layerAbstract != null)
            {
                targetLayerAbstract.Value = layerAbstract;
                // Subscribing happens before the selection signal. UniRx reactive properties pass
                // their current value to a new subscriber, so the change streams already carry B's
                // values when OnAnySelect emits true.
                SubscribeLayerProperty();
                onSelectSubject.OnNext(true);
            }
            else
            {
                // No subscriptions remain after the disposal above, but the previous layer is
                // still held in targetLayerAbstract.
                onSelectSubject.OnNext(false);
            }
            
        }

        private void SubscribeLayerProperty()
        {
            // Each field is bridged by the same pattern of subscribing, forwarding to the matching
            // subject and registering the subscription in disposables. A new field must follow
            // this pattern, or it will not be released when the layer changes.
            targetLayerAbstract.Value.currentLayerName.AsObservable().Subscribe(value =>
            {
                onLayerNameChangedSubject.OnNext(value);
            }).AddTo(disposables);

            targetLayerAbstract.Value.currentCanvasPos.AsObservable().Subscribe(value =>
            {
                onPositionChangedSubject.OnNext(value);
            }).AddTo(disposables);

            targetLayerAbstract.Value.currentCanvasRot.AsObservable().Subscribe(value =>
            {
                onRotationChangedSubject.OnNext(value);
            }).AddTo(disposables);

            targetLayerAbstract.Value.currentCanvasScale.AsObservable().Subscribe(value =>
            {
                onScaleChangedSubject.OnNext(value);
            }).AddTo(disposables);

            targetLayerAbstract.Value.currentRectMaskPadding.AsObservable().Subscribe(value =>
            {
                onRectMaskPaddingChangedSubject.OnNext(value);
            }).AddTo(disposables);

            targetLayerAbstract.Value.currentRectMaskSoftness.AsObservable().Subscribe(value =>
            {
                onRectMaskSoftnessChangedSubject.OnNext(value);
            }).AddTo(disposables);
        }

        /// <summary>
        /// Disposing each subscription ends the forwarding from the old layer. Clearing the list
        /// stops the next DisposeLayerProperty call from disposing the same entries again.
        /// </summary>
        private void DisposeLayerProperty()
        {
            foreach (var item in disposables)
            {
                item.Dispose();
            }
            disposables.Clear();
        }

        public void UnminiMize()
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }
        }

        public void SetLayerName(string str)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // Assigning the reactive field notifies its subscribers, so OnLayerNameChanged emits
            // the new name through the subscription made in SubscribeLayerProperty.
            targetLayerAbstract.Value.currentLayerName.Value = str;
        }


        public void SetPositionX(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // The vector is read, changed and assigned back, because changing one component of the
            // copied struct alone never reaches the reactive property. For example, a position of
            // (1, 2, 3) becomes (1, 5, 3) after SetPositionY(5), and OnPositionChanged then emits
            // (1, 5, 3).
            var pos = targetLayerAbstract.Value.currentCanvasPos.Value;
            pos.x = value;
            targetLayerAbstract.Value.currentCanvasPos.Value = pos;
        }

        public void SetPositionY(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var pos = targetLayerAbstract.Value.currentCanvasPos.Value;
            pos.y = value;
            targetLayerAbstract.Value.currentCanvasPos.Value = pos;
        }

        public void SetPositionZ(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var pos = targetLayerAbstract.Value.currentCanvasPos.Value;
            pos.z = value;
            targetLayerAbstract.Value.currentCanvasPos.Value = pos;
        }

        public void SetRotationX(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // Rotation uses the same read, change and assign pattern, with one Vector3 component
            // per axis.
            var rot = targetLayerAbstract.Value.currentCanvasRot.Value;
            rot.x = value;
            targetLayerAbstract.Value.currentCanvasRot.Value = rot;
        }

        public void SetRotationY(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var rot = targetLayerAbstract.Value.currentCanvasRot.Value;
            rot.y = value;
            targetLayerAbstract.Value.currentCanvasRot.Value = rot;
        }

        public void SetRotationZ(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var rot = targetLayerAbstract.Value.currentCanvasRot.Value;
            rot.z = value;
            targetLayerAbstract.Value.currentCanvasRot.Value = rot;
        }

        public void SetScaleX(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // Scale is a Vector2, so only X and Y have setters.
            var scale = targetLayerAbstract.Value.currentCanvasScale.Value;
            scale.x = value;
            targetLayerAbstract.Value.currentCanvasScale.Value = scale;
        }

        public void SetScaleY(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var scale = targetLayerAbstract.Value.currentCanvasScale.Value;
            scale.y = value;
            targetLayerAbstract.Value.currentCanvasScale.Value = scale;
        }

        public void SetMaskLeft(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // The padding vector maps its sides as x for left, y for bottom, z for right and w for
            // top. The other three mask setters follow the same mapping.
            var maskPadding = targetLayerAbstract.Value.currentRectMaskPadding.Value;
            maskPadding.x = value;
            targetLayerAbstract.Value.currentRectMaskPadding.Value = maskPadding;
        }

        public void SetMaskRight(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var maskPadding = targetLayerAbstract.Value.currentRectMaskPadding.Value;
            maskPadding.z = value;
            targetLayerAbstract.Value.currentRectMaskPadding.Value = maskPadding;
        }

        public void SetMaskTop(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var maskPadding = targetLayerAbstract.Value.currentRectMaskPadding.Value;
            maskPadding.w = value;
            targetLayerAbstract.Value.currentRectMaskPadding.Value = maskPadding;
        }

        public void SetMaskBottom(float value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var maskPadding = targetLayerAbstract.Value.currentRectMaskPadding.Value;
            maskPadding.y = value;
            targetLayerAbstract.Value.currentRectMaskPadding.Value = maskPadding;
        }

        public void SetMaskSoftnessX(int value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            // Softness is a Vector2Int, so these setters take whole numbers.
            var softness = targetLayerAbstract.Value.currentRectMaskSoftness.Value;
            softness.x = value;
            targetLayerAbstract.Value.currentRectMaskSoftness.Value = softness;
        }

        public void SetMaskSoftnessY(int value)
        {
            if (targetLayerAbstract.Value == null)
            {
                return;
            }

            var softness = targetLayerAbstract.Value.currentRectMaskSoftness.Value;
            softness.y = value;
            targetLayerAbstract.Value.currentRectMaskSoftness.Value = softness;
        }

        /// <summary>
        /// Disposing the subjects ends the public streams for any remaining subscribers when the
        /// component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            onSelectSubject.Dispose();
            onPositionChangedSubject.Dispose();
            onRotationChangedSubject.Dispose();
            onScaleChangedSubject.Dispose();
            onRectMaskPaddingChangedSubject.Dispose();
            onRectMaskSoftnessChangedSubject.Dispose();
            onLayerNameChangedSubject.Dispose();
        }

    }
}
