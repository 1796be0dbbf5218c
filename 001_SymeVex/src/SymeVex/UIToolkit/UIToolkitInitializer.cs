/*
 * Calls Init on each listed component that implements IUIToolkitInitializable, in list order, and
 * silently skips other components; views must be listed before the presenters that use them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    // 依存する UIToolkit 系の Init() を順に呼んでいく
    public class UIToolkitInitializer : MonoBehaviour
    {
        [SerializeField] private List<MonoBehaviour> initOrder = new List<MonoBehaviour>();

        public void Init()
        {
            foreach (var monoBehaviour in initOrder)
            {
                if (monoBehaviour is IUIToolkitInitializable initializable) initializable.Init();
            }
        }
    }
}
