/*
 * Shows the dragged layer's name in its text field; an unassigned text reference makes OnDrag do
 * nothing.
 */
using TMPro;
using UnityEngine;

namespace SymeVex.Layer
{
    /// <summary>
    /// 階層ビューでレイヤーをドラッグしている間、カーソルに付いて動くゴースト。ドラッグ中のレイヤー名を表示する。
    /// </summary>
    public class VirtualDragImage : MonoBehaviour
    {
        [SerializeField] private TMP_Text text;

        public void OnDrag(string layerName)
        {
            if (text != null) text.text = layerName;
        }
    }
}
