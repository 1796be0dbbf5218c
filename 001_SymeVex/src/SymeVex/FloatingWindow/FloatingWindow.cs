/*
 * Manages a movable UI panel. It caches its Canvas, RectTransform and Image in Awake, and
 * WindowHeader and WindowResizer then read them in their own Start. Select brings the panel to the
 * front and hands keyboard commands to either CommandManager or NodeEditorCommandManager. Minimize
 * fades and shrinks the panel with tweens, then parks it at outPos. Both UnMinimize overloads
 * bring it back, call Select and raise unMnimize. GetData and SetData round-trip its position,
 * size, scale and minimized flag through FloatingWindowData.
 */
using System;
using DG.Tweening;
using SymeVex.Command;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI; // Buttonを使う場合に必要
using UniRx;         // UniRxのObservableを使う場合に必要

namespace SymeVex.FloatingWindow
{
    /// <summary>
    /// フロートウインドウ
    /// </summary>
    public class FloatingWindow : MonoBehaviour
    {
        /// <summary>
        /// Decides which of the two command managers Select activates for this window.
        /// </summary>
        public enum WindowType { Normal, NodeEditor }

        /// <summary>
        /// Serializable snapshot that GetData fills and SetData applies, so a window's layout and
        /// minimized state can be saved and restored.
        /// </summary>
        [Serializable]
        public class FloatingWindowData
        {
            public Vector3 position;
            public Vector2 size;
            public Vector3 scale;
            public bool isMinimize;
        }

        [SerializeField]
        private CanvasGroup canvasGroup;
        [SerializeField]
        Button minimizeButton;
        [Space]
        [SerializeField]
        private WindowType windowType;

        [SerializeField]
        private bool isMinimize;

        public UnityEvent unMnimize = new();
        public UnityEvent onMinimize = new();
        public Canvas canvas { get; private set; }
        public RectTransform rectTransform { get; private set; }
        public Image image { get; private set; }

        /// <summary>
        /// Local position the window is moved to once the minimize scale tween finishes;
        /// UnMinimize() moves it back to initPos.
        /// </summary>
        private Vector3 outPos = new(10000, 10000, 0);
        private Vector3 initPos = new(0, 0, 0);

        private void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            rectTransform = GetComponent<RectTransform>();
            image = GetComponent<Image>();

            // AddTo ties the click subscription to this object's lifetime, so destroying the
            // window ends it.
            minimizeButton.OnClickAsObservable().Subscribe(_ => Minimize()).AddTo(this);
        }

        public void Select()
        {
            // Becoming the last sibling draws the window above its siblings. The branches below
            // always leave exactly one of the two command managers active.
            rectTransform.SetAsLastSibling();
            if (windowType == WindowType.Normal)
            {
                CommandManager.Instance.SetActive();
                NodeEditorCommandManager.Instance.SetInactive();
            }
            else if (windowType == WindowType.NodeEditor)
            {
                CommandManager.Instance.SetInactive();
                NodeEditorCommandManager.Instance.SetActive();
            }
        }

        public void Minimize()
        {
            canvasGroup.DOFade(0, 0.1f);
            // The move to outPos runs only after the 0.1 s scale tween completes, so the shrink
            // stays visible before the window leaves.
            rectTransform.DOScale(0.8f, 0.1f).OnComplete(() =>
            {
                rectTransform.localPosition = outPos;
            });
            // Input is cut off at once rather than after the tweens, so the fading window takes no
            // clicks or raycasts.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            isMinimize = true;
            onMinimize.Invoke();
        }

        public void UnMinimize()
        {
            // A minimized window jumps straight to initPos and tweens its alpha and scale back. An
            // open window only glides to initPos over 0.1 s.
            if (isMinimize)
            {
                rectTransform.localPosition = initPos;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                canvasGroup.DOFade(1, 0.1f);
                rectTransform.DOScale(1, 0.1f);
            }
            else
            {
                rectTransform.DOLocalMove(initPos, 0.1f);
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
            Select();
            isMinimize = false;
            unMnimize.Invoke();
        }

        /// <summary>
        /// Same as UnMinimize() but targets a world position, so the window can reappear wherever
        /// the caller chooses, for example under the pointer.
        /// </summary>
        public void UnMinimize(Vector3 targetWorldPos)
        {
            if (isMinimize)
            {
                rectTransform.position = targetWorldPos;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                canvasGroup.DOFade(1, 0.1f);
                rectTransform.DOScale(1, 0.1f);
            }
            else
            {
                rectTransform.DOMove(targetWorldPos, 0.1f);
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
            Select();
            isMinimize = false;
            unMnimize.Invoke();
        }

        public void SetData(FloatingWindowData data)
        {
            rectTransform.localPosition = data.position;
            rectTransform.sizeDelta = data.size;
            rectTransform.localScale = data.scale;
            isMinimize = data.isMinimize;
            // Minimize is called after the stored position and size are applied, so a restored
            // minimized window still ends parked at outPos with input disabled.
            if (isMinimize)
            {
                Minimize();
            }
            else
            {
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                canvasGroup.alpha = 1;
                // This overrides the scale just read from data, so a restored open window always
                // shows at scale 1 and full alpha.
                rectTransform.localScale = Vector3.one;
                unMnimize.Invoke();
            }
        }

        public FloatingWindowData GetData()
        {
            return new FloatingWindowData()
            {
                position = rectTransform.localPosition,
                size = rectTransform.sizeDelta,
                scale = rectTransform.localScale,
                isMinimize = isMinimize
            };
        }
    }
}
