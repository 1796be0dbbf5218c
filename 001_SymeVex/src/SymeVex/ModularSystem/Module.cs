/*
 * Base for patchable modules: it holds the save record, the lists of in and out connection points,
 * and the UI inspector whose MIDI and key bindings are saved. A derived Init calls the base Init.
 * The base Init first runs the derived SetupEvent and then collects the connection points under
 * the in and out containers, tagging each point with this module as its parent. Saving goes
 * through GetModuleData, which fills the shared fields, including the connection list from
 * GetConnectInfos, and then hands the record to the derived GetDerivedModuleData. Loading restores
 * bindings through SetupMidiFromModuleData, which pairs saved and live UI entries by position.
 */
using JetBrains.Annotations;
using RendaRo;
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public abstract class Module : MonoBehaviour, ISerealizeModule
    {
        //シリアライズ可能な保存用データ
        [HideInInspector]
        public PolymorphicModuleData moduleData =new PolymorphicModuleData();
        [HideInInspector]
        public List<UIC3_ConnectionPoint_DalsaliaCustom> inPointList = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
        [HideInInspector]
        public List<UIC3_ConnectionPoint_DalsaliaCustom> outPointList = new List<UIC3_ConnectionPoint_DalsaliaCustom>();
        [SerializeField] protected Transform inPointsTrans;
        [SerializeField] protected Transform outPointsTrans;
        [SerializeField] protected UIInspector uIInspector;
        protected abstract void SetupEvent();
        protected abstract PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md);
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so the three
        /// references are found by child name without manual wiring.
        /// </summary>
        private void Reset()
        {
            FindInOutPointsTrans(transform);
        }
        /// <summary>
        /// Searches depth-first through all descendants, not just direct children. If several
        /// objects share one of the names, the last one visited wins, because each match overwrites
        /// the field.
        /// </summary>
        private void FindInOutPointsTrans(Transform ts)
        {
            foreach (Transform trans in ts)
            {
                if (trans.gameObject.name == "InPoints")
                {
                    inPointsTrans = trans;
                }
                if (trans.gameObject.name == "OutPoints")
                {
                    outPointsTrans = trans;
                }
                if (trans.gameObject.name == "UIInspectorManager")
                {
                    uIInspector=trans.gameObject.GetComponent<UIInspector>();
                }
                if (trans.childCount != 0)
                {
                    FindInOutPointsTrans(trans);
                }
            }
        }
        /// <summary>
        /// Only direct children of inPointsTrans and outPointsTrans that carry a connection point
        /// component are taken. Both lists are cleared first, so a repeated Init does not duplicate
        /// entries.
        /// </summary>
        public virtual void Init(PolymorphicModuleData _moduleData, [CanBeNull] string rawJson ,string id)
        {
                SetupEvent();
            inPointList.Clear();
            foreach (Transform child in inPointsTrans)
            {
                if (child.TryGetComponent(out UIC3_ConnectionPoint_DalsaliaCustom ucp))
                {
                    ucp.parentModule=this;
                    inPointList.Add(ucp);
                }
            }

            outPointList.Clear();
            foreach (Transform child in outPointsTrans)
            {
                if (child.TryGetComponent(out UIC3_ConnectionPoint_DalsaliaCustom ucp))
                {
                    ucp.parentModule=this;
                    outPointList.Add(ucp);
                }
            }

        }
        /// <summary>
        /// A derived Init must have run first: GetDerivedModuleData casts moduleData to the derived
        /// record type, and the base record from the field initializer would fail that cast.
        /// </summary>
        public PolymorphicModuleData GetModuleData()
        {
            moduleData.connectionInfos = GetConnectInfos();
            // These assign list references, so the record shares the inspector's live lists rather
            // than holding a snapshot of them.
            moduleData.toggleUIInfoList = uIInspector.toggleUIInfoList;
            moduleData.sliderUIInfoList = uIInspector.sliderUIInfoList;
            moduleData.buttonUIInfoList = uIInspector.buttonUIInfoList;
            moduleData.dropdownTMPUIInfoList = uIInspector.dropdownTMPUIInfoList;
            moduleData.position = gameObject.transform.localPosition;
            moduleData = GetDerivedModuleData(moduleData);
            return moduleData;
        }

        /// <summary>
        /// Entries are paired by index across the saved and live lists for each UI kind, and only
        /// the MIDI knob, MIDI note and key code lists are copied. A null saved entry leaves the
        /// matching live entry as it is.
        /// </summary>
        protected void SetupMidiFromModuleData(PolymorphicModuleData moduleData)
        {
            int count = 0;

            //// ToggleUI
            foreach (ToggleUIInformation ti in uIInspector.toggleUIInfoList)
            {
                if (moduleData.toggleUIInfoList.Count < count + 1) return;

                if (moduleData.toggleUIInfoList[count] != null)
                {
                    ti.midiKnobInfoList = moduleData.toggleUIInfoList[count].midiKnobInfoList;
                    ti.midiNoteInfoList = moduleData.toggleUIInfoList[count].midiNoteInfoList;
                    ti.keyCodeList = moduleData.toggleUIInfoList[count].keyCodeList;
                }
                count++;
            }

            // SliderUI
            count = 0;
            foreach (SliderUIInformation si in uIInspector.sliderUIInfoList)
            {
                if (moduleData.sliderUIInfoList.Count < count + 1) return;

                if (moduleData.sliderUIInfoList[count] != null)
                {
                    si.midiKnobInfoList = moduleData.sliderUIInfoList[count].midiKnobInfoList;
                    si.midiNoteInfoList = moduleData.sliderUIInfoList[count].midiNoteInfoList;
                    si.keyCodeList = moduleData.sliderUIInfoList[count].keyCodeList;
                }
                count++;
            }

            // ButtonUI
            count = 0;
            foreach (ButtonUIInformation bi in uIInspector.buttonUIInfoList)
            {
                if (moduleData.buttonUIInfoList.Count < count + 1) return;

                if (moduleData.buttonUIInfoList[count] != null )
                {
                    bi.midiKnobInfoList = moduleData.buttonUIInfoList[count].midiKnobInfoList;
                    bi.midiNoteInfoList = moduleData.buttonUIInfoList[count].midiNoteInfoList;
                    bi.keyCodeList = moduleData.buttonUIInfoList[count].keyCodeList;
                }
                count++;
            }

            // DropDownTMP
            count = 0;
            foreach (DropdownTMPUIInformation di in uIInspector.dropdownTMPUIInfoList)
            {
                if (moduleData.dropdownTMPUIInfoList.Count < count + 1) return;

                if (moduleData.dropdownTMPUIInfoList[count] != null )
                {
                    di.midiKnobInfoList = moduleData.dropdownTMPUIInfoList[count].midiKnobInfoList;
                    di.midiNoteInfoList = moduleData.dropdownTMPUIInfoList[count].midiNoteInfoList;
                    di.keyCodeList = moduleData.dropdownTMPUIInfoList[count].keyCodeList;
                }
                count++;
            }
        }
        /// <summary>
        /// Produces one record per connection on each out point. For example, say out point 1 has a
        /// connection whose point1 is the third entry in the target's inPointList. That record gets
        /// OutNum 1, TargetInNum 2 and the target's guidStr.
        /// </summary>
        protected List<ConnectInfo> GetConnectInfos()
        {
            List<ConnectInfo> infos = new List<ConnectInfo>();
            int outNum = 0;
            foreach (UIC3_ConnectionPoint_DalsaliaCustom ucp in outPointList)
            {
                foreach (UIC3_Connection uc in ucp.connectionsList)
                {
                    ConnectInfo ci = new ConnectInfo();
                    ci.OutNum = outNum;
                    // point1 of each connection is taken as the receiving point on the other
                    // module.
                    UIC3_ConnectionPoint_DalsaliaCustom upc = uc.point1;
                    Module module = upc.parentModule;
                    int inNum = 0;
                    // Finds the index by reference. If the point is not in the list, inNum ends
                    // equal to the list's count.
                    foreach(UIC3_ConnectionPoint_DalsaliaCustom upcs in module.inPointList)
                    {
                        if (upcs == upc)
                        {
                            break;
                        }
                        inNum++;
                    }
                    ci.TargetGuid =module.moduleData.guidStr;
                    ci.TargetInNum = inNum;
                    infos.Add(ci);
                }
                outNum++;
            }
            return infos;
            }

    }
}
