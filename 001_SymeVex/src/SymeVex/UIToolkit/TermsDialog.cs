using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	/// <summary>
	/// Terms dialog for First Run.
	/// Scalable by simply setting title and size.
	/// </summary>
	public class TermsDialog : MonoBehaviour
	{
		[Header("UI Toolkit")]
		[SerializeField] private UIDocument uiDocument;
		[SerializeField] private StyleSheet modalStyleSheet;
		[SerializeField] private StyleSheet termsDialogStyleSheet;

		[Header("Terms Text")]
		[SerializeField] private TextAsset termsTextAsset;

		[Header("Dialog Settings")]
		[SerializeField] private string title = "Information";
		[SerializeField] private Vector2 size = new Vector2(500, 400);

		private ModalOverlay modalOverlay;
		private TermsDialogView dialogView;

		/// <summary>
		/// Initialize runs in OnEnable so the overlay exists before any Start or UnityEvent calls
		/// ShowAsync, and after the document's enable step has built its root.
		/// </summary>
		private void OnEnable()
		{
			Initialize();
		}

		private void Initialize()
		{
			if (uiDocument == null)
			{
				Debug.LogError("UIDocument is not assigned!");
				return;
			}

			var root = uiDocument.rootVisualElement;
			if (root == null)
			{
				Debug.LogError("UIDocument root is not available!");
				return;
			}

			// Add StyleSheets
			if (modalStyleSheet != null)
			{
				// Checking Contains avoids adding the same sheet twice when several components
				// share one UIDocument root.
				if (!root.styleSheets.Contains(modalStyleSheet))
				{
					root.styleSheets.Add(modalStyleSheet);
				}
			}

			if (termsDialogStyleSheet != null)
			{
				if (!root.styleSheets.Contains(termsDialogStyleSheet))
				{
					root.styleSheets.Add(termsDialogStyleSheet);
				}
			}

			// ModalOverlay setup
			modalOverlay?.RemoveFromHierarchy();
			modalOverlay = new ModalOverlay();
			root.Add(modalOverlay);
		}

		/// <summary>
		/// Completes only when the user accepts, either through OK or the backdrop. If setup failed
		/// it logs and returns at once, so callers awaiting it continue without the dialog having
		/// been shown.
		/// </summary>
		public async UniTask ShowAsync()
		{
			if (modalOverlay == null)
			{
				Debug.LogError("ModalOverlay is not initialized!");
				return;
			}

			if (termsTextAsset == null)
			{
				Debug.LogError("TextAsset is not assigned!");
				return;
			}

			// 1. Setup dialog content (with initial size)
			dialogView = new TermsDialogView();
			dialogView.Show(title, termsTextAsset.text);
			// A zero size means keep the size given by the stylesheet.
			if (size != Vector2.zero)
			{
				dialogView.SetSize(size);
			}

			// 2. Create TCS for event waiting
			var tcs = new UniTaskCompletionSource();

			// 3. Register event handler
			System.Action onAcceptHandler = null;
			// The handler unsubscribes itself so a second OK press cannot close the overlay again;
			// TrySetResult also tolerates a second call.
			onAcceptHandler = () =>
			{
				dialogView.OnAccept -= onAcceptHandler;
				modalOverlay.Close();
				tcs.TrySetResult();
			};

			// The same handler is passed to the overlay as its backdrop action, so dismissing by
			// the backdrop counts as accepting.
			dialogView.OnAccept += onAcceptHandler;

			// 4. Show modal (with backdrop close handler)
			modalOverlay.Show(dialogView, true, onAcceptHandler);

			// 5. Wait for event
			await tcs.Task;
		}

		/// <summary>
		/// Synchronous version (for UnityEvent)
		/// </summary>
		public async void Show()
		{
			// async void lets a UnityEvent call this; exceptions from ShowAsync are not returned
			// to the caller.
			await ShowAsync();
		}
	}
}
