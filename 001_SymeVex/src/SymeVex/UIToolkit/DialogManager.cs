/*
 * Shows modal dialogs (yes/no, multiple choice and plain message) one at a time on a UIDocument,
 * and separately shows a full-screen loading overlay. Each ShowXxxAsync call waits its turn
 * through EnterDisplayQueue, then builds a DialogView and puts it in the shared ModalOverlay. It
 * awaits a completion source that the view's button events or a background click complete, and its
 * finally block opens its gate for the next caller. Loading calls go through static methods that
 * use the current instance and a show/hide depth counter.
 */
using System;
using Cysharp.Threading.Tasks;
using SymeVex.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    public class DialogManager : MonoBehaviour
    {
        static DialogManager instance;
        /// <summary>
        /// AddComponent runs Awake at once, so Initialize runs before instance is returned. A
        /// component created here has no serialized UIDocument, so Initialize stops at that check,
        /// and this instance's dialog methods return false, -1 or nothing.
        /// </summary>
        public static DialogManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("DialogManager");
                    instance = go.AddComponent<DialogManager>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        [SerializeField] private UIDocument uiDocument;
        [SerializeField] private StyleSheet modalStyleSheet;
        [SerializeField] private StyleSheet dialogStyleSheet;

        private ModalOverlay modalOverlay;
        private DialogView currentDialog;

        // 表示待ちの「ゲート」（UniTaskCompletionSource）。
        // ShowXxxAsync は、自分より前の表示が終わるまで await してから表示を始め、
        // 自分の表示が終わるとゲートを開け、次の表示へ譲る。
        // 前のゲートの取得と自分のゲートの登録は await より前に済ませること。
        // 先に await してしまうと、その間に別の要求が割り込み、
        // 同じゲートを共有して同時ダイアログになる。
        private UniTaskCompletionSource displayGate;

        // ---- ローディングオーバーレイ（全画面ブロック） ----
        VisualElement loadingOverlay;
        Label loadingLabel;
        /// <summary>
        /// Counts ShowLoading calls not yet matched by HideLoading; the overlay stays visible while
        /// this count is above zero.
        /// </summary>
        int loadingDepth;
        /// <summary>
        /// Holds the message without trailing dots or ellipsis, because both the dot animation and
        /// SetLoadingMessage append their own.
        /// </summary>
        string loadingBaseMessage = "Loading";

        /// <summary>
        /// The gate swap runs before the first await, so it happens during the call itself. For
        /// example, if A, B and C call in turn, A finds no gate and returns at once, B waits on A's
        /// gate and C waits on B's. When A's finally block completes its gate, B goes ahead. The
        /// caller must complete the returned gate, or every later dialog keeps waiting.
        /// </summary>
        async UniTask<UniTaskCompletionSource> EnterDisplayQueue()
        {
            UniTaskCompletionSource previous = displayGate;
            UniTaskCompletionSource mine = new UniTaskCompletionSource();
            displayGate = mine;
            if (previous != null)
            {
                await previous.Task;
            }
            return mine;
        }

        void Awake()
        {
            // A second manager destroys its own GameObject, so the first manager and its overlay
            // stay in use.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
            Initialize();
        }

        void Initialize()
        {
            if (uiDocument == null)
            {
                Debug.LogError("UIDocument is not assigned to DialogManager!");
                return;
            }

            // ルート要素を取得
            VisualElement root = uiDocument.rootVisualElement;

            // スタイルシートを手動で追加
            if (modalStyleSheet != null)
            {
                if (!root.styleSheets.Contains(modalStyleSheet))
                {
                    root.styleSheets.Add(modalStyleSheet);
                }
            }

            if (dialogStyleSheet != null)
            {
                if (!root.styleSheets.Contains(dialogStyleSheet))
                {
                    root.styleSheets.Add(dialogStyleSheet);
                }
            }

            // モーダルオーバーレイを作成（コードで追加）
            modalOverlay = new ModalOverlay();
            // The overlay is added once here and reused by every dialog; its constructor starts it
            // hidden.
            root.Add(modalOverlay);
        }

        public UniTask<bool> ShowYesNoAsync(string message, Vector2 size)
        {
            return ShowYesNoAsync(message, size, null);
        }

        // detail: メッセージとボタンの間に添える要素（リストなど）。
        public async UniTask<bool> ShowYesNoAsync(string message, Vector2 size, VisualElement detail)
        {
            // This check runs before queueing, so a failed call takes no place in the queue.
            if (modalOverlay == null)
            {
                Debug.LogError("ModalOverlay is not initialized!");
                return false;
            }

            // 自分の番になるまで待つ（先行する確認ダイアログが終わるまで）
            UniTaskCompletionSource gate = await EnterDisplayQueue();
            // The finally block opens the gate whether the dialog ends with an answer or an
            // exception.
            try
            {
                DialogView dialog = new DialogView();
                currentDialog = dialog;

                dialog.ShowYesNo(message);
                if (detail != null) dialog.SetDetail(detail);
                // Vector2.zero keeps the size from the style sheet; any other value sets the width
                // and height in pixels.
                if (size != Vector2.zero) dialog.SetSize(size);

                UniTaskCompletionSource<bool> tcs = new UniTaskCompletionSource<bool>();

                Action<bool> onResult = null;
                // The handler removes itself from the event, closes the overlay and completes the
                // task. Because it uses TrySetResult, a second call cannot change the result.
                onResult = (result) =>
                {
                    dialog.OnResult -= onResult;
                    modalOverlay.Close();
                    tcs.TrySetResult(result);
                };
                dialog.OnResult += onResult;

                // A background click answers No: the callback runs onResult(false), and
                // ModalOverlay then calls Close itself as well.
                modalOverlay.Show(dialog, true, () =>
                {
                    onResult(false);
                });

                return await tcs.Task;
            }
            finally
            {
                // 自分の判定が終わったので、次の表示へ譲る
                gate.TrySetResult();
            }
        }

        public async UniTask<int> ShowChoicesAsync(string message, Vector2 size, params string[] choices)
        {
            if (modalOverlay == null)
            {
                Debug.LogError("ModalOverlay is not initialized!");
                return -1;
            }

            // 自分の番になるまで待つ（先行する確認ダイアログが終わるまで）
            UniTaskCompletionSource gate = await EnterDisplayQueue();
            try
            {
                DialogView dialog = new DialogView();
                currentDialog = dialog;

                // The result is the clicked button's position in choices: with
                // {"Save","Discard","Cancel"}, clicking Discard gives 1.
                dialog.ShowChoices(message, choices);
                if (size != Vector2.zero) dialog.SetSize(size);

                UniTaskCompletionSource<int> tcs = new UniTaskCompletionSource<int>();

                Action<int> onChoice = null;
                onChoice = (result) =>
                {
                    dialog.OnChoice -= onChoice;
                    modalOverlay.Close();
                    tcs.TrySetResult(result);
                };
                dialog.OnChoice += onChoice;

                modalOverlay.Show(dialog, false); // 背景クリック無効（必ず選択を促す）

                return await tcs.Task;
            }
            finally
            {
                // 自分の判定が終わったので、次の表示へ譲る
                gate.TrySetResult();
            }
        }

        public async UniTask ShowMessageAsync(string message)
        {
            if (modalOverlay == null)
            {
                Debug.LogError("ModalOverlay is not initialized!");
                return;
            }

            // 自分の番になるまで待つ（先行する確認ダイアログが終わるまで）
            UniTaskCompletionSource gate = await EnterDisplayQueue();
            try
            {
                DialogView dialog = new DialogView();
                currentDialog = dialog;

                // Both the OK button's true and a background click only end the wait, because this
                // method passes no result on.
                dialog.ShowOK(message);

                UniTaskCompletionSource tcs = new UniTaskCompletionSource();

                Action<bool> onResult = null;
                onResult = (result) =>
                {
                    dialog.OnResult -= onResult;
                    modalOverlay.Close();
                    tcs.TrySetResult();
                };
                dialog.OnResult += onResult;

                modalOverlay.Show(dialog, true, () =>
                {
                    onResult(true);
                });

                await tcs.Task;
            }
            finally
            {
                // 自分の判定が終わったので、次の表示へ譲る
                gate.TrySetResult();
            }
        }

        // ================= ローディングオーバーレイ =================

        // 長い処理中に、全画面を操作不能にして表示する。
        // ダイアログキューを経由しないので、ユーザーの確認ダイアログとは独立している。
        // 入れ子は参照カウント方式（Show/Hide の対の数で表示を切り替え）。

        /// <summary>ローディングオーバーレイを表示（全画面ブロック）</summary>
        public static void ShowLoading(string message = "Loading")
        {
            // This uses the existing instance only and never creates one, unlike Instance; with no
            // instance the call does nothing.
            instance?.ShowLoadingImpl(message);
        }

        /// <summary>ローディング中の表示メッセージを更新</summary>
        public static void UpdateLoading(string message)
        {
            instance?.UpdateLoadingImpl(message);
        }

        /// <summary>ローディングオーバーレイを隠す</summary>
        public static void HideLoading()
        {
            instance?.HideLoadingImpl();
        }

        void ShowLoadingImpl(string message)
        {
            // The depth rises even when the overlay cannot be built, so each Show still needs its
            // own Hide. Every call replaces the message and moves the overlay to the front of the
            // root.
            loadingDepth++;
            EnsureLoadingOverlay();
            if (loadingOverlay == null) return;

            SetLoadingMessage(message);
            loadingOverlay.style.display = DisplayStyle.Flex;
            loadingOverlay.BringToFront();
        }

        void UpdateLoadingImpl(string message)
        {
            if (loadingDepth <= 0) return; // 表示中でなければ何もしない
            SetLoadingMessage(message);
        }

        void HideLoadingImpl()
        {
            // The count is clamped at zero. For example, Show, Show, Hide leaves depth 1 and the
            // overlay visible; a second Hide hides it, and a third leaves the count at 0.
            loadingDepth = Mathf.Max(0, loadingDepth - 1);
            if (loadingDepth == 0 && loadingOverlay != null)
            {
                loadingOverlay.style.display = DisplayStyle.None;
            }
        }

        void SetLoadingMessage(string message)
        {
            // Trailing ellipsis, dots and spaces are removed, so "Saving..." is stored as "Saving"
            // and the label shows "Saving…" until the next tick. A null or empty message falls
            // back to "Loading".
            loadingBaseMessage = string.IsNullOrEmpty(message) ? "Loading" : message.TrimEnd('…', '.', ' ');
            if (loadingLabel != null)
            {
                loadingLabel.text = loadingBaseMessage + "…";
            }
        }

        /// <summary>
        /// ローディングオーバーレイを初回表示時に生成する
        /// </summary>
        void EnsureLoadingOverlay()
        {
            // The overlay is built once and kept. If there is no UIDocument or root yet, this
            // returns, and a later Show tries again.
            if (loadingOverlay != null) return;
            if (uiDocument == null) return;
            VisualElement root = uiDocument.rootVisualElement;
            if (root == null) return;

            loadingOverlay = new VisualElement { name = "LoadingOverlay" };
            loadingOverlay.style.position = Position.Absolute;
            loadingOverlay.style.left = 0;
            loadingOverlay.style.top = 0;
            loadingOverlay.style.right = 0;
            loadingOverlay.style.bottom = 0;
            loadingOverlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
            loadingOverlay.style.alignItems = Align.Center;
            loadingOverlay.style.justifyContent = Justify.Center;
            // 背後を操作不能にする
            loadingOverlay.pickingMode = PickingMode.Position;

            loadingLabel = new Label("Loading…");
            loadingLabel.style.color = Color.white;
            loadingLabel.style.fontSize = 22;
            loadingLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            loadingOverlay.Add(loadingLabel);

            // 末尾のドットを 0〜3 個で繰り返し増やし、処理中であることを示す
            int dots = 0;
            // Every 400 ms the text becomes the base message plus 0 to 3 dots, replacing the "…"
            // ending. The dots count lives in the closure between ticks, and loadingBaseMessage is
            // read at each tick, so UpdateLoading takes effect on the next one.
            loadingLabel.schedule.Execute(() =>
            {
                dots = (dots + 1) % 4; // 0→1→2→3→0
                loadingLabel.text = loadingBaseMessage + new string('.', dots);
            }).Every(400);

            // The overlay is hidden here and stays hidden until ShowLoadingImpl sets its display
            // to Flex.
            root.Add(loadingOverlay);
            loadingOverlay.style.display = DisplayStyle.None;
        }
    }
}
