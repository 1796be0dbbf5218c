using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using DG.Tweening;
using UniRx;
using System;
using Cysharp.Threading.Tasks;
using System.Linq;

namespace SymeVex {
/// <summary>
/// Shifts the first mesh's UVs along x by up to 0.1, driven by a 0 to 1 tween.
/// </summary>
public class TextUVAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストのUV座標を取得
        Vector4[] uvsOrigin = tmpText.textInfo.meshInfo[0].uvs0;
        // Only x and y are kept from each Vector4 in uvs0; z and w are kept in animatedUVs.
        Vector2[] uvs = uvsOrigin.Select(v => new Vector2(v.x, v.y)).ToArray();
        Vector4[] animatedUVs = (Vector4[])uvsOrigin.Clone();

        // 初期UV座標を保存
        Vector2[] originalUVs = new Vector2[uvs.Length];
        Array.Copy(uvs, originalUVs, uvs.Length);

        // テキストのUV座標をアニメーションさせる
        tween = DOVirtual.Float(0, 1, animDuration, value =>
        {
            for (int i = 0; i < uvs.Length; i++)
            {
                // The offset is scaled by value and then lerped by value again, so it grows as
                // value squared; at 0.5 the shift is 0.025.
                uvs[i] = Vector2.Lerp(originalUVs[i], originalUVs[i] + new Vector2(0.1f * value, 0), value);
                animatedUVs[i].x = uvs[i].x;
                animatedUVs[i].y = uvs[i].y;
            }

            // SetUVs replaces the mesh's first UV channel with the four-component
            // values.
            tmpText.textInfo.meshInfo[0].mesh.SetUVs(0, animatedUVs);
        })
        .SetEase(Ease.InOutSine)
        .SetLink(tmpText.gameObject)
        ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextUVAnimation();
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
