/*
 * Fades the vertex colours of the first TMP sub-mesh toward red over animDuration by editing
 * colors32 in place and pushing it into the Mesh.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using DG.Tweening;
using UniRx;
using System;
using Cysharp.Threading.Tasks;

namespace SymeVex {
public class TextVertexColorAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの頂点カラーを取得
        Color32[] colors = tmpText.textInfo.meshInfo[0].colors32;

        // 初期頂点カラーを保存
        Color32[] originalColors = new Color32[colors.Length];
        // The start colours are copied out because colors is TMP's live array and is overwritten
        // each step.
        Array.Copy(colors, originalColors, colors.Length);

        // テキストの頂点カラーをアニメーションさせる
        tween = DOVirtual.Float(0, 1, animDuration, value =>
        {
            for (int i = 0; i < colors.Length; i++)
            {
                // Two nested lerps by value give an effective fraction of value squared: at 0.5
                // the inner lerp is halfway to red and the outer goes half of that, 25%. Color.red
                // converts to an opaque Color32, so alpha also moves toward 255.
                colors[i] = Color32.Lerp(originalColors[i], Color32.Lerp(originalColors[i], Color.red, value), value);
            }

            tmpText.textInfo.meshInfo[0].mesh.colors32 = colors;
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextVertexColorAnimation();
    }
    public void Dispose() 
    {
        if (tween != null) 
        {
            tween.Kill();
            tween = null;
        }
    }
}
}
