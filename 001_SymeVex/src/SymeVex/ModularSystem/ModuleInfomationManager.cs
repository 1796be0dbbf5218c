/*
 * Gives a module its identity when it starts and collects its connection points. On Start it
 * creates a fresh GUID only for modules flagged as new and takes the display name from the
 * GameObject name. It then rebuilds the in and out point lists from the children of two holder
 * transforms.
 */
using System.Collections.Generic;
using RendaRo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.ModularSystem
{
    public class ModuleInfomationManager : MonoBehaviour
    {
        [SerializeField] public bool isNew;
        [Header("Unique")]
        [SerializeField] public string moduleName;
        [SerializeField] public string guidStr;
        [SerializeField] public ModuleType moduleType;
        [HideInInspector,SerializeField] private Transform inPointsTrans;
        [HideInInspector,SerializeField] private Transform outPointsTrans;

        [Header("InPoints"), HideInInspector, SerializeField] public List<UIC3_ConnectionPoint_DalsaliaCustom> inPointList = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
        [Header("OutPoints"), HideInInspector, SerializeField] public List<UIC3_ConnectionPoint_DalsaliaCustom> outPointList = new List<UIC3_ConnectionPoint_DalsaliaCustom>();

        [Header("UIs")]
        [SerializeField] public List<Toggle> toggleList = new List<Toggle>();
        [SerializeField] List<Button> buttonList = new List<Button>();
        [SerializeField] public List<Slider> sliderList = new List<Slider>();
        [SerializeField] public List<TMP_Dropdown> dropdownTMPList = new List<TMP_Dropdown>();
        [SerializeField] public List<TMP_InputField> inputFieldsTMPList = new List<TMP_InputField>();

        [Header("MIDI")]
        [SerializeField] public UIInspector uiInspector;

        private async void Start()
        {
            if (isNew)
            {
                // Format "N" gives 32 hex digits with no hyphens. Modules not flagged as new keep
                // their serialized GUID, so a loaded module keeps its identity.
                guidStr = System.Guid.NewGuid().ToString("N");
            }
            
            // Any name set in the Inspector is overwritten here.
            moduleName = this.gameObject.name;
            
            // Clearing first drops whatever was serialized, so the lists hold only what the
            // hierarchy has at start.
            inPointList.Clear();
            // Enumerating a Transform yields only its direct children, in sibling order.
            // Grandchildren and children without the connection point component are skipped, so
            // list order follows child order.
            foreach (Transform inPointsTransform in inPointsTrans)
            {
                if (inPointsTransform.TryGetComponent(out
                        UIC3_ConnectionPoint_DalsaliaCustom uiInspectorConnectionPointDalsaliaCustom))
                {
                    inPointList.Add(uiInspectorConnectionPointDalsaliaCustom);
                }
            }

            outPointList.Clear();
            foreach (Transform outPointsTransform in outPointsTrans)
            {
                if (outPointsTransform.TryGetComponent(out
                        UIC3_ConnectionPoint_DalsaliaCustom uiInspectorConnectionPointDalsaliaCustom))
                {
                    outPointList.Add(uiInspectorConnectionPointDalsaliaCustom);
                }
            }
        }
    }
}
