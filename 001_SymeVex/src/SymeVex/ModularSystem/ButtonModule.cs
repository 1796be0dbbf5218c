/*
 * Exposes a UI button as a bool source: the button's onButtonAction emits true and its
 * leaveButtonAction emits false on boolOutput. Init follows the same pattern as the other modules,
 * creating a GUID for a new instance or restoring the saved position and MIDI mapping. The data
 * class adds no fields, so only the common module data is saved.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UniRx;

namespace SymeVex.ModularSystem
{
    public class ButtonModule : Module
    {
        /// <summary>
        /// An empty subclass that gives TryCast and the save code a concrete type; everything
        /// stored comes from PolymorphicModuleData.
        /// </summary>
        [Serializable]
        public class ButtonModuleData : PolymorphicModuleData
        {
        }
        
        [SerializeField] private ButtonModuleData buttonModuleData;
        [SerializeField] private OreOreButton oreButton;
        [SerializeField] private BoolOutput boolOutput;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // ButtonModuleオブジェクト初期化
            buttonModuleData = new ButtonModuleData();
            base.Init(null, null, id);
            
            //--------------------------
            // 共通のModuleData初期化
            buttonModuleData.moduleType = ModuleType.Normal;
            buttonModuleData.moduleID = id;

            
            if(_moduleData is null)
            {
                buttonModuleData.guidStr = Guid.NewGuid().ToString("N");
                buttonModuleData.moduleName = name;
            }
            else
            {
                // データ読み込み
                if(PolymorphicModuleData.TryCast(_moduleData, rawJson, out ButtonModuleData result))
                {
                    // After a successful cast, the loaded object replaces the fresh one and brings
                    // its own GUID, name and position.
                    buttonModuleData = result;
                    
                    // Positionの適用
                    gameObject.transform.localPosition = buttonModuleData.position;
                    SetupMidiFromModuleData(buttonModuleData);
                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            // 初期化の終わりに、Module側でもModuldDataを共有する
            moduleData = buttonModuleData;
        }

        protected override void SetupEvent()
        {
            // The two events are handled independently; each one just forwards a fixed value.
            oreButton.onButtonAction.AsObservable().Subscribe(_ =>
            {
                boolOutput.OnNext(true);
            });
            
            oreButton.leaveButtonAction.AsObservable().Subscribe(_ =>
            {
                boolOutput.OnNext(false);
            });
        }
        
        /// <summary>
        /// There is no extra state to write; md is only cast, so it must be a ButtonModuleData.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            buttonModuleData = (ButtonModuleData)md;
            md = buttonModuleData;
            return md;
        }
    }
}
