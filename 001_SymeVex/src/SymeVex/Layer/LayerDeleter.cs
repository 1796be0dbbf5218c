/*
 * Deletes a layer together with everything below it. Descendants are handled depth-first from the
 * last child to the first, and each node is detached from its parent, has its raw image reverted,
 * has its window destroyed at once and has its GameObject queued for destruction. Only the
 * top-level call then refreshes the tree structure and commits the layer history, so a whole
 * subtree becomes one undo step.
 */
using UnityEngine;
using SymeVex.UIToolkit;

namespace SymeVex.Layer
{
    /// <summary>
    /// レイヤー（LayerAbstract）とその子要素を削除する
    /// </summary>
    public class LayerDeleter : MonoBehaviour
    {
        [SerializeField] private LayerStructureManager layerStructureManager;

        public void DeleteLayer(LayerAbstract targetLayerAbstract)
        {
            // A null target is ignored.
            if (targetLayerAbstract != null)
            {
                // 子要素を再帰的に削除
                if (targetLayerAbstract.TryGetChildren(out var children))
                {
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        DeleteChildrenLayer(children[i]);
                    }
                }

                // 親からのリレーションを削除
                layerStructureManager.MakeLayerFree(targetLayerAbstract);

                // 変形済みフラグを戻す
                targetLayerAbstract.LayerOutputRawImage.RevertRawImage();

                // ウィンドウを先に即時破棄する（ゲームオブジェクトの Destroy はフレーム末まで遅延する）
                DestroyLayerWindow(targetLayerAbstract);

                // 自身のゲームオブジェクトの削除
                Destroy(targetLayerAbstract.gameObject);

                // ツリーの更新
                layerStructureManager.UpdateStructure();

                // 削除はUndoの境界なので保留を待たず即コミットする
                LayerHistory.instance?.CommitNow();
            }
        }

        /// <summary>
        /// Performs the same per-node steps as DeleteLayer but without updating the structure or
        /// committing, which are left to the top-level call.
        /// </summary>
        private void DeleteChildrenLayer(LayerAbstract childLayer)
        {
            // 子レイヤーの子要素を再帰的に削除
            if (childLayer.TryGetChildren(out var children))
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    DeleteChildrenLayer(children[i]);
                }
            }

            // 親からのリレーションを削除
            layerStructureManager.MakeLayerFree(childLayer);

            // 変形済みフラグを戻す
            childLayer.LayerOutputRawImage.RevertRawImage();

            // ウィンドウを先に即時破棄する（レイヤーの Destroy はフレーム末まで遅延する）
            DestroyLayerWindow(childLayer);

            // 自身のゲームオブジェクトの削除
            Destroy(childLayer.gameObject);
        }

        // レイヤーに対応するウィンドウを GUID で破棄する
        private void DestroyLayerWindow(LayerAbstract layer)
        {
            // Nothing happens if there is no UI manager or the layer has no guid.
            if (UIManager.instance == null) return;
            var guid = layer.CurrentGuid;
            if (string.IsNullOrEmpty(guid)) return;
            UIManager.instance.DestroyWindow(guid);
        }
    }
}
