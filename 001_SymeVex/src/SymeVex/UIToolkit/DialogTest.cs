/*
 * Runs sample dialogs at start: it logs when Yes is chosen, ignores the second answer and then
 * shows a message; each call is awaited, so the dialogs appear one after another.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace SymeVex.UIToolkit
{
    public class DialogTest : MonoBehaviour
    {
        async void Start()
        {
            bool result = await DialogManager.Instance.ShowYesNoAsync("保存しますか？", new Vector2(500, 300));
            if (result)
            {
                Debug.Log("Yes clicked!");
            }
            await DialogManager.Instance.ShowYesNoAsync("長い文章...", new Vector2(500, 300));
            await DialogManager.Instance.ShowMessageAsync("保存しました！");
        }

        void Update()
        {

        }
    }
}
