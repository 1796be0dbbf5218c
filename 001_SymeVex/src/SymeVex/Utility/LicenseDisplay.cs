/*
 * Opens and closes a license panel. Opening moves it to the last sibling so it draws above other
 * UI under the same parent, and the button closes it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SymeVex.Utility{
    public class LicenseDisplay : MonoBehaviour{
        [SerializeField] GameObject licenseBG;
        [SerializeField] Button button;

        private void Start() {
            button.onClick.AddListener(() => { CloseLicense(); });
        }

        public void OpenLicense(){
            licenseBG.SetActive(true);
            licenseBG.transform.SetAsLastSibling();
        }

        public void CloseLicense(){
            licenseBG.SetActive(false);
        }
    }
}
