/*
 * Settings panel for the master output resolution. The width and height fields follow
 * MasterOutput's resolution streams, and Apply parses them and sends the pair back through
 * SetMasterResolution.
 */
using SymeVex.Layer;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UniRx;

namespace SymeVex.Utility{
    public class Setting : MonoBehaviour{
        [SerializeField] MasterOutput masterOutput;
        [SerializeField] GameObject settingBG;
        [SerializeField] Button cancelButton;
        [SerializeField] TMP_InputField widthInputField;
        [SerializeField] TMP_InputField heightInputField;
        [SerializeField] Button applyButon;

        void Start(){
            cancelButton.OnClickAsObservable().Subscribe(_=>{ Close(); }).AddTo(this);
            // SetTextWithoutNotify updates the fields without raising their change events.
            masterOutput.OnMasterResolutionX.Subscribe(x =>{ widthInputField.SetTextWithoutNotify(x.ToString()); }).AddTo(this);
            masterOutput.OnMasterResolutionY.Subscribe(y =>{ heightInputField.SetTextWithoutNotify(y.ToString()); }).AddTo(this);
            applyButon.OnClickAsObservable().Subscribe(_ =>{
                // Each field falls back on its own; for example, width "abc" with height "720"
                // applies 1920×720. Any integer that parses, including zero or a negative, is
                // passed on unchanged.
                if(!int.TryParse(widthInputField.text,out int width)){
                    width=1920;
                }

                if(!int.TryParse(heightInputField.text,out int height)){
                    height=1080;
                }

                masterOutput.SetMasterResolution(width,height);
            }).AddTo(this);
        }

        public void Open() {
            settingBG.SetActive(true);
            // Moving the panel to the last sibling draws it above the other UI under the same
            // parent.
            settingBG.transform.SetAsLastSibling();
        }

        public void Close() {
            settingBG.SetActive(false);
        }
    }
}
