/*
 * Keeps a layer's property panel and its data in step, all wired once in Start. Change streams
 * from layerPropertyEditor (selection, name, position, rotation, scale, mask padding and softness)
 * are written into the view's input fields with SetTextWithoutNotify, so the write does not raise
 * onValueChanged and feed straight back into the model. In the other direction, each field's
 * onValueChanged parses its text and calls the matching setter on layerPropertyEditor, and each
 * field's onSelect calls SelectInput on that field's command handler. Every subscription is bound
 * with AddTo(this), so UniRx disposes it when this component's GameObject is destroyed.
 */
using System;
using System.Collections.Generic;
using SymeVex.Command;
using UniRx;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>
    /// Every serialized reference below has to be assigned in the Inspector: Start dereferences
    /// each one without a null check, and a missing one throws there, which also stops every
    /// subscription that would have been registered after it.
    /// </summary>
    public class LayerPropertyEditorPresenter : MonoBehaviour
    {
        /// <summary>
        /// Model side of the panel: it supplies the change streams Start subscribes to and receives
        /// every parsed value through its setters.
        /// </summary>
        [SerializeField]
        LayerPropertyEditor layerPropertyEditor;

        /// <summary>
        /// Holds the input fields and buttons; Start reads their events and writes their text
        /// directly through its public fields.
        /// </summary>
        [SerializeField]
        LayerPropertyEditorView layerPropertyEditorView;

        /// <summary>
        /// One handler per editable field, paired by name with a field in the view; the presenter
        /// only ever calls SelectInput on them, at the moment that field gains focus.
        /// </summary>
        [Header("CommandHandler")]
        [SerializeField]
        LayerNameEditCommandHandler layerNameEditCommandHandler;

        /// <summary>
        /// Position handlers for x, y and z; like all handlers here, they receive focus events
        /// only, never the typed values.
        /// </summary>
        [Space]
        [SerializeField]
        LayerPosXEditCommandHandler layerPosXEditCommandHandler;

        [SerializeField]
        LayerPosYEditCommandHandler layerPosYEditCommandHandler;

        [SerializeField]
        LayerPosZEditCommandHandler layerPosZEditCommandHandler;

        [Space]
        [SerializeField]
        LayerRotXEditCommandHandler layerRotXEditCommandHandler;

        [SerializeField]
        LayerRotYEditCommandHandler layerRotYEditCommandHandler;

        [SerializeField]
        LayerRotZEditCommandHandler layerRotZEditCommandHandler;

        [Space]
        [SerializeField]
        LayerScaleXEditCommandHandler layerScaleXEditCommandHandler;

        [SerializeField]
        LayerScaleYEditCommandHandler layerScaleYEditCommandHandler;

        /// <summary>
        /// Mask edge handlers, each paired with one of the rectMaskL, R, T and B inputs and told
        /// only when that input gains focus.
        /// </summary>
        [Space]
        [SerializeField]
        SymeVex.Command.LayerRectMaskLeftEditCommandHandler layerRectMaskLeftEditCommandHandler;

        [SerializeField]
        SymeVex.Command.LayerRectMaskRightEditCommandHandler layerRectMaskRightEditCommandHandler;

        [SerializeField]
        SymeVex.Command.LayerRectMaskTopEditCommandHandler layerRectMaskTopEditCommandHandler;

        [SerializeField]
        SymeVex.Command.LayerRectMaskBottomEditCommandHandler layerRectMaskBottomEditCommandHandler;

        /// <summary>
        /// Softness handlers go with rectMaskXInput and rectMaskYInput, whose text is parsed as
        /// whole numbers rather than floats.
        /// </summary>
        [Space]
        [SerializeField]
        SymeVex.Command.LayerRectMaskSoftXEditCommandHandler layerRectMaskSoftXEditCommandHandler;

        [SerializeField]
        SymeVex.Command.LayerRectMaskSoftYEditCommandHandler layerRectMaskSoftYEditCommandHandler;

        /// <summary>
        /// Runs once when the component starts. Model-to-view subscriptions come first and
        /// view-to-model ones after; each field then gets a pair: an onSelect that notifies its
        /// command handler and an onValueChanged that parses and applies the text.
        /// </summary>
        void Start()
        {
            // 選択状態の変化を監視
            layerPropertyEditor.OnAnySelect
                .Subscribe(value => {
                    // 選択されているかどうかでプロパティエディターの表示非表示を切り替える
                    layerPropertyEditorView.SetActive(value);
                })
                .AddTo(this);

            // レイヤー名の変更を監視
            layerPropertyEditor.OnLayerNameChanged
                .Subscribe(value => {
                    // プロパティエディターのレイヤー名の入力フィールドにセット
                    layerPropertyEditorView.layerNameInput.SetTextWithoutNotify(value);
                })
                .AddTo(this);

            // ポジションの変更を監視
            layerPropertyEditor.OnPositionChanged
                .Subscribe(value => {
                    // プロパティエディターのポジションの入力フィールドにセット
                    layerPropertyEditorView.positionXInput.SetTextWithoutNotify(value.x.ToString());
                    // Each axis is written with the current culture's float formatting, which
                    // float.TryParse below also uses, so the decimal separator shown here is the
                    // one the edit handlers accept.
                    layerPropertyEditorView.positionYInput.SetTextWithoutNotify(value.y.ToString());
                    layerPropertyEditorView.positionZInput.SetTextWithoutNotify(value.z.ToString());
                })
                .AddTo(this);

            //  回転の変更を監視
            layerPropertyEditor.OnRotationChanged
                .Subscribe(value => {
                    // プロパティエディターの回転の入力フィールドにセット
                    layerPropertyEditorView.rotationXInput.SetTextWithoutNotify(value.x.ToString());
                    layerPropertyEditorView.rotationYInput.SetTextWithoutNotify(value.y.ToString());
                    layerPropertyEditorView.rotationZInput.SetTextWithoutNotify(value.z.ToString());
                })
                .AddTo(this);

            // スケールの変更を監視
            layerPropertyEditor.OnScaleChanged
                .Subscribe(value => {
                    // プロパティエディターのスケールの入力フィールドにセット
                    layerPropertyEditorView.scaleXInput.SetTextWithoutNotify(value.x.ToString());
                    // Only x and y of the scale value reach the panel; there is no z scale field
                    // or handler.
                    layerPropertyEditorView.scaleYInput.SetTextWithoutNotify(value.y.ToString());
                })
                .AddTo(this);

            // マスクの変更を監視
            layerPropertyEditor.OnRectMaskPaddingChanged
                .Subscribe(value => {
                    // プロパティエディターのマスクの入力フィールドにセット
                    layerPropertyEditorView.rectMaskLInput.SetTextWithoutNotify(value.x.ToString());
                    // The padding vector is read as x = left, y = bottom, z = right, w = top, not
                    // in the field order L, R, T, B. For example, padding (10, 20, 30, 40) shows
                    // Left 10, Bottom 20, Right 30, Top 40.
                    layerPropertyEditorView.rectMaskRInput.SetTextWithoutNotify(value.z.ToString());
                    layerPropertyEditorView.rectMaskTInput.SetTextWithoutNotify(value.w.ToString());
                    layerPropertyEditorView.rectMaskBInput.SetTextWithoutNotify(value.y.ToString());
                })
                .AddTo(this);

            // マスクのソフトネスの変更を監視
            layerPropertyEditor.OnRectMaskSoftnessChanged
                .Subscribe(value => {
                    // プロパティエディターのマスクの入力フィールドにセット
                    layerPropertyEditorView.rectMaskXInput.SetTextWithoutNotify(value.x.ToString());
                    // Softness x and y go to rectMaskXInput and rectMaskYInput, which the edit
                    // side parses with int.TryParse.
                    layerPropertyEditorView.rectMaskYInput.SetTextWithoutNotify(value.y.ToString());
                })
                .AddTo(this);

            // プロパティエディターの最小化解除ボタンが押されたときのイベントを購読
            layerPropertyEditorView.unminimizeButton.OnClickAsObservable()
                .Subscribe(_ =>
                {
                    // Clicking the unminimize button only forwards to the model; the presenter
                    // changes nothing in the view here.
                    layerPropertyEditor.UnminiMize();
                })
                .AddTo(this);

            // 各入力フィールドが選択されたときのイベントを購読
            layerPropertyEditorView.layerNameInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    // Focusing the name field tells its command handler. The name's onValueChanged
                    // below passes the raw text to SetLayerName with no parsing, so an empty name
                    // is applied as is.
                    layerNameEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            // 値変更時のイベント
            layerPropertyEditorView.layerNameInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // レイヤー名を変更
                    layerPropertyEditor.SetLayerName(value);
                })
                .AddTo(this);

            // ポジションx
            layerPropertyEditorView.positionXInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    // Focusing a position box notifies only that axis's handler; selection and
                    // value changes are separate streams, so SelectInput runs even if the text is
                    // never edited.
                    layerPosXEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            // Three cases per numeric field, shown here for position x and repeated for every axis
            // and mask edge. Text that parses is applied, so "12.5" sets 12.5. An empty box sets 0
            // and keeps the box blank. Anything else that fails to parse, such as "-" or "." while
            // a number is being typed, is ignored and the model keeps its last value.
            layerPropertyEditorView.positionXInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    // float.TryParse uses the current culture, so on a locale with a comma decimal
                    // separator "1.5" is rejected or read differently, and "1,5" is the accepted
                    // form.
                    if (float.TryParse(value, out var positionX))
                    {
                        layerPropertyEditor.SetPositionX(positionX);
                    }
                    else if(value == "")
                    {
                        // The setter runs before the text is cleared. If setting 0 makes the model
                        // push "0" back into this field, the clear that follows still leaves it
                        // blank, so typing can continue from an empty box.
                        layerPropertyEditor.SetPositionX(0f);
                        layerPropertyEditorView.positionXInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // ポジションy
            layerPropertyEditorView.positionYInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerPosYEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            // Same parse rules as position x, applied to y.
            layerPropertyEditorView.positionYInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var positionY))
                    {
                        layerPropertyEditor.SetPositionY(positionY);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetPositionY(0f);
                        layerPropertyEditorView.positionYInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // ポジションz
            layerPropertyEditorView.positionZInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerPosZEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            // Same rules for z; an empty box moves the layer to z = 0.
            layerPropertyEditorView.positionZInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var positionZ))
                    {
                        layerPropertyEditor.SetPositionZ(positionZ);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetPositionZ(0f);
                        layerPropertyEditorView.positionZInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // 回転x
            layerPropertyEditorView.rotationXInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRotXEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            // Rotation follows the same rules; clearing a rotation box sets that angle to 0.
            layerPropertyEditorView.rotationXInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rotationX))
                    {
                        layerPropertyEditor.SetRotationX(rotationX);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetRotationX(0f);
                        layerPropertyEditorView.rotationXInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // 回転y
            layerPropertyEditorView.rotationYInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRotYEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            layerPropertyEditorView.rotationYInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rotationY))
                    {
                        layerPropertyEditor.SetRotationY(rotationY);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetRotationY(0f);
                        layerPropertyEditorView.rotationYInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // 回転z
            layerPropertyEditorView.rotationZInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRotZEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            layerPropertyEditorView.rotationZInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rotationZ))
                    {
                        layerPropertyEditor.SetRotationZ(rotationZ);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetRotationZ(0f);
                        layerPropertyEditorView.rotationZInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // スケールx
            layerPropertyEditorView.scaleXInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerScaleXEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            // Scale follows the same rules, so clearing a scale box sets that axis to 0, not 1.
            layerPropertyEditorView.scaleXInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var scaleX))
                    {
                        layerPropertyEditor.SetScaleX(scaleX);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetScaleX(0f);
                        layerPropertyEditorView.scaleXInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // スケールy
            layerPropertyEditorView.scaleYInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerScaleYEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            layerPropertyEditorView.scaleYInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var scaleY))
                    {
                            layerPropertyEditor.SetScaleY(scaleY);
                    }
                        else if(value == "")
                        {
                            layerPropertyEditor.SetScaleY(0f);
                            layerPropertyEditorView.scaleYInput.SetTextWithoutNotify("");
                        }
                })
                .AddTo(this);

            // Mask edge fields: each edits one padding side through its own setter, using the same
            // parse rules as position.
            layerPropertyEditorView.rectMaskLInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskLeftEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            layerPropertyEditorView.rectMaskLInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rectMaskL))
                    {
                        layerPropertyEditor.SetMaskLeft(rectMaskL);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetMaskLeft(0f);
                        layerPropertyEditorView.rectMaskLInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // Right edge, displayed from the padding's z component by the subscription above.
            layerPropertyEditorView.rectMaskRInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskRightEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            layerPropertyEditorView.rectMaskRInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rectMaskR))
                    {
                        layerPropertyEditor.SetMaskRight(rectMaskR);
                    }
                        else if(value == "")
                        {
                            layerPropertyEditor.SetMaskRight(0f);
                            layerPropertyEditorView.rectMaskRInput.SetTextWithoutNotify("");
                        }
                })
                .AddTo(this);

            // Top edge, displayed from the padding's w component.
            layerPropertyEditorView.rectMaskTInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskTopEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            layerPropertyEditorView.rectMaskTInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rectMaskT))
                    {
                        layerPropertyEditor.SetMaskTop(rectMaskT);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetMaskTop(0f);
                        layerPropertyEditorView.rectMaskTInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // Bottom edge, displayed from the padding's y component.
            layerPropertyEditorView.rectMaskBInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskBottomEditCommandHandler.SelectInput();
                })
                .AddTo(this);

            layerPropertyEditorView.rectMaskBInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (float.TryParse(value, out var rectMaskB))
                    {
                        layerPropertyEditor.SetMaskBottom(rectMaskB);
                    }
                        else if(value == "")
                        {
                            layerPropertyEditor.SetMaskBottom(0f);
                            layerPropertyEditorView.rectMaskBInput.SetTextWithoutNotify("");
                        }
                })
                .AddTo(this);

            layerPropertyEditorView.rectMaskXInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskSoftXEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            layerPropertyEditorView.rectMaskXInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    // Softness is parsed with int.TryParse, so a whole number is applied. Text
                    // such as "2.5" fails and is not empty, so it leaves the model's softness
                    // unchanged.
                    if (int.TryParse(value, out var rectMaskSoftX))
                    {
                        layerPropertyEditor.SetMaskSoftnessX(rectMaskSoftX);
                    }
                    else if(value == "")
                    {
                        layerPropertyEditor.SetMaskSoftnessX(0);
                        layerPropertyEditorView.rectMaskXInput.SetTextWithoutNotify("");
                    }
                })
                .AddTo(this);

            // Softness y handler pairs with rectMaskYInput, which shows the softness value's y.
            layerPropertyEditorView.rectMaskYInput.onSelect.AsObservable()
                .Subscribe(value =>
                {
                    layerRectMaskSoftYEditCommandHandler.SelectInput();
                })
                .AddTo(this);
            
            // Same integer rules for softness y: an empty box sets 0 and keeps the box blank.
            layerPropertyEditorView.rectMaskYInput.onValueChanged.AsObservable()
                .Subscribe(value => {
                    if (int.TryParse(value, out var rectMaskSoftY))
                    {
                        layerPropertyEditor.SetMaskSoftnessY(rectMaskSoftY);
                    }
                        else if(value == "")
                        {
                            layerPropertyEditor.SetMaskSoftnessY(0);
                            layerPropertyEditorView.rectMaskYInput.SetTextWithoutNotify("");
                        }
                })
                .AddTo(this);
        }

        List<IDisposable> disposables = new List<IDisposable>();
    }
}
