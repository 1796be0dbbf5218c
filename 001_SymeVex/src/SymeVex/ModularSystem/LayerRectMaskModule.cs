/*
 * Keeps a selected layer's rect-mask padding (left, right, top, bottom) and softness (horizontal,
 * vertical) in two-way sync with six text fields and six float ports. Each reactive property is
 * fed by its text field, its input port and the tracked layer, and it writes its value back to the
 * field, to one component of the layer's padding or softness and to its output port.
 * OnDropdownChange swaps the tracked layer and its six subscriptions, and it re-links the ports
 * when the index actually changes. The two softness channels are cast to int before they reach the
 * layer.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UniRx;
using System;

namespace SymeVex.ModularSystem
{
    ///<summary>レイヤーの矩形マスクを制御するモジュール</summary>
    public class LayerRectMaskModule : LayerTransformModule
    {
        ///<summary>一つ前のレイヤーインデックス</summary>
        int oldIndex = 0;
        ///<summary>現在のLeftの値</summary>
        private ReactiveProperty<float> currentLeft = new ReactiveProperty<float>();
        ///<summary>現在のRightの値</summary>
        private ReactiveProperty<float> currentRight = new ReactiveProperty<float>();
        ///<summary>現在のTopの値</summary>
        private ReactiveProperty<float> currentTop = new ReactiveProperty<float>();
        ///<summary>現在のBottomの値</summary>
        private ReactiveProperty<float> currentBottom = new ReactiveProperty<float>();
        ///<summary>現在のXの値</summary>
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>();
        ///<summary>現在のYの値</summary>
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>();

        ///<summary>イベント設定をする関数</summary>
        protected override void SetupEvent()
        {
            //disposableList初期化・currentValueList初期化
            disposableList = new List<IDisposable>() { null, null, null, null, null, null };
            // Indexes 0–3 drive padding and 4–5 drive softness. The same index selects the
            // matching input field, input port, output port and subscription slot.
            currentValueList = new List<ReactiveProperty<float>>() { currentLeft, currentRight, currentTop, currentBottom, currentX, currentY };


            UpdateLayerAPIs();

            //トップ部分にある各パラメータの値が変更されたとき、処理を追加する
            currentValueList[0].Subscribe(value =>
            {
                // Updating the text without notify stops the field's own onValueChanged handler
                // from parsing it back into this property.
                inputFieldList[0].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    // Left is padding x. Only that component is replaced, so the other three sides
                    // keep the layer's current values.
                    var p = targetLayerAPI.GetRectMaskPadding().Value;
                    p.x = value;
                    targetLayerAPI.SetRectMaskPadding(p);
                }
                // Pushes the left value to output port 0.
                floatOutputList[0].OnNext(value);

            }).AddTo(this);

            currentValueList[1].Subscribe(value =>
            {
                inputFieldList[1].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    // Right is stored in padding z, not y.
                    var p = targetLayerAPI.GetRectMaskPadding().Value;
                    p.z = value;
                    targetLayerAPI.SetRectMaskPadding(p);
                }

                floatOutputList[1].OnNext(value);
            }).AddTo(this);

            currentValueList[2].Subscribe(value =>
            {
                inputFieldList[2].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    // Top is stored in padding w.
                    var p = targetLayerAPI.GetRectMaskPadding().Value;
                    p.w = value;
                    targetLayerAPI.SetRectMaskPadding(p);
                }

                floatOutputList[2].OnNext(value);
            }).AddTo(this);

            currentValueList[3].Subscribe(value =>
            {
                inputFieldList[3].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    // Bottom is padding y. The field order (Left, Right, Top, Bottom) therefore
                    // differs from the vector order (x Left, y Bottom, z Right, w Top), and every
                    // read and write in this class uses this mapping.
                    var p = targetLayerAPI.GetRectMaskPadding().Value;
                    p.y = value;
                    targetLayerAPI.SetRectMaskPadding(p);
                }

                floatOutputList[3].OnNext(value);
            }).AddTo(this);

            currentValueList[4].Subscribe(value =>
            {
                // Softness takes whole numbers. The cast truncates toward zero, so 3.7 becomes 3
                // and -2.5 becomes -2. The text field and output port still get the float as it
                // is.
                int x = (int)value;
                inputFieldList[4].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    var p = targetLayerAPI.GetRectMaskSoftness().Value;
                    p.x = x;
                    targetLayerAPI.SetRectMaskSoftness(p);
                }

                floatOutputList[4].OnNext(value);
            }).AddTo(this);

            currentValueList[5].Subscribe(value =>
            {
                // Same truncation for vertical softness. For example, 0.9 becomes 0.
                int y = (int)value;
                inputFieldList[5].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {  
                    var p = targetLayerAPI.GetRectMaskSoftness().Value;
                    p.y = y;
                    targetLayerAPI.SetRectMaskSoftness(p);
                }

                floatOutputList[5].OnNext(value);
            }).AddTo(this);

            //出力ポートからの入力でも値が変更されるように処理を追加
            //ThrottleFrameをいれることで、無限ループの負荷を回避
            floatInputList[0].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                // With ThrottleFrame(1), only the last value of a burst on the port is applied,
                // one frame after the burst ends.
                currentValueList[0].Value = value;
            }).AddTo(this);

            floatInputList[1].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                currentValueList[1].Value = value;
            }).AddTo(this);

            floatInputList[2].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                currentValueList[2].Value = value;
            }).AddTo(this);

            floatInputList[3].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                currentValueList[3].Value = value;
            }).AddTo(this);

            floatInputList[4].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                // Port input for softness is truncated before it is stored, so 4.9 arriving here
                // becomes 4 in the property and in the field text.
                int x = (int)value;
                currentValueList[4].Value = (float)x;
            }).AddTo(this);

            floatInputList[5].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                int y = (int)value;
                currentValueList[5].Value = (float)y;
            }).AddTo(this);

            //トップ部分にある各パラメータの値を入力したとき、処理を追加する
            inputFieldList[0].onSelect.AsObservable().Subscribe(_ =>
            {
                // Passes the module guid, the focused field and its index (0 for Left) to the edit
                // command handler.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[0], 0);
            }).AddTo(this);

            inputFieldList[0].onValueChanged.AsObservable().Subscribe(value =>
            {
                // Unparseable text such as "-" leaves the value unchanged until a number can be
                // read.
                if (float.TryParse(value, out float f))
                {
                    currentValueList[0].Value = f;
                }
                else if(value == "")
                {
                    // An empty field means 0. After the property handler writes "0", the text is
                    // cleared again without notify so the field stays empty.
                    currentValueList[0].Value = 0;
                    inputFieldList[0].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[1].onSelect.AsObservable().Subscribe(_ =>
            {
                // Index 1 tells the handler this is the Right field.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[1], 1);
            }).AddTo(this);

            inputFieldList[1].onValueChanged.AsObservable().Subscribe(value =>
            {
                // Right padding accepts any float, including negatives.
                if (float.TryParse(value, out float f))
                {
                    currentValueList[1].Value = f;
                }
                else if(value == "")
                {
                    currentValueList[1].Value = 0;
                    inputFieldList[1].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[2].onSelect.AsObservable().Subscribe(_ =>
            {
                // Index 2 identifies the Top field.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[2], 2);
            }).AddTo(this);

            inputFieldList[2].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f))
                {
                    currentValueList[2].Value = f;
                }
                else if(value == "")
                {
                    currentValueList[2].Value = 0;
                    inputFieldList[2].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[3].onSelect.AsObservable().Subscribe(_ =>
            {
                // Index 3 identifies the Bottom field.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[3], 3);
            }).AddTo(this);

            inputFieldList[3].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f))
                {
                    currentValueList[3].Value = f;
                }
                else if(value == "")
                {
                    currentValueList[3].Value = 0;
                    inputFieldList[3].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[4].onSelect.AsObservable().Subscribe(_ =>
            {
                // Index 4 identifies the horizontal softness field.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[4], 4);
            }).AddTo(this);

            inputFieldList[4].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f))
                {
                    // Typed softness is not truncated here: "2.5" is stored as 2.5, and only the
                    // layer receives 2.
                    currentValueList[4].Value = f;
                }
                else if(value == "")
                {
                    currentValueList[4].Value = 0;
                    inputFieldList[4].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[5].onSelect.AsObservable().Subscribe(_ =>
            {
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[5], 5);
            }).AddTo(this);

            inputFieldList[5].onValueChanged.AsObservable().Subscribe(value =>
            {
                if (float.TryParse(value, out float f))
                {
                    // Vertical softness follows the same path. The truncation happens in the
                    // property handler.
                    currentValueList[5].Value = f;
                }
                else if(value == "")
                {
                    currentValueList[5].Value = 0;
                    inputFieldList[5].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            //layerIndexの値が変更された時の処理
            dropdownTMP.onValueChanged.AsObservable().Subscribe(value =>
            {
                // A new dropdown selection retargets the module to another layer.
                OnDropdownChange(value);
            }).AddTo(this);

            //GUIDからレイヤーを再生成した時に値を元に戻す処理
            if (targetLayerAPI != null)
            {
                // Assigning text fires onValueChanged, so each restored value runs through the
                // parse handler, the property, the layer and the output port. Padding is read in
                // field order, as components x, z, w, y.
                inputFieldList[0].text = targetLayerAPI.GetRectMaskPadding().Value.x.ToString();
                inputFieldList[1].text = targetLayerAPI.GetRectMaskPadding().Value.z.ToString();
                inputFieldList[2].text = targetLayerAPI.GetRectMaskPadding().Value.w.ToString();
                inputFieldList[3].text = targetLayerAPI.GetRectMaskPadding().Value.y.ToString();
                // Softness components x and y fill the last two fields.
                inputFieldList[4].text = targetLayerAPI.GetRectMaskSoftness().Value.x.ToString();
                inputFieldList[5].text = targetLayerAPI.GetRectMaskSoftness().Value.y.ToString();
            }
        }

        ///<summary>レイヤーのドロップダウンが変更された時の処理</summary>
        protected override void OnDropdownChange(int value)
        {
            //選択されたレイヤーのパラメータを購読する
            foreach (var d in disposableList)
            {
                // Stops the previous layer's padding and softness from overwriting these
                // properties.
                if (d != null) d.Dispose();
            }

            // A null entry leaves all six slots empty, and the property handlers skip the layer
            // write.
            targetLayerAPI = layerApis[value];
            // Six fresh slots, in the same index order as currentValueList.
            disposableList = new List<IDisposable>() { null, null, null, null, null, null };

            if (targetLayerAPI != null)
            {
                // Each subscription copies one component into its property. An unchanged component
                // produces no emission, because the property ignores equal values.
                disposableList[0] = targetLayerAPI.GetRectMaskPadding().AsObservable().Subscribe(e =>
                {
                    currentValueList[0].Value = e.x;
                });

                // Right comes from padding z, to match the write side.
                disposableList[1] = targetLayerAPI.GetRectMaskPadding().AsObservable().Subscribe(f =>
                {
                    currentValueList[1].Value = f.z;
                });

                disposableList[2] = targetLayerAPI.GetRectMaskPadding().AsObservable().Subscribe(i =>
                {
                    currentValueList[2].Value = i.w;
                });

                disposableList[3] = targetLayerAPI.GetRectMaskPadding().AsObservable().Subscribe(k =>
                {
                    currentValueList[3].Value = k.y;
                });

                // Softness values arrive as whole numbers and are stored as floats.
                disposableList[4] = targetLayerAPI.GetRectMaskSoftness().AsObservable().Subscribe(l =>
                {
                    currentValueList[4].Value = l.x;
                });

                disposableList[5] = targetLayerAPI.GetRectMaskSoftness().AsObservable().Subscribe(m =>
                {
                    currentValueList[5].Value = m.y;
                });
            }

            //前回のインデックスと違う場合、レイヤーを変更したとみなして入力ポートの参照を切って出力ポートの接続をやり直す
            if (oldIndex != value)
            {
                // Only a real index change re-links the ports. oldIndex starts at 0, so selecting
                // index 0 first does not reconnect.
                foreach (var f in floatInputList)
                {
                    f.ReconnectFromIn();
                }
                foreach (var f in floatOutputList)
                {
                    f.ReconnectFromOut();
                }
            }
            // Saved after the comparison so the next call can detect a layer change.
            oldIndex = value;
        }

    }

}
