/*
 * Keeps the selected layer's position in two-way sync with three text fields and three float
 * ports, one per axis. Every source writes into the X, Y or Z reactive property, and each property
 * pushes its value on to its text field, to the layer and to its output port. OnDropdownChange
 * switches which layer is tracked by disposing the old layer's subscriptions and subscribing to
 * the new one's position. SetupEvent fills disposableList and currentValueList before anything
 * else because the handlers and OnDropdownChange index into both.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UniRx;
using System;

namespace SymeVex.ModularSystem
{
    ///<summary>レイヤーの位置を制御するモジュール</summary>
    public class LayerPositionModule : LayerTransformModule
    {
        ///<summary>一つ前のレイヤーインデックス</summary>
        int oldIndex = 0;
        ///<summary>現在のXの値</summary>
        private ReactiveProperty<float> currentX = new ReactiveProperty<float>();
        ///<summary>現在のYの値</summary>
        private ReactiveProperty<float> currentY = new ReactiveProperty<float>();
        ///<summary>現在のZの値</summary>
        private ReactiveProperty<float> currentZ = new ReactiveProperty<float>();

        ///<summary>イベント設定をする関数</summary>
        protected override void SetupEvent()
        {
            //disposableList初期化・currentValueList初期化
            disposableList = new List<IDisposable>() { null, null, null };
            // The index order here (X, Y, Z) is the axis index shared by inputFieldList,
            // floatInputList, floatOutputList and disposableList.
            currentValueList = new List<ReactiveProperty<float>>() { currentX, currentY, currentZ };


            UpdateLayerAPIs();

            //トップ部分にある各パラメータの値が変更されたとき、処理を追加する
            currentValueList[0].Subscribe(value =>
            {
                // SetTextWithoutNotify keeps the field's onValueChanged handler from firing and
                // parsing the text back into this same property.
                inputFieldList[0].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    // Only x is replaced, so y and z keep whatever the layer holds now. When the
                    // layer's position observable sends this back through OnDropdownChange, the
                    // property gets the same x, and a ReactiveProperty skips unchanged values, so
                    // the round trip ends there.
                    var p = targetLayerAPI.GetPosition().Value;
                    p.x = value;
                    targetLayerAPI.SetPosition(p);
                }
                // Forwards the value to the X output port so connected modules see the change.
                floatOutputList[0].OnNext(value);

            }).AddTo(this);

            // Same flow as X, but only the y component is written.
            currentValueList[1].Subscribe(value =>
            {
                inputFieldList[1].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    var p = targetLayerAPI.GetPosition().Value;
                    p.y = value;
                    targetLayerAPI.SetPosition(p);
                }

                floatOutputList[1].OnNext(value);
            }).AddTo(this);

            // Same flow again, writing only the z component.
            currentValueList[2].Subscribe(value =>
            {
                inputFieldList[2].SetTextWithoutNotify(value.ToString());

                if (targetLayerAPI != null)
                {
                    var p = targetLayerAPI.GetPosition().Value;
                    p.z = value;
                    targetLayerAPI.SetPosition(p);
                }

                floatOutputList[2].OnNext(value);
            }).AddTo(this);

            //出力ポートからの入力でも値が変更されるように処理を追加
            //ThrottleFrameをいれることで、無限ループの負荷を回避
            floatInputList[0].OnFloatChanged.ThrottleFrame(1).Subscribe(value =>
            {
                // ThrottleFrame(1) applies a value only after a frame passes with no newer one. If
                // a port sends 2.0 and then 3.0 in one frame, only 3.0 reaches the property.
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

            //トップ部分にある各パラメータの値を入力したとき、処理を追加する
            inputFieldList[0].onSelect.AsObservable().Subscribe(_ =>
            {
                // Passes the module guid, the focused field and its axis index to the edit command
                // handler.
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[0], 0);
            }).AddTo(this);

            inputFieldList[0].onValueChanged.AsObservable().Subscribe(value =>
            {
                // Text that does not parse, such as a lone "-" while typing, is ignored, and the
                // last value stays.
                if (float.TryParse(value, out float f))
                {
                    currentValueList[0].Value = f;
                }
                else if(value == "")
                {
                    // An emptied field counts as 0. If the value was not already 0, the property
                    // handler writes "0" into the field, so the text is cleared again to leave it
                    // empty for typing.
                    currentValueList[0].Value = 0;
                    inputFieldList[0].SetTextWithoutNotify("");
                }
            }).AddTo(this);

            inputFieldList[1].onSelect.AsObservable().Subscribe(_ =>
            {
                transformModuleEditCommandHandler.SelectInput(layerTransformModuleData.guidStr, inputFieldList[1], 1);
            }).AddTo(this);

            inputFieldList[1].onValueChanged.AsObservable().Subscribe(value =>
            {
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

            //layerIndexの値が変更された時の処理
            dropdownTMP.onValueChanged.AsObservable().Subscribe(value =>
            {
                // Choosing a dropdown entry retargets the module to the layer at that index.
                OnDropdownChange(value);
            }).AddTo(this);

            //GUIDからレイヤーを再生成した時に値を元に戻す処理
            if (targetLayerAPI != null) inputFieldList[0].text = targetLayerAPI.GetPosition().Value.x.ToString();
            // Assigning text directly, not through SetTextWithoutNotify, fires onValueChanged.
            // Each restored number therefore passes through the parse handler into its property
            // and on to the layer and output port.
            if (targetLayerAPI != null) inputFieldList[1].text = targetLayerAPI.GetPosition().Value.y.ToString();
            if (targetLayerAPI != null) inputFieldList[2].text = targetLayerAPI.GetPosition().Value.z.ToString();
        }

        ///<summary>レイヤーのドロップダウンが変更された時の処理</summary>
        protected override void OnDropdownChange(int value)
        {
            //選択されたレイヤーのパラメータを購読する
            foreach (var d in disposableList)
            {
                // Stops the previous layer's position changes from overwriting these properties.
                if (d != null) d.Dispose();
            }

            // If this entry is null, nothing is subscribed, and the value handlers skip the layer
            // write.
            targetLayerAPI = layerApis[value];
            disposableList = new List<IDisposable>() { null, null, null };

            if (targetLayerAPI != null)
            {
                // Three subscriptions to the same position observable each copy one component. A
                // change to x alone leaves the y and z properties equal, so they emit nothing.
                disposableList[0] = targetLayerAPI.GetPosition().AsObservable().Subscribe(e =>
                {
                    currentValueList[0].Value = e.x;
                });

                disposableList[1] = targetLayerAPI.GetPosition().AsObservable().Subscribe(f =>
                {
                    currentValueList[1].Value = f.y;
                });

                disposableList[2] = targetLayerAPI.GetPosition().AsObservable().Subscribe(i =>
                {
                    currentValueList[2].Value = i.z;
                });
            }

            //前回のインデックスと違う場合、レイヤーを変更したとみなして入力ポートの参照を切って出力ポートの接続をやり直す
            if (oldIndex != value)
            {
                // oldIndex starts at 0, so a first selection of index 0 does not reconnect ports.
                // Picking the same index again re-subscribes to the layer but keeps the port
                // connections.
                foreach (var f in floatInputList)
                {
                    f.ReconnectFromIn();
                }
                foreach (var f in floatOutputList)
                {
                    f.ReconnectFromOut();
                }
            }
            // Stored only after the comparison so the next call can tell whether the layer
            // changed.
            oldIndex = value;
        }

    }

}
