using System;
using Cysharp.Threading.Tasks;
using TMPro;

namespace SymeVex
{
    /// <summary>
    /// 歌詞テキスト 1 行に掛けるアニメーション。TextAnimator が Clone して再生し、終わったら Dispose する。
    /// </summary>
    public interface ITextAnimation : IDisposable
    {
        UniTask AnimateText(TMP_Text tmpText, float animDuration);
        ITextAnimation Clone();
    }
}
