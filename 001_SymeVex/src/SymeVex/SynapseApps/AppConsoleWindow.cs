/*
 * Displays the console history of one Synapse app instance in a UI Toolkit window and keeps it
 * current. Open records the instance and starts an asynchronous setup that waits for the UI
 * manager, creates the window, builds a Copy/Clear toolbar with a hidden stop banner above a
 * scrolling label, and only then subscribes. Subscribing first replays the instance's existing
 * entries, then appends each new one through the ConsoleEntryAdded event, while a state
 * subscription toggles the banner. OnDestroy removes both subscriptions.
 */
using System;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Per-app console log window. Shows every console entry the instance has
    /// received, with a banner that indicates whether the app is still running.
    /// </summary>
    public sealed class AppConsoleWindow : MonoBehaviour
    {
        private Window window;
        private ScrollView scrollView;
        private Label consoleText;
        private Label stoppedBanner;

        private SynapseAppInstance instance;
        private string windowId;
        private Action<AppConsoleEntry> consoleEntryHandler;
        private IDisposable stateSubscription;

        public void Open(SynapseAppInstance owner, string title)
        {
            instance = owner;
            // Keyed by instance id, so each instance gets its own window; instance 7 gives
            // "synapse-app-console-7".
            windowId = $"synapse-app-console-{owner.InstanceId}";
            // Fire-and-forget: Open returns before the window exists, so a Focus call made earlier
            // does nothing because window is still null.
            OpenAsync(title).Forget();
        }

        public void Focus()
        {
            window?.Show();
        }

        private async UniTaskVoid OpenAsync(string title)
        {
            // Window creation must wait until the UI manager has finished initializing.
            await UIManager.instance.WaitForInitialize;

            var (win, _, contentArea) = UIManager.instance.ShowEmptyWindow(
                $"Console - {title}",
                new Vector2(220, 160),
                new Vector2(560, 380),
                windowId, false, true, true, this);
            window = win;

            contentArea.style.flexDirection = FlexDirection.Column;
            contentArea.style.overflow = Overflow.Hidden;

            // The UI must exist before subscribing, since RenderConsoleEntry drops entries while
            // consoleText is null and the replayed history would be lost.
            BuildUi(contentArea);
            SubscribeInstance();
        }

        private void BuildUi(VisualElement contentArea)
        {
            var toolRow = new VisualElement();
            toolRow.style.flexDirection = FlexDirection.Row;
            toolRow.style.alignItems = Align.Center;
            toolRow.style.paddingLeft = 8;
            toolRow.style.paddingRight = 8;
            toolRow.style.paddingTop = 6;
            toolRow.style.paddingBottom = 6;
            contentArea.Add(toolRow);

            var copyButton = new Button(CopyConsoleText) { text = "Copy" };
            copyButton.style.marginRight = 6;
            toolRow.Add(copyButton);

            var clearButton = new Button(ClearView) { text = "Clear" };
            toolRow.Add(clearButton);

            stoppedBanner = new Label("App stopped.");
            stoppedBanner.style.marginLeft = 8;
            stoppedBanner.style.color = new Color(0.9f, 0.6f, 0.2f);
            stoppedBanner.style.display = DisplayStyle.None;
            toolRow.Add(stoppedBanner);

            scrollView = new ScrollView();
            scrollView.style.flexGrow = 1;
            contentArea.Add(scrollView);

            consoleText = new Label();
            consoleText.style.whiteSpace = WhiteSpace.Normal;
            consoleText.style.fontSize = 11;
            consoleText.style.paddingLeft = 8;
            consoleText.style.paddingRight = 8;
            consoleText.style.paddingBottom = 8;
            scrollView.Add(consoleText);
        }

        private void SubscribeInstance()
        {
            if (instance == null)
            {
                return;
            }

            foreach (var entry in instance.Console)
            {
                RenderConsoleEntry(entry);
            }

            // Kept in a field so OnDestroy can remove it; OnDestroy skips removal when setup never
            // reached this point.
            consoleEntryHandler = RenderConsoleEntry;
            instance.ConsoleEntryAdded += consoleEntryHandler;
            stateSubscription = instance.State.Subscribe(OnInstanceStateChanged);
        }

        private void OnInstanceStateChanged(SynapseAppState state)
        {
            if (stoppedBanner == null)
            {
                return;
            }

            // Any state other than Running, not just a stopped one, shows the banner.
            stoppedBanner.style.display = state == SynapseAppState.Running
                ? DisplayStyle.None
                : DisplayStyle.Flex;
        }

        private void RenderConsoleEntry(AppConsoleEntry entry)
        {
            if (consoleText == null || entry == null)
            {
                return;
            }

            var color = SeverityHex(entry.Severity);
            // Text only grows; a warn entry at 14:03:09 saying "ready" appends
            // "<color=#e0c341>[14:03:09] warn: ready</color>" plus a newline.
            consoleText.text += $"<color=#{color}>[{entry.Time:HH:mm:ss}] {entry.Severity}: {entry.Message}</color>\n";

            // Deferred to a later scheduler tick so the new text is laid out before scrolling to
            // the end.
            scrollView?.schedule.Execute(() =>
            {
                scrollView.scrollOffset = new Vector2(0, float.MaxValue);
            });
        }

        private static string SeverityHex(string severity)
        {
            switch (severity)
            {
                // Exact, case-sensitive match; any other severity, such as "Error", gets the
                // neutral grey.
                case "error":
                    return "ff6b6b";
                case "warn":
                    return "e0c341";
                default:
                    return "d8dbe0";
            }
        }

        private void CopyConsoleText()
        {
            // Copies the raw label text, rich-text color tags included.
            GUIUtility.systemCopyBuffer = consoleText?.text ?? "";
        }

        private void ClearView()
        {
            if (consoleText != null)
            {
                // Clears the view only; the instance's stored entries are untouched and new
                // entries keep appending.
                consoleText.text = "";
            }
        }

        private void OnDestroy()
        {
            if (instance != null && consoleEntryHandler != null)
            {
                instance.ConsoleEntryAdded -= consoleEntryHandler;
                consoleEntryHandler = null;
            }
            stateSubscription?.Dispose();
            stateSubscription = null;
        }
    }
}
