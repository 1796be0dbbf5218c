/*
 * Enable and Disable switch both serialized objects in the same direction in one call, so the list
 * and the raycast object change state as a pair.
 */
using UnityEngine;

namespace SymeVex.modular
{
    /// <summary>
    /// リストとレイキャスト用オブジェクトの有効化・無効化をまとめて行うクラス。
    /// </summary>
    public class NodeEditorEnableManager : MonoBehaviour
    {
        [SerializeField] GameObject list;
        [SerializeField] GameObject raycast;
        
        public void Enable()
        {
            list.SetActive(true);
            raycast.SetActive(true);
        }

        public void Disable()
        {
            list.SetActive(false);
            raycast.SetActive(false);
        }
    }
}
