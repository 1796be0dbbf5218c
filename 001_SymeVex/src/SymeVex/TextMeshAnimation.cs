/*
 * Pushes every vertex of the text's first sub-mesh 10 units along z over animDuration, writing
 * straight into the Mesh rather than through TMP text properties. The InOutSine ease is set on the
 * wrapping Sequence, not on the inner Float tween.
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
public class TextMeshAnimation : ITextAnimation
{
    private Tween tween;

    public async UniTask AnimateText(TMP_Text tmpText, float animDuration)
    {
        // テキストの頂点を取得
        Vector3[] vertices = tmpText.textInfo.meshInfo[0].vertices;

        // 初期頂点座標を保存
        Vector3[] originalVertices = new Vector3[vertices.Length];
        // vertices is TMP's own array, not a copy, so this snapshot is what each step interpolates
        // from; without it the offsets would compound every frame.
        Array.Copy(vertices, originalVertices, vertices.Length);

        // テキストの頂点をアニメーションさせるSequenceを作成
        tween = DOTween.Sequence()
            .Append(DOVirtual.Float(0, 1, animDuration, value =>
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    // The offset is 10 × value on z, so at value 0.5 a vertex at z 0 sits at z 5.
                    vertices[i] = Vector3.Lerp(originalVertices[i], originalVertices[i] + new Vector3(0, 0, 10f), value);
                }

                tmpText.textInfo.meshInfo[0].mesh.vertices = vertices;
                // Bounds are recomputed so they cover the moved vertices.
                tmpText.textInfo.meshInfo[0].mesh.RecalculateBounds();
            }))
            .SetEase(Ease.InOutSine)
            .SetLink(tmpText.gameObject)
            ;
        await tween.AsyncWaitForCompletion();
    }

    public ITextAnimation Clone()
    {
        return new TextMeshAnimation();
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
