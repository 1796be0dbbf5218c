/*
 * Contract for a per-content-type player: Play renders the given content into the supplied
 * RenderTexture, and Stop ends playback.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// ContentPlayer が種類ごとに選ぶ再生コントローラー。
    /// </summary>
    public interface IPlayContent
    {
        UniTask Play(PolymorphicContentData contentData, RenderTexture renderTexture);
        void Stop();
    }
}
