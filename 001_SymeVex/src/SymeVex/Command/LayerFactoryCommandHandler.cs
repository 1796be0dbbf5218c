/*
 * Forwards requests to create a normal layer or a group layer straight to the serialized
 * LayerFactory. It keeps no state of its own.
 */
using SymeVex.Command;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Command
{
    public class LayerFactoryCommandHandler : MonoBehaviour
    {
        [SerializeField] private LayerFactory layerFactory;

        #region 外部操作向けのAPI

        /// <summary>
        /// ビヘイビアとUI要素のコンポーネントを生成するメソッド
        /// </summary>
        public void CreateNewLayer()
        {
            layerFactory.CreateNewLayer();
        }
        
        /// <summary>
        /// ビヘイビアとUI要素のコンポーネントを生成するメソッド
        /// </summary>
        public void CreateNewGroupLayer()
        {
            layerFactory.CreateNewGroupLayer();
        }
        #endregion

    }
}
