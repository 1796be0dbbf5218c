/*
 * Sends the texture arriving on its input over NDI, under a name typed into an input field. The
 * ReactiveProperty holding the name is the one place that sets both the sender's name and the
 * field text. Init restores a saved name, position and MIDI setup, and GetDerivedModuleData saves
 * the sender's current name.
 */
#nullable enable
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;

//受け取った入力を別のSymeVexに登録されている名前で、NDIで送信する
namespace SymeVex.ModularSystem
{
    public class NDISenderModule : Module
    {
        [SerializeField] private Klak.Ndi.NdiSender ndiSender;
        [SerializeField] private NDISenderModuleData ndISenderModuleData;

        [System.Serializable]
        public class NDISenderModuleData : PolymorphicModuleData
        {
            public string sendNDIName;
        }

        [Header("In/Out")]
        //in
        [SerializeField] private RenderTextureInput renderTextureInput;

        [Header("uGUI")]
        [SerializeField] private TMP_InputField inputField;
        
        [Header("Undo")] [SerializeField] private SpoutSenderModuleEditCommandHandler spoutSenderModuleEditCommandHandler;

        /// <summary>
        /// Subscribers get the current value when they subscribe, then each later change.
        /// </summary>
        public ReactiveProperty<string> currenSendSpoutName = new ReactiveProperty<string>();
        public TMP_InputField InputField => inputField;
        
        
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            ndISenderModuleData = new NDISenderModuleData();
            // The base setup gets no data. The derived object is filled here and stored in
            // moduleData at the end, even when the cast fails on load.
            base.Init(null, null, id);
            ndISenderModuleData.moduleType = ModuleType.Normal;
            ndISenderModuleData.moduleID = id;

            if (_moduleData == null)
            {
                ndISenderModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                ndISenderModuleData.moduleName = this.gameObject.name;
            }
            else
            {
                //ロードの時
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out NDISenderModuleData data))
                {
                    ndISenderModuleData =  data;
                    currenSendSpoutName.Value = ndISenderModuleData.sendNDIName;

                    this.gameObject.transform.localPosition = ndISenderModuleData.position;
                    
                    SetupMidiFromModuleData(ndISenderModuleData);
                    
                }
                else
                {
                    Debug.LogError("リストが不正");
                }
            }
            moduleData = ndISenderModuleData;
        }
        
        protected override void SetupEvent()
        {
            //名前を受け取って、SendモジュールUIと送信Spout名を変える
            currenSendSpoutName.Subscribe(str =>
            {
                ndiSender.ndiName = str;
                // Set without notify, so writing the text does not run onValueChanged and feed the
                // name back into the property.
                inputField.SetTextWithoutNotify(str);
            }).AddTo(this);
            
            renderTextureInput.OnRenderTextureChanged.Subscribe(rt =>
            {
                // Each new input texture switches the sender to texture capture with alpha kept.
                ndiSender.keepAlpha = true;
                ndiSender.captureMethod = Klak.Ndi.CaptureMethod.Texture;
                ndiSender.sourceTexture = rt;
            }).AddTo(this);
            

            //入力UIが選択された時の処理
            inputField.onSelect.AsObservable().Subscribe(_ =>
            {
                // When the field gains focus, this module's GUID and the field are passed to the
                // edit command handler.
                spoutSenderModuleEditCommandHandler.SelectInput(ndISenderModuleData.guidStr,inputField);
            }).AddTo(this);
            
            //入力が変えられた時の処理
            inputField.onValueChanged.AsObservable().Subscribe(str =>
            {
                currenSendSpoutName.Value = str;
            }).AddTo(this);
            
            //最初は値を入れる
            currenSendSpoutName.Value = "OutputName";
        }
        
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // md must be an NDISenderModuleData or the cast throws. The sender's current name is
            // what gets saved.
            ndISenderModuleData = (NDISenderModuleData)md;

            ndISenderModuleData.sendNDIName = ndiSender.ndiName;
            
            md = ndISenderModuleData;
            return md;
        }
    }
}
