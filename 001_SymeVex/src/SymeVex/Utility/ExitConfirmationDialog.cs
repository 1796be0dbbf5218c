/*
 * Intercepts application quit with a yes/no confirmation; only a Yes answer records the end of the
 * session and lets the quit go through.
 */
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.Utility{
    public class ExitConfirmationDialog : MonoBehaviour{
        bool isAnswered;

        private void Start()
        {
            isAnswered = false;
            Application.wantsToQuit += WantsToQuit;
        }

        private void OnDestroy()
        {
            Application.wantsToQuit -= WantsToQuit;
        }

        private bool WantsToQuit()
        {
            // While unanswered, the quit is refused and the dialog starts. The second Quit call
            // after Yes finds isAnswered true and is allowed.
            if (!isAnswered){
                OnApplicationQuit();
            }
            return isAnswered;
        }

        /// <summary>
        /// Unity also calls this when quitting actually proceeds; at that point the isAnswered
        /// check makes it do nothing.
        /// </summary>
        private async void OnApplicationQuit(){
            if (!isAnswered){
                Application.CancelQuit();
                if (await DialogManager.Instance.ShowYesNoAsync("Exit from the application", new Vector2(300, 300))){
                    isAnswered = true;

                    //終了ダイアログで「終了する」を選んだときだけセッション終了を記録する
                    StartupConfig.EndSession();

                    Application.Quit();
                }else{
                    isAnswered = false;
                }
            }
        }
    }
}
