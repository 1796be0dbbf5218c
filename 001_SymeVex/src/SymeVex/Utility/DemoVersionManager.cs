/*
 * Enforces the free-version cap of four layers and two group layers. After layer-tree updates
 * settle for a frame, it walks the flattened tree, deletes whatever exceeds the caps and shows a
 * dialog that can open a purchase page.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using SymeVex.Layer;
using SymeVex.License.Discord;
using SymeVex.UIToolkit;
using UnityEngine;
using UniRx;

namespace SymeVex.Utility{
    public class DemoVersionManager : MonoBehaviour{
        [SerializeField] LayerStructureManager layerStructureManager;
        [SerializeField] LayerDeleter layerDeleter;
        IDisposable disposable;
        /// <summary>
        /// The two caps are counted separately; for example, 3 layers and 3 groups exceed only the
        /// group cap.
        /// </summary>
        const int MaxLayers = 4;
        const int MaxGroups = 2;
        static readonly Vector2 LIMIT_DIALOG_SIZE = new Vector2(480, 240);

        //レイヤー構造の更新を1フレーム間引いてからデモ版の制限を確認する
        private void OnEnable(){
            // ThrottleFrame(1) waits for a frame without updates, so a burst of tree updates leads
            // to a single check.
            disposable = layerStructureManager.OnUpdateTree
                .ThrottleFrame(1, FrameCountType.Update)
                .Subscribe(_ => CheckFreeVersion())
                .AddTo(this);
        }

        private void OnDisable(){
            disposable.Dispose();
        }

        private async void CheckFreeVersion()
        {
            //レイヤー/グループの登録順で判定・削除する
            List<Layer.Layer> layers = new ();
            List<GroupLayer> groups = new ();
            foreach(var data in layerStructureManager.FlattenedLayerTree){
                LayerAbstract layerAbstract = data.layerAbstract;

                if(layerAbstract is Layer.Layer layer){
                    layers.Add(layer);
                }else if(layerAbstract is GroupLayer group){
                    groups.Add(group);
                }
            }

            // While both counts are within their caps, nothing is deleted and no dialog is shown.
            if(layers.Count <= MaxLayers && groups.Count <= MaxGroups){
                return;
            }

            //添字の大きい(後から登録された)ものから削除する
            for(int i = layers.Count - 1; i >= MaxLayers; i--){
                layerDeleter.DeleteLayer(layers[i]);
            }

            for(int i = groups.Count - 1; i >= MaxGroups; i--){
                layerDeleter.DeleteLayer(groups[i]);
            }

            // The dialog appears once for each check that deleted something, after the deletions.
            await ShowLimitDialog();
        }

        //制限のダイアログ表示
        private static async UniTask ShowLimitDialog(){
            int result = await DialogManager.Instance.ShowChoicesAsync(
                Localization.Loc.T("The free version of SymeVex is limited to 4 Layers and 2 Group Layers."),
                LIMIT_DIALOG_SIZE,
                Localization.Loc.T("Get Pro"),
                Localization.Loc.T("Close")
            );

            // Index 0 is Get Pro, which opens the configured purchase URL; Close does nothing.
            if(result == 0){
                Application.OpenURL(DiscordAuthConfig.PurchaseUrl);
            }
        }
    }
}
