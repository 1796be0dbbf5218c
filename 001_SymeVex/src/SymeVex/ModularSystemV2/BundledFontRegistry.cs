/*
 * Scene component whose Awake hands its assigned font database to AppTextRenderFontLibrary. If no
 * asset is assigned, it only logs a warning and registers nothing.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using SymeVex.Localization;
using SymeVex.UIToolkit;
using UniRx;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 同梱台帳を起動時に登録する薄いシーン置き物。シーンには GameObject 1つ＋このコンポーネント、
    /// 台帳アセット（BundledFontDatabase）は inspector でドラッグ参照。
    /// </summary>
    public class BundledFontRegistry : MonoBehaviour
    {
        [Header("同梱フォント台帳")]
        [SerializeField] private BundledFontDatabase database;

        private void Awake()
        {
            if (database == null)
            {
                Debug.LogWarning("[BundledFont] 台帳未設定のため同梱フォントは登録しない（OS フォントのみ）");
                return;
            }

            AppTextRenderFontLibrary.RegisterBundled(database);
        }
    }
}
