/*
 * Module that publishes the texture arriving on its render texture input to other applications,
 * through both a Spout sender and a Syphon server. The published name is edited in a text field.
 * currenSendSpoutName holds that name: its subscriber pushes it to both senders and to the field
 * without raising field events. Saving reads the name back from the sender that matches the
 * current platform.
 */
using TMPro;
using UniRx;
using UnityEngine;
using Klak.Spout;
using Klak.Syphon;
using SymeVex.Command;

namespace SymeVex.ModularSystem
{
    public class SpoutSenderModule : Module
    {
        public ReactiveProperty<string> currenSendSpoutName = new ReactiveProperty<string>();
        [SerializeField] private SpoutSender _sender;
        [SerializeField] private SyphonServer _syphonServer;

        [SerializeField] private SpoutSenderModuleData spoutSenderModuleData;
        [System.Serializable]
        public class SpoutSenderModuleData : PolymorphicModuleData
        {
            public string sendSpoutName;
        }

        [Header("In/Out")]
        [SerializeField] private RenderTextureInput renderTextureInput;

        [Header("uGUI")]
        [SerializeField] private TMP_InputField inputField;
        public TMP_InputField InputField => inputField;

        [Header("Undo")]
        [SerializeField] private SpoutSenderModuleEditCommandHandler spoutSenderModuleEditCommandHandler;

        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            spoutSenderModuleData = new SpoutSenderModuleData();
            base.Init(null, null, id);
            spoutSenderModuleData.moduleType = ModuleType.Normal;
            spoutSenderModuleData.moduleID = id;
            if (_moduleData == null)
            {
                spoutSenderModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                spoutSenderModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<SpoutSenderModuleData>(_moduleData, rawJson, out var derived))
                {
                    spoutSenderModuleData = derived;
                    // Runs after SetupEvent, so the saved name reaches both senders and the field
                    // through the subscriber.
                    currenSendSpoutName.Value = spoutSenderModuleData.sendSpoutName;
                    gameObject.transform.localPosition = spoutSenderModuleData.position;
                    SetupMidiFromModuleData(spoutSenderModuleData);

                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }

            moduleData = spoutSenderModuleData;
        }
        protected override void SetupEvent()
        {
            // The subscriber gives both senders the same string, so GetDerivedModuleData reads
            // back the same name on Windows and on macOS.
            currenSendSpoutName.Subscribe(str =>
            {
                _sender.spoutName = str;
                _syphonServer.ServerName = str;
                inputField.SetTextWithoutNotify(str);
            }).AddTo(this);

            renderTextureInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                _sender.sourceTexture = rt;
                _syphonServer.SourceTexture = rt;
            }).AddTo(this);

            // Focusing the field passes its state to the edit command handler, which records the
            // edit for undo.
            inputField.onSelect.AsObservable().Subscribe(_ =>
            {
                spoutSenderModuleEditCommandHandler.SelectInput(spoutSenderModuleData.guidStr, inputField);
            }).AddTo(this);

            // Each keystroke renames both outputs immediately.
            inputField.onValueChanged.AsObservable().Subscribe(str =>
            {
                currenSendSpoutName.Value = str;
            }).AddTo(this);


            // This default is applied during base.Init, and Init overwrites it afterwards when
            // loading saved data.
            currenSendSpoutName.Value = "OutputName";
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            spoutSenderModuleData = (SpoutSenderModuleData)md;
            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                spoutSenderModuleData.sendSpoutName = _sender.spoutName;
            }
            if (Application.platform == RuntimePlatform.OSXEditor ||
     Application.platform == RuntimePlatform.OSXPlayer)
            {
                spoutSenderModuleData.sendSpoutName = _syphonServer.ServerName;
            }
            md = spoutSenderModuleData;
            return md;
        }
    }
}
