/*
 * Exposes the master output resolution as two integer output ports and shows it on the node as a
 * "width x height" label. SetupEvent finds the scene's MasterOutput and mirrors each of its X and
 * Y streams into resX/resY and the matching port. It then pushes the current values once. The
 * label follows only resX/resY. The saved data has no fields of its own, so the resolution itself
 * is not persisted.
 */
using System;
using SymeVex.Content;
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Output", "MasterResolution", "Master output resolution X/Y (read-only)", 0)]
    public class MasterResolutionModule : Module
    {
        [OutputPort("X", "Resolution X", 0)]
        public IntOutput xOutput = new IntOutput();

        [OutputPort("Y", "Resolution Y", 1)]
        public IntOutput yOutput = new IntOutput();

        public ReactiveProperty<int> resX = new ReactiveProperty<int>(0);
        public ReactiveProperty<int> resY = new ReactiveProperty<int>(0);

        [SerializeField] private MasterResolutionModuleData data;

        [Serializable]
        public class MasterResolutionModuleData : PolymorphicModuleData { }

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MasterResolutionModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id
            };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast<MasterResolutionModuleData>(baseData, rawJson, out var md))
            {
                data = md;
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            MasterOutput master = FindObjectOfType<MasterOutput>();
            // Without a MasterOutput no subscriptions are made here, so the ports receive nothing
            // and resX/resY stay at 0.
            if (master == null)
            {
                Debug.LogWarning("[MasterResolution] MasterOutput が見つからないため待機します。");
                return;
            }

            master.OnMasterResolutionX
                .Subscribe(x =>
                {
                    resX.Value = x;
                    xOutput.OnNext(x);
                })
                .AddTo(this);

            master.OnMasterResolutionY
                .Subscribe(y =>
                {
                    resY.Value = y;
                    yOutput.OnNext(y);
                })
                .AddTo(this);

            // 初期値も流す
            resX.Value = master.MasterResolutionX;
            // OnNext is called directly rather than through resX/resY, so the ports get the
            // current size even when it equals the property's value, which a ReactiveProperty
            // would not re-notify.
            xOutput.OnNext(master.MasterResolutionX);
            resY.Value = master.MasterResolutionY;
            yOutput.OnNext(master.MasterResolutionY);
        }

        public override void InitCustomUI()
        {
            var label = new Label();
            label.AddToClassList("module-label");

            // resX / resY の ReactiveProperty だけ追従させる
            resX.Subscribe(_ => UpdateLabel(label)).AddTo(this);
            resY.Subscribe(_ => UpdateLabel(label)).AddTo(this);

            GeneratedNode.AddContent(label);
        }

        private void UpdateLabel(Label label)
        {
            label.text = $"{resX.Value} x {resY.Value}";
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            data = (MasterResolutionModuleData)md;
            return data;
        }
    }
}
