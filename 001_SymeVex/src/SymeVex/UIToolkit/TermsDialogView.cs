using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	/// <summary>
	/// Terms dialog UI.
	/// </summary>
	public class TermsDialogView : VisualElement
	{
		/// <summary>
		/// A public field rather than an event, so any holder can replace or clear the listener.
		/// </summary>
		public Action OnAccept;

		private Label titleLabel;
		private ScrollView scrollView;
		private Label contentLabel;
		private Button okButton;

		/// <summary>
		/// Constructor
		/// </summary>
		public TermsDialogView()
		{
			// USS class setup
			AddToClassList("terms-dialog");

			// Title label
			titleLabel = new Label();
			titleLabel.AddToClassList("terms-dialog__title");
			Add(titleLabel);

			// Scroll view
			scrollView = new ScrollView(ScrollViewMode.Vertical);
			scrollView.AddToClassList("terms-dialog__scroll-view");
			Add(scrollView);

			// Content label (inside scroll view)
			contentLabel = new Label();
			contentLabel.AddToClassList("terms-dialog__content");
			// Rich text is on, so tags in the terms asset are rendered rather than shown
			// literally.
			contentLabel.enableRichText = true;
			scrollView.Add(contentLabel);

			// OK button
			okButton = new Button(() => OnAccept?.Invoke())
			{
				text = "OK"
			};
			okButton.AddToClassList("terms-dialog__ok-button");
			Add(okButton);
		}

		/// <summary>
		/// Show terms dialog.
		/// </summary>
		/// <param name="title">Dialog title</param>
		/// <param name="content">Terms content</param>
		public void Show(string title, string content)
		{
			titleLabel.text = title;
			contentLabel.text = content;

			// Reset scroll position
			scrollView.scrollOffset = Vector2.zero;
		}

		/// <summary>
		/// Set dialog size.
		/// </summary>
		/// <param name="size">Dialog size (width, height)</param>
		public void SetSize(Vector2 size)
		{
			style.width = size.x;
			style.height = size.y;
		}

		/// <summary>
		/// Changes the OK button text.
		/// </summary>
		public void SetButtonText(string text)
		{
			okButton.text = text;
		}
	}
}
