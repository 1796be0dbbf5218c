/*
 * Module that receives a texture shared by another application, through Spout on Windows and
 * Syphon on macOS, and passes it on through a render texture output. Every frame while its
 * dropdown is closed, Update rebuilds the dropdown from the platform's published source names and
 * selects the current one. Picking an entry, by hand or from loaded data, sets the receiver's
 * source in OnChangeValue. That call starts SetRenderTexture, which waits for a received texture
 * and sends it downstream. The selected source name is the only module-specific field saved.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UniRx;
using UnityEngine;
using Klak.Spout;
using Klak.Syphon;

namespace SymeVex.ModularSystem
{
    public class SpoutReceiverModule : Module
    {
        [SerializeField] private SpoutReceiver _receiver;
        [SerializeField] private SyphonClient _syphonClient;
        [SerializeField] RenderTexture syphonTargetTexture;
        List<string> _sourceNames;
        /// <summary>
        /// Set while Update rewrites the dropdown, because assigning its value raises
        /// onValueChanged. Without it, each frame would reassign the source and start
        /// SetRenderTexture again.
        /// </summary>
        bool _disableCallback;

        [SerializeField] private SpoutReceiverModuleData spoutReceiverModuleData;
        /// <summary>
        /// The dropdown counts as open when it has more than three children. Update skips
        /// rebuilding then, so the options do not change under the user.
        /// </summary>
        private bool IsOpened => dropdownTMP.transform.childCount > 3;

        [System.Serializable]
        public class SpoutReceiverModuleData : PolymorphicModuleData
        {
            public string receiveSpoutName;
        }

        [Header("In/Out")]
        [SerializeField] private RenderTextureOutput renderTextureOutput;

        [Header("uGUI")]
        [SerializeField] private TMP_Dropdown dropdownTMP;

        private RenderTexture spoutRenderTexture;
        public override void Init(PolymorphicModuleData _moduleData, string rawJson ,string id)
        {
            spoutReceiverModuleData = new SpoutReceiverModuleData();
            base.Init(null, null, id);
            spoutReceiverModuleData.moduleType = ModuleType.Normal;
            spoutReceiverModuleData.moduleID = id;
            if(_moduleData == null)
            {
                spoutReceiverModuleData.guidStr = System.Guid.NewGuid().ToString("N");
                spoutReceiverModuleData.moduleName = gameObject.name;
            }
            else
            {
                if (PolymorphicModuleData.TryCast<SpoutReceiverModuleData>(_moduleData,rawJson, out var derived))
                {
                    spoutReceiverModuleData = derived;
                    int count = 0;
                    // On load the source list is read from Syphon on macOS and from Spout otherwise. If the
                    // saved name is not currently published, no source is selected.
                    _sourceNames = (Application.platform == RuntimePlatform.OSXEditor ||
                                    Application.platform == RuntimePlatform.OSXPlayer)
                        ? Klak.Syphon.SyphonServerDirectory.ServerNames.ToList()
                        : Klak.Spout.SpoutManager.GetSourceNames().ToList();
                    // This name is removed before matching, so it can never be chosen as a source.
                    _sourceNames.Remove("SymeVexMain");
                    bool f = false;
                    foreach (string s in _sourceNames)
                    {
                        if (s == "SymeVexMain") continue;
                        if (s == spoutReceiverModuleData.receiveSpoutName)
                        {
                            f = true;
                            break;
                        }
                        count++;
                    }
                    // Calls OnChangeValue directly with the index into _sourceNames, because the
                    // dropdown's options are only filled later by Update.
                    if (f)
                    {
                        OnChangeValue(count);
                    }
                    gameObject.transform.localPosition = spoutReceiverModuleData.position;
                    SetupMidiFromModuleData(spoutReceiverModuleData);

                }
                else
                {
                    Debug.LogError("キャスト失敗");
                }
            }
            moduleData = spoutReceiverModuleData;
        }

        protected override void SetupEvent()
        {
            dropdownTMP.onValueChanged.AsObservable().Subscribe(x =>
            {
                OnChangeValue(x);
            }).AddTo(this);
        }
        /// <summary>
        /// Runs without being awaited. It waits until the output port has a render texture, then
        /// five more frames, then polls each frame for the received texture: up to 101 frames on
        /// Windows and 501 on macOS. On Windows the texture is sent on even if it is still null.
        /// </summary>
        async UniTaskVoid SetRenderTexture()
        {
            while (renderTextureOutput.RenderTexture == null)
                await UniTask.DelayFrame(1);

            await UniTask.DelayFrame(5);
            int whileCount = 0;
            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                while (whileCount <= 100)
                {
                    await UniTask.DelayFrame(1);
                    whileCount++;
                    if (_receiver.receivedTexture != null) break;
                }
                renderTextureOutput.OnNext(_receiver.receivedTexture);
            }
            else
            {
                if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
                {
                    // The client needs a target texture, so a 1x1 placeholder is made first and
                    // resized once the incoming size is known.
                    if (syphonTargetTexture == null)
                    {
                        syphonTargetTexture = new RenderTexture(1, 1, 0);
                        syphonTargetTexture.Create();
                        _syphonClient.TargetTexture = syphonTargetTexture;
                    }
                    while (whileCount <= 500)
                    {
                        await UniTask.DelayFrame(1);
                        whileCount++;
                        if (_syphonClient.Texture != null) break;
                    }
                    Texture2D texture = _syphonClient.Texture;
                    if (texture == null)
                    {
                        renderTextureOutput.OnNext(null);
                        return;
                    }

                    // A created RenderTexture must be released before its width and height change.
                    // Create then allocates it at the new size, for example 1920 by 1080 for such
                    // a source.
                    syphonTargetTexture.Release();
                    syphonTargetTexture.width = texture.width;
                    syphonTargetTexture.height = texture.height;
                    syphonTargetTexture.Create();

                    _syphonClient.TargetTexture = syphonTargetTexture;

                    renderTextureOutput.OnNext(syphonTargetTexture);
                }
            }

            await UniTask.DelayFrame(1);
        }

        private void Update()
        {
            if (IsOpened == true) return;
            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                _sourceNames = Klak.Spout.SpoutManager.GetSourceNames().ToList();
            }
            else
            {
                if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
                {
                    _sourceNames = Klak.Syphon.SyphonServerDirectory.ServerNames.ToList();
                }
            }
            _sourceNames.Remove("SymeVexMain");
            var name = "";

            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                name = _receiver.sourceName;
            }
            else
            {
                if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
                {
                    name = _syphonClient?.ServerName ?? "";
                }
            }

            // If the current name is not published, it is appended so the dropdown can still show
            // it. With sources A and B and current name C, the options become A, B, C and index 2
            // is selected. An empty current name adds an empty entry.
            var index = _sourceNames.IndexOf(name);

            if (index < 0)
            {
                index = _sourceNames.Count;
                // select hidden name if not included
                _sourceNames.Add(name);
            }

            _disableCallback = true;
            dropdownTMP.ClearOptions();
            dropdownTMP.AddOptions(_sourceNames);
            dropdownTMP.value = index;
            dropdownTMP.RefreshShownValue();
            _disableCallback = false;
        }

        /// <summary>
        /// value is an index into _sourceNames, which Update keeps in step with the dropdown
        /// options.
        /// </summary>
        public void OnChangeValue(int value)
        {
            if (_disableCallback) return;

            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                _receiver.sourceName = _sourceNames[value];
            }
            else
            {
                if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
                {
                    _syphonClient.ServerName = _sourceNames[value];
                }
            }

            SetRenderTexture();
        }

        /// <summary>
        /// On platforms other than Windows and macOS, the name kept from loading is saved
        /// unchanged.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            spoutReceiverModuleData = (SpoutReceiverModuleData)md;
            if (Application.platform == RuntimePlatform.WindowsEditor ||
    Application.platform == RuntimePlatform.WindowsPlayer)
            {
                spoutReceiverModuleData.receiveSpoutName = _receiver.sourceName;
            }
            if (Application.platform == RuntimePlatform.OSXEditor ||
     Application.platform == RuntimePlatform.OSXPlayer)
            {
                spoutReceiverModuleData.receiveSpoutName = _syphonClient.ServerName;
            }
            md = spoutReceiverModuleData;

            return md;
        }
    }
}
