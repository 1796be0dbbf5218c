/*
 * Shows a notice when a Studio-only feature is used without the Studio license and offers a link
 * to the buy page; it never blocks the caller.
 */
using Cysharp.Threading.Tasks;
using SymeVex.License;
using SymeVex.License.Discord;
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.Utility{
    //Studio子機能(ColorMatrixやExpression等)を使おうとした時の案内ダイアログ
    public static class StudioGate{
        static readonly Vector2 DialogSize = new(480, 240);

        //Studioを持っていないならダイアログで知らせる(持っているなら何もしない)
        //  - 知らせるだけで操作自体は止めない
        //  - 完了を待たない(Forget)
        public static void ShowRequired(string message){
            if(LicenseManager.HasStudio){
                return;
            }

            DialogManager dialogManager = DialogManager.Instance;
            // Without a DialogManager instance, the message is only logged as a warning.
            if(dialogManager == null){
                Debug.LogWarning("[StudioGate] " + message);
                return;
            }

            ShowRequiredAsync(dialogManager, message).Forget();
        }

        private static async UniTask ShowRequiredAsync(DialogManager dialogManager, string message){
            int result = await dialogManager.ShowChoicesAsync(
                message,
                DialogSize,
                Loc.T("About Studio"),
                Loc.T("Close")
            );

            // Index 0 is About Studio, which opens the buy page URL; Close or any other result
            // does nothing.
            if(result == 0){
                Application.OpenURL(DiscordAuthConfig.BuyPageUrl);
            }
        }
    }
}
