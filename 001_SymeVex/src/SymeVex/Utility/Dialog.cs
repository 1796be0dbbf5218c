/*
 * Drives two in-scene modal panels, a yes/no panel and an OK panel. Each is shown by activating
 * its GameObject, awaited until a button is clicked, then hidden again.
 */
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using TMPro;

namespace SymeVex.Utility{
    public class Dialog : MonoBehaviour{
        [Header("YesNo")]
        [SerializeField] TMP_Text yesNotext;
        [SerializeField] Image yesNoImage;
        [SerializeField] GameObject yesNoDialog;
        [SerializeField] Button yesButton;
        [SerializeField] Button noButton;

        [Header("OK")]
        [SerializeField] TMP_Text okText;
        [SerializeField] GameObject okDialog;
        [SerializeField] Button okButton;
        Vector2 initSize;

        private void Start() {
            // Records the yes/no panel's designed size so the overload without a size can restore
            // it after a sized call.
            initSize=yesNoImage.rectTransform.sizeDelta;
        }

        public async UniTask<bool> ShowYesNoDialog(string str){
            yesNoImage.rectTransform.sizeDelta=initSize;

            yesNotext.text=str;
            yesNoDialog.SetActive(true);
            // WhenAny gives the index of the first click: No is 0 and Yes is 1, so the result is
            // true only for Yes.
            bool bval = await UniTask.WhenAny(noButton.OnClickAsync(),yesButton.OnClickAsync())==1;
            yesNoDialog.SetActive(false);

            return bval;
        }

        public async UniTask<bool> ShowYesNoDialog(string str,Vector2 size){
            // A custom size stays in place until the next call; the overload without a size resets
            // it to initSize.
            yesNoImage.rectTransform.sizeDelta=size;

            yesNotext.text=str;
            yesNoDialog.SetActive(true);
            bool bval = await UniTask.WhenAny(noButton.OnClickAsync(),yesButton.OnClickAsync())==1;
            yesNoDialog.SetActive(false);

            return bval;
        }

        public async UniTask<bool> ShowOKDialog(string str){
            okText.text=str;
            okDialog.SetActive(true);
            // Waits for the OK button, then hides the panel.
            bool bval = await UniTask.WhenAny(okButton.OnClickAsync())==1;
            okDialog.SetActive(false);

            return bval;
        }
    }
}
