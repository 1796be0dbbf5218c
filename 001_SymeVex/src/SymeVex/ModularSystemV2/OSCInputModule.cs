/*
 * Base for OSC input nodes: it holds the OSC address to listen on, saves and loads it with the
 * module data, and shows it as an editable string field on the node. Derived modules subscribe in
 * their own SetupEvent and compare each incoming message's address with currentOSCAddress.Value at
 * the time the message arrives. An edited address therefore applies from the next message on,
 * without re-subscribing.
 */
#nullable enable
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    public abstract class OSCInputModule : Module
    {
        [Serializable]
        public class OSCInputModuleData : PolymorphicModuleData
        {
            public string? oscAddress;
        }

        /// <summary>
        /// Starts as null until an address is typed or loaded.
        /// </summary>
        public ReactiveProperty<string?> currentOSCAddress = new ReactiveProperty<string?>();

        [SerializeField]
        private OSCInputModuleData? oscInputModuleData;

        /// <summary>
        /// モジュール初期化時の処理
        /// </summary>
        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            oscInputModuleData = new OSCInputModuleData();
            oscInputModuleData.moduleType = ModuleType.Normal;
            oscInputModuleData.moduleID = id;
            // oscAddress is left null for a new module.
            return oscInputModuleData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out OSCInputModuleData? data))
            {
                oscInputModuleData = data;
                // The loaded address replaces the current one as it is; a null address stays null.
                currentOSCAddress.Value = oscInputModuleData!.oscAddress;
                moduleData = oscInputModuleData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// カスタムUIの初期化（継承用）
        /// </summary>
        public override void InitCustomUI()
        {
            var ctrl = ModuleUIHelper.CreateStringField(currentOSCAddress, this);
            GeneratedNode.AddContent(ctrl);
        }

        /// <summary>
        /// 派生クラス固有のモジュールデータを返します。
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            oscInputModuleData = (OSCInputModuleData)(object)md;
            // Copies the live address into the data, so edits made in the field are saved.
            oscInputModuleData.oscAddress = currentOSCAddress.Value;
            md = oscInputModuleData;
            return md;
        }
    }
}
