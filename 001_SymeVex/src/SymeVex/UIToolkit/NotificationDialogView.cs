/*
 * Builds a notification dialog as a UI Toolkit element: an inner container holds a title label, a
 * message label and a button row. Show fills the labels from the caller's text, and ShowEmpty
 * fills them with fixed strings passed through Loc.T. Both clear the button row first and then
 * rebuild it, so repeated calls never stack buttons. The buttons only raise OnClose or OnOpenUrl,
 * so hiding the dialog or opening a link is left to whoever subscribes. SetSize sizes the inner
 * container rather than the view itself.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	public class NotificationDialogView : VisualElement
	{
		public event Action OnClose;
		public event Action OnOpenUrl;

		private VisualElement dialogContainer;
		private Label titleLabel;
		private Label messageLabel;
		private VisualElement buttonContainer;

		/// <summary>
		/// Lets the element be declared in UXML; it adds no attributes beyond the base
		/// VisualElement traits.
		/// </summary>
		public new class UxmlFactory : UxmlFactory<NotificationDialogView, VisualElement.UxmlTraits>
		{
		}

		public NotificationDialogView()
		{
			this.AddToClassList("notification-dialog-view");

			dialogContainer = new VisualElement();
			dialogContainer.AddToClassList("notification-dialog-container");
			Add(dialogContainer);

			titleLabel = new Label();
			titleLabel.AddToClassList("notification-dialog-title");
			dialogContainer.Add(titleLabel);

			messageLabel = new Label();
			messageLabel.AddToClassList("notification-dialog-message");
			dialogContainer.Add(messageLabel);

			buttonContainer = new VisualElement();
			buttonContainer.AddToClassList("notification-dialog-button-container");
			dialogContainer.Add(buttonContainer);
		}

		/// <summary>
		/// Show an announcement in the dialog. When a URL is provided, two buttons
		/// (View details / Close) are rendered; otherwise only a Close button.
		/// </summary>
		public void Show(string title, string message, bool hasUrl)
		{
			titleLabel.text = title;
			messageLabel.text = message;

			// Clearing first drops the buttons, and their click lambdas, left by any earlier Show
			// or ShowEmpty call.
			buttonContainer.Clear();

			if (hasUrl)
			{
				var closeButton = new Button(() => OnClose?.Invoke()) { text = Loc.T("Close") };
				closeButton.AddToClassList("notification-dialog-button");
				closeButton.AddToClassList("notification-dialog-button-close");

				var openButton = new Button(() => OnOpenUrl?.Invoke()) { text = Loc.T("View details") };
				openButton.AddToClassList("notification-dialog-button");
				openButton.AddToClassList("notification-dialog-button-url");

				// Close is added before View details, so it comes first in the row's layout order.
				buttonContainer.Add(closeButton);
				buttonContainer.Add(openButton);
			}
			else
			{
				var closeButton = new Button(() => OnClose?.Invoke()) { text = Loc.T("Close") };
				closeButton.AddToClassList("notification-dialog-button");
				closeButton.AddToClassList("notification-dialog-button-close");

				buttonContainer.Add(closeButton);
			}
		}

		/// <summary>
		/// Show the "no notifications" state.
		/// </summary>
		public void ShowEmpty()
		{
			titleLabel.text = Loc.T("Announcements");
			messageLabel.text = Loc.T("No announcements right now.");

			buttonContainer.Clear();
			var closeButton = new Button(() => OnClose?.Invoke()) { text = Loc.T("Close") };
			closeButton.AddToClassList("notification-dialog-button");
			closeButton.AddToClassList("notification-dialog-button-close");

			buttonContainer.Add(closeButton);
		}

		public void SetSize(Vector2 size)
		{
			dialogContainer.style.width = size.x;
			dialogContainer.style.height = size.y;
		}
	}
}
