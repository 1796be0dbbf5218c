/*
 * Turns user clicks on a hierarchy element's toggle into undoable commands. The handler captures
 * the clicked layer, its TogglePropertyGroup and the layer of the group's PreElement.Peek() entry,
 * then passes a LayerHierarchyViewElementToggleCommand to CommandManager.Instance.Execute. The
 * command finds elements by comparing CurrentGuid against the group's active elements rather than
 * by holding an element reference. Invoke and Redo set the clicked element's toggle, and Undo
 * restores the earlier selection.
 */
using SymeVex.Layer;
using UnityEngine;
using UnityEngine.UI;
using UniRx;

namespace SymeVex.Command
{
    /// <summary>
    /// Undoに対応した、LayerHierarchyのUi操作。
    /// </summary>
    public class LayerHierarchyViewElementCommandHandler : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private LayerHierarchyViewElement layerHierarchyViewElement;

        void Start()
        {
            toggle.onValueChanged.AsObservable().Subscribe((value) =>
            {
                Debug.Log("ユーザークリックで" + value);
                var target = layerHierarchyViewElement.layerAbstract;
                var g = layerHierarchyViewElement.TogglePropertyGroup;
                // PreElement.Peek() can give null when nothing was selected before. In that case
                // preLayerAbstract stays null, which selects the first branch of Undo.
                var m =layerHierarchyViewElement.TogglePropertyGroup.PreElement.Peek();
                LayerAbstract layer = null;
                if (m != null)
                {
                    layer = m.layerAbstract;    
                }
                var command = new LayerHierarchyViewElementToggleCommand(value, target, g, layer);
                CommandManager.Instance.Execute(command);
            }).AddTo(this);
        }
    }

    public class LayerHierarchyViewElementToggleCommand : ICommand
    {
        private bool isOn;
        private LayerAbstract layerAbstract;
        private TogglePropertyGroup togglePropertyGroup;
        private LayerAbstract preLayerAbstract;

        public LayerHierarchyViewElementToggleCommand(bool io, LayerAbstract l, TogglePropertyGroup tpg, LayerAbstract preL)
        {
            isOn = io;
            layerAbstract = l;
            togglePropertyGroup = tpg;
            preLayerAbstract = preL;
        }

        public void Invoke()
        {
            //同じ親に属するので整合性を取る必要がある
            foreach (var ld in togglePropertyGroup.ActiveLayerHierarchyViewElements)
            {
                if (ld.layerAbstract.CurrentGuid == layerAbstract.CurrentGuid)
                {
                    //guidが同じものが見つかったら
                    //有効化
                    ld.toggleProperty.Value = isOn;
                    // Only the first element with a matching GUID is changed.
                    return;
                }
            }
        }

        public void Undo()
        {
            //同じ親に属するので整合性を取る必要がある
            foreach (var ld in togglePropertyGroup.ActiveLayerHierarchyViewElements)
            {
                var source = ld.layerAbstract;
                // With no earlier selection, the toggled element is reverted.
                if (preLayerAbstract == null)
                {
                    if (source.CurrentGuid == layerAbstract.CurrentGuid)
                    {
                        //変化前がなかったからすでにグループレイヤーがON！
                        ld.toggleProperty.Value = !isOn;
                        return;
                    }
                }
                else if (source.CurrentGuid == preLayerAbstract.CurrentGuid)
                {
                    if (preLayerAbstract.CurrentGuid == layerAbstract.CurrentGuid)
                    {
                        //変化した層と比較
                        ld.toggleProperty.Value = !isOn;
                    }
                    else
                    {
                        //変化した層とは異なる層
                        ld.toggleProperty.Value = true;
                    }
                    
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup and assignment as Invoke, so a redo repeats the original click.
        /// </summary>
        public void Redo()
        {
            //同じ親に属するので整合性を取る必要がある
            foreach (var ld in togglePropertyGroup.ActiveLayerHierarchyViewElements)
            {
                if (ld.layerAbstract.CurrentGuid == layerAbstract.CurrentGuid)
                {
                    //guidが同じものが見つかったら
                    //有効化
                    ld.toggleProperty.Value = isOn;
                    return;
                }
            }
        }
    }

}
