/*
 * Fetches a single notification from a web API and shows it in a modal dialog. The first instance
 * persists across scenes, adds its stylesheets and a ModalOverlay to the UIDocument, and checks on
 * Start. A notification is shown automatically only if it is active and its date string sorts
 * after the date last marked as read. Closing the dialog by any route stores that date in
 * PlayerPrefs. Fetched data is cached in CachedNotification and reused by later dialogs.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
	/// <summary>
	/// 通知データを表すクラス
	/// </summary>
	[Serializable]
	public class NotificationData
	{
		public bool active;
		/// <summary>
		/// Compared as a plain string against the stored value, so newer notifications must have
		/// date strings that sort later.
		/// </summary>
		public string date;
		public string title;
		public string message;
		public string url;
	}

	/// <summary>
	/// 通知システム全体を管理するマネージャー（新UI Toolkit対応版）
	/// </summary>
	public class NotificationManager : MonoBehaviour
	{
		/// <summary>
		/// The first instance wins; any later copy destroys its GameObject in Awake.
		/// </summary>
		public static NotificationManager Instance { get; private set; }

		[Header("UI Toolkit References")]
		[SerializeField] private UIDocument uiDocument;
		[SerializeField] private StyleSheet modalStyleSheet;
		[SerializeField] private StyleSheet notificationDialogStyleSheet;

		// API settings
		private const string API_URL = "https://api.notifications.example/api/notification";
		/// <summary>
		/// PlayerPrefs key holding the date string of the last notification marked as read.
		/// </summary>
		private const string LAST_CHECKED_KEY = "SymeVex_Notification_LastChecked";

		// Runtime state
		public NotificationData CachedNotification { get; private set; }
		/// <summary>
		/// Set true by CheckOnStartup and cleared by MarkAsRead and DebugClearReadState.
		/// </summary>
		public bool HasNewNotification { get; private set; }

		// UI elements
		private ModalOverlay modalOverlay;
		private NotificationDialogView currentDialog;

		public event Action<NotificationData> OnNewNotification;

		private void Awake()
		{
			if (Instance != null && Instance != this)
			{
				Destroy(gameObject);
				return;
			}

			Instance = this;
			DontDestroyOnLoad(gameObject);

			Initialize();
		}

		/// <summary>
		/// システムの初期化
		/// </summary>
		private void Initialize()
		{
			if (uiDocument == null)
			{
				Debug.LogError("[NotificationManager] UIDocument is not assigned!");
				return;
			}

			// StyleSheetを追加
			var root = uiDocument.rootVisualElement;
			if (modalStyleSheet != null)
			{
				// The Contains checks stop a stylesheet from being added twice to the root.
				if (!root.styleSheets.Contains(modalStyleSheet))
				{
					root.styleSheets.Add(modalStyleSheet);
				}
			}
			if (notificationDialogStyleSheet != null)
			{
				if (!root.styleSheets.Contains(notificationDialogStyleSheet))
				{
					root.styleSheets.Add(notificationDialogStyleSheet);
				}
			}

			// ModalOverlayを作成して追加
			modalOverlay = new ModalOverlay();
			root.Add(modalOverlay);
		}

		private async void Start()
		{
			await Instance.CheckOnStartup();
		}

		public async void OnNotificationButtonClicked()
		{
			await Instance.ShowDialogAsync();
		}
		/// <summary>
		/// 起動時の通知チェック
		/// </summary>
		public async UniTask CheckOnStartup()
		{
			var data = await FetchNotification();

			// A failed fetch returns null, so nothing is shown at startup.
			if (data == null || !data.active)
			{
				return;
			}

			var lastChecked = PlayerPrefs.GetString(LAST_CHECKED_KEY, "");

			// With no stored date, any active notification counts as new.
			if (string.IsNullOrEmpty(lastChecked) || string.Compare(data.date, lastChecked) > 0)
			{
				HasNewNotification = true;
				Debug.Log($"[NotificationManager] New notification: {data.title}");
				await ShowDialogAsync();
			}
		}

		/// <summary>
		/// 通知ダイアログを表示（手動オープン用）
		/// </summary>
		public async UniTask ShowDialogAsync()
		{
			if (modalOverlay == null)
			{
				Debug.LogError("[NotificationManager] ModalOverlay is not initialized!");
				return;
			}

			// Fetches only when nothing is cached yet; a null result leads to the empty dialog
			// below.
			var data = CachedNotification ?? await FetchNotification();

			// ダイアログを作成
			currentDialog = new NotificationDialogView();

			if (data == null || !data.active)
			{
				currentDialog.ShowEmpty();
			}
			else
			{
				var hasUrl = !string.IsNullOrEmpty(data.url);
				currentDialog.Show(data.title, data.message, hasUrl);
			}

			// サイズを設定
			currentDialog.SetSize(new Vector2(400f, 200f));

			// 完了を待つための Promise
			var tcs = new UniTaskCompletionSource();

			// イベントハンドラ
			void OnClose()
			{
				// Unsubscribing both handlers keeps a later event from this dialog from closing
				// the overlay or resolving the task again.
				currentDialog.OnClose -= OnClose;
				currentDialog.OnOpenUrl -= OnOpenUrl;
				modalOverlay.Close();
				// Runs on every close, including the empty dialog; it does nothing while no
				// notification with a date is cached.
				MarkAsRead();
				tcs.TrySetResult();
			}

			void OnOpenUrl()
			{
				if (data != null && !string.IsNullOrEmpty(data.url))
				{
					Application.OpenURL(data.url);
				}
				OnClose();
			}

			currentDialog.OnClose += OnClose;
			currentDialog.OnOpenUrl += OnOpenUrl;

			// モーダルを表示
			modalOverlay.Show(currentDialog, true, OnClose);

			// ユーザーが閉じるまで待機
			await tcs.Task;
		}

		/// <summary>
		/// 通知を既読としてマーク
		/// </summary>
		public void MarkAsRead()
		{
			// Requires a cached notification with a date; otherwise neither the stored state nor
			// the flag changes.
			if (CachedNotification != null && !string.IsNullOrEmpty(CachedNotification.date))
			{
				PlayerPrefs.SetString(LAST_CHECKED_KEY, CachedNotification.date);
				PlayerPrefs.Save();
				HasNewNotification = false;
				Debug.Log($"[NotificationManager] Marked as read: {CachedNotification.date}");
			}
		}

		/// <summary>
		/// APIから通知を取得
		/// </summary>
		private async UniTask<NotificationData> FetchNotification()
		{
			try
			{
				using var request = UnityWebRequest.Get(API_URL);
				// Timeout is in seconds.
				request.timeout = 5; // 5秒でタイムアウト

				await request.SendWebRequest();

				// On a non-success result, CachedNotification keeps its previous value.
				if (request.result != UnityWebRequest.Result.Success)
				{
					Debug.LogWarning($"[NotificationManager] Network error: {request.error}");
					return null;
				}

				var json = request.downloadHandler.text;
				// Cached even when active is false, so later dialogs reuse it without fetching
				// again.
				CachedNotification = JsonUtility.FromJson<NotificationData>(json);

				return CachedNotification;
			}
			catch (Exception ex)
			{
				Debug.LogWarning($"[NotificationManager] Failed: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// デバッグ: 既読状態をクリア
		/// </summary>
		[ContextMenu("Debug/Clear Read State")]
		public void DebugClearReadState()
		{
			PlayerPrefs.DeleteKey(LAST_CHECKED_KEY);
			PlayerPrefs.Save();
			HasNewNotification = false;
			Debug.Log("[NotificationManager] Read state cleared");
		}

		/// <summary>
		/// デバッグ: ダイアログを強制表示
		/// </summary>
		[ContextMenu("Debug/Show Dialog")]
		public async void DebugShowDialog()
		{
			await ShowDialogAsync();
		}
	}
}
