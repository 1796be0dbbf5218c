/*
 * Shows one content element at a time, on a full-screen layer over a background. Show swaps in the
 * new content and records whether a background click may close the layer and what to call first.
 * Close hides the layer, detaches the content, drops the callback and raises OnClosed. A
 * pointer-down counts as a background click only when it lands on the background or on the empty
 * area of the content container, not inside the content.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class ModalOverlay : VisualElement
    {
        public class UxmlFactory : UxmlFactory<ModalOverlay, UxmlTraits> { }

        private VisualElement background;
        private VisualElement contentContainer;
        private VisualElement currentContent;
        /// <summary>
        /// Keeps the value from the last Show call; Close does not reset it.
        /// </summary>
        private bool closeOnBackgroundClick;
        private Action onBackgroundClickCallback;

        public event Action OnClosed;

        public ModalOverlay()
        {
            AddToClassList("modal-overlay");

            style.position = Position.Absolute;
            style.top = 0;
            style.left = 0;
            style.right = 0;
            style.bottom = 0;
            style.display = DisplayStyle.None;

            background = new VisualElement();
            background.AddToClassList("modal-background");
            background.style.position = Position.Absolute;
            background.style.top = 0;
            background.style.left = 0;
            background.style.right = 0;
            background.style.bottom = 0;
            Add(background);

            contentContainer = new VisualElement();
            contentContainer.AddToClassList("modal-content-container");
            contentContainer.style.position = Position.Absolute;
            contentContainer.style.top = 0;
            contentContainer.style.left = 0;
            contentContainer.style.right = 0;
            contentContainer.style.bottom = 0;
            contentContainer.style.alignItems = Align.Center;
            contentContainer.style.justifyContent = Justify.Center;
            Add(contentContainer);

            // 背景クリック処理を背景要素全体に登録
            background.RegisterCallback<PointerDownEvent>(OnBackgroundClick, TrickleDown.TrickleDown);

            // コンテンツコンテナにもイベント登録（伝播してきた場合のため）
            contentContainer.RegisterCallback<PointerDownEvent>((evt) =>
            {
                // The content container covers the whole overlay above the background, so clicks
                // beside the dialog target it. Clicks inside the dialog reach this handler with
                // another target and are ignored.
                if (evt.target == contentContainer)
                {
                    OnBackgroundClick(evt);
                }
            }, TrickleDown.NoTrickleDown);
        }

        public void Show(VisualElement content, bool closeOnBackgroundClick = true, Action onBackgroundClickCallback = null)
        {
            this.closeOnBackgroundClick = closeOnBackgroundClick;
            this.onBackgroundClickCallback = onBackgroundClickCallback;

            // The previous content is removed first, so the container holds at most one content
            // element.
            if (currentContent != null)
            {
                contentContainer.Remove(currentContent);
            }

            currentContent = content;
            contentContainer.Add(content);
            style.display = DisplayStyle.Flex;
        }

        public void Close()
        {
            style.display = DisplayStyle.None;
            if (currentContent != null)
            {
                contentContainer.Remove(currentContent);
                currentContent = null;
            }
            // Dropping the callback means a later Show without one cannot call an old handler.
            onBackgroundClickCallback = null;
            OnClosed?.Invoke();
        }

        private void OnBackgroundClick(PointerDownEvent evt)
        {
            // When closing is disabled the click is ignored, callback included; otherwise the
            // callback runs before Close, while the content is still attached.
            if (closeOnBackgroundClick)
            {
                onBackgroundClickCallback?.Invoke();
                Close();
            }
        }
    }
}
