/*
 * Publishes the scene's MasterOutput render texture on one output port and sends it again whenever
 * the master resolution changes on either axis. The lookup happens once in SetupEvent. If no
 * MasterOutput or no texture is found at that point, a warning is logged and SetupEvent returns
 * without subscribing, so nothing is emitted from that call.
 */
using SymeVex.Layer;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory(
        category: "Output",
        displayName: "MasterOutput",
        description: "Master program texture (read-only)",
        order: 1,
        specialProcess: "MasterOutput")]
    public class MasterOutputModule : Module
    {
        [OutputPort("Out", "Render Texture", 0)]
        public RenderTextureOutput renderTextureOutput = new RenderTextureOutput();

        [SerializeField] private MasterOutputModuleData data;

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            data = new MasterOutputModuleData { moduleType = ModuleType.Normal, moduleID = id };
            return data;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (PolymorphicModuleData.TryCast(baseData, rawJson, out MasterOutputModuleData parsed))
            {
                data = parsed;
                moduleData = data;
                return true;
            }
            return false;
        }

        protected override void SetupEvent()
        {
            // Finds a MasterOutput in the scene; both the component and its texture must be
            // present before anything is published.
            MasterOutput master = Object.FindObjectOfType<MasterOutput>();
            if (master == null || master.MasterRenderTexture == null)
            {
                Debug.LogWarning("[MasterOutput] MasterOutput/RT が見つからないため待機します。");
                return;
            }

            // Sent once right away, so connected nodes have the texture before any resolution
            // change. Each later emit reads MasterRenderTexture afresh, picking up a texture
            // recreated at the new size.
            renderTextureOutput.OnNext(master.MasterRenderTexture);

            // Resolution can change at runtime; re-publish the render texture when either axis changes.
            Observable.Merge(
                    master.OnMasterResolutionX.AsUnitObservable(),
                    master.OnMasterResolutionY.AsUnitObservable())
                .Subscribe(_ => renderTextureOutput.OnNext(master.MasterRenderTexture))
                .AddTo(this);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // No module-specific state is kept; the data object carries only the base fields.
            data = (MasterOutputModuleData)md;
            return data;
        }

        [System.Serializable]
        public class MasterOutputModuleData : PolymorphicModuleData
        {
        }
    }
}
