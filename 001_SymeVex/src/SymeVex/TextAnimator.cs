/*
 * Shows one lyric line on a TMP text. Init fills a list of effect prototypes and sets the text,
 * and ShowText fades it in. AnimateText picks an effect by index, runs a fresh clone of it, fades
 * the text out and then disposes the clone. Init must run before AnimateText, because with an
 * empty list the index modulo throws DivideByZeroException. SetColor, SetPosition and SetSize
 * write colour, local position and local scale directly, and some effects reset those same
 * transform values when they start.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Cysharp.Threading.Tasks;
using DG.Tweening.Core;

namespace SymeVex {
public class TextAnimator : MonoBehaviour 
{
    [SerializeField] private TMP_Text lyricsText;

    /// <summary>
    /// Prototype list: its entries are never run themselves, only their Clone() results, so each
    /// run has its own tween field.
    /// </summary>
    private List<ITextAnimation> textAnimations = new List<ITextAnimation>();

    public void Init(string lyric) 
    {
        
        // One call leaves 21 entries, with TextVertexAnimation at indices 6, 11 and 18, and
        // AnimateText takes its index modulo Count. Example: index 23 gives 2, ColorFadeAnimation;
        // index -5 gives remainder -5, made positive to 5, TextMeshAnimation. A second call
        // appends again, making 42.
        textAnimations.Add(new TextPlaneAnimation());
        textAnimations.Add(new TextSpread());
        textAnimations.Add(new ColorFadeAnimation());
        textAnimations.Add(new FontSizeAnimation());
        
        textAnimations.Add(new TextMaterialAnimation());
        textAnimations.Add(new TextMeshAnimation());
        textAnimations.Add(new TextVertexAnimation());
        textAnimations.Add(new TextOutlineAnimation());
        textAnimations.Add(new TextPositionAnimation());
        textAnimations.Add(new TextRotationAnimation());
        textAnimations.Add(new TextScaleAnimation());
        textAnimations.Add(new TextVertexAnimation());
        textAnimations.Add(new TextCharacterSpacingAnimation());
        textAnimations.Add(new TextFontSizeAnimation());
        textAnimations.Add(new TextLineHeightAnimation());
        textAnimations.Add(new TextLineSpacingAnimation());
        textAnimations.Add(new TextParagraphSpacingAnimation());
        textAnimations.Add(new TextUVAnimation());
        textAnimations.Add(new TextVertexAnimation());
        textAnimations.Add(new TextVertexColorAnimation());
        textAnimations.Add(new TextWordSpacingAnimation());
    
        lyricsText.text = lyric;
    }

    public async UniTask ShowText(float fadeInDuration)
    {
        lyricsText.gameObject.SetActive(true);
        // Alpha is forced to 0 first so the fade always runs from fully transparent to 1; SetLink
        // ties the tween's lifetime to this GameObject.
        lyricsText.alpha = 0;
        await lyricsText.DOFade(1, fadeInDuration)
            .SetEase(Ease.OutCubic)
            .SetLink(gameObject)
            .AsyncWaitForCompletion();

    }

    /// <summary>
    /// 文字のアニメーションを行います。animDurationはアニメーションの再生時間を指定します。
    /// </summary>
    /// <param name="animDuration"></param>
    public async UniTask AnimateText(float animDuration, float fadeOutAnimation, int animationIndex)
    {
        // 0から配列の長さまでの数に制限
        int clampedIndex = Mathf.Abs(animationIndex % textAnimations.Count);
        
        // テキストのアニメーションを取得
        ITextAnimation textAnimation = textAnimations[clampedIndex].Clone();
        
        // テキストのアニメーションを実行
        await textAnimation.AnimateText(lyricsText, animDuration);

        // フェードアウトアニメーション
        await lyricsText.DOFade(0, fadeOutAnimation)
            .SetEase(Ease.InCubic)
            .SetLink(gameObject)
            .AsyncWaitForCompletion();

        // Dispose
        textAnimation.Dispose();
    }

    public void SetColor(Color color)
    {
        lyricsText.color = color;
    }

    public void SetPosition(float posX, float posY)
    {
        lyricsText.rectTransform.localPosition = new Vector3(posX, posY, 0);
    }

    /// <summary>
    /// Size is applied as local scale with z kept at 1; TextScaleAnimation resets localScale to one
    /// when it runs.
    /// </summary>
    public void SetSize(float sizeX, float sizeY)
    {
        lyricsText.rectTransform.localScale = new Vector3(sizeX, sizeY, 1);
    }
}
}
