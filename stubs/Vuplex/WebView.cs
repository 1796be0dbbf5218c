// Stand-in for Vuplex 3D WebView (Vuplex.WebView): a plain browser. No page is fetched or rendered and no script
// runs; the web view keeps what the program loads, runs and posts, and raises its events as a browser would.
// Stand-in hooks (not Vuplex API): StandInWebView.EmitMessage(message) hands a message to the program as a page
// would post it (window.vuplex.postMessage); StandInWebView.Url / Html / ExecutedScripts / PostedMessages /
// AudioMuted / Width / Height read back what the program did. CanvasWebViewPrefab.Update delivers the load
// events and script results, one frame after the call, as the browser's callbacks would arrive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public partial class EventArgs<T> : EventArgs
    {
        public readonly T Value;
        public EventArgs(T value) { Value = value; }
    }

    public enum ConsoleMessageLevel { Error, Log, Warning }

    public partial class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageLevel Level { get; }
        public string Message { get; }
        public string Source { get; }
        public int Line { get; }
        public ConsoleMessageEventArgs(ConsoleMessageLevel level, string message, string source, int line)
        {
            Level = level; Message = message; Source = source; Line = line;
        }
    }

    public enum ProgressChangeType { Failed, Finished, Started, Updated }

    public partial class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangeType Type { get; }
        public float Progress { get; }
        public ProgressChangedEventArgs(ProgressChangeType type, float progress) { Type = type; Progress = progress; }
    }

    public partial class LoadFailedEventArgs : EventArgs
    {
        public string NativeErrorCode { get; }
        public string Url { get; }
        public LoadFailedEventArgs(string url, string nativeErrorCode) { Url = url; NativeErrorCode = nativeErrorCode; }
    }

    [Flags]
    public enum KeyModifier { None = 0, Shift = 1, Control = 2, Alt = 4, Meta = 8 }

    public partial interface IWebView
    {
        event EventHandler<EventArgs<string>> MessageEmitted;
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessageLogged;
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        event EventHandler<LoadFailedEventArgs> LoadFailed;
        bool IsDisposed { get; }
        string Url { get; }
        List<string> PageLoadScripts { get; }
        void LoadUrl(string url);
        void LoadHtml(string html);
        void Reload();
        void GoBack();
        void GoForward();
        void ExecuteJavaScript(string javaScript, Action<string> callback = null);
        void PostMessage(string message);
        void Click(Vector2 point, bool preventStealingFocus = false);
        void Scroll(Vector2 scrollDelta, Vector2 point);
        void HandleKeyboardInput(string key);
        void SendKey(string key);
        void Resize(int width, int height);
        void Dispose();
    }

    public partial interface IWithPointerDownAndUp
    {
        void PointerDown(Vector2 point);
        void PointerUp(Vector2 point);
    }

    public partial interface IWithMovablePointer
    {
        void MovePointer(Vector2 point, bool pointerLeave = false);
    }

    public partial interface IWithKeyDownAndUp
    {
        void KeyDown(string key, KeyModifier modifiers);
        void KeyUp(string key, KeyModifier modifiers);
    }

    public partial interface IWithMutableAudio
    {
        void SetAudioMuted(bool muted);
    }

    public static partial class Web
    {
        public static bool CameraAndMicrophoneEnabled { get; private set; }
        public static void SetCameraAndMicrophoneEnabled(bool enabled) => CameraAndMicrophoneEnabled = enabled;
    }

    /// <summary>The stand-in's web view: records what it is given; nothing is drawn or executed.</summary>
    public partial class StandInWebView : IWebView, IWithPointerDownAndUp, IWithMovablePointer, IWithKeyDownAndUp, IWithMutableAudio
    {
        public event EventHandler<EventArgs<string>> MessageEmitted;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessageLogged;
        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        public event EventHandler<LoadFailedEventArgs> LoadFailed;

        readonly Queue<Action> _pending = new Queue<Action>();
        readonly List<string> _history = new List<string>();
        int _historyIndex = -1;

        public bool IsDisposed { get; private set; }
        public string Url { get; private set; } = "about:blank";
        public string Html { get; private set; }
        public List<string> PageLoadScripts { get; } = new List<string>();
        public List<string> ExecutedScripts { get; } = new List<string>();
        public List<string> PostedMessages { get; } = new List<string>();
        public bool AudioMuted { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>Stand-in hook: the page posts a message (window.vuplex.postMessage).</summary>
        public void EmitMessage(string message)
        {
            if (!IsDisposed) MessageEmitted?.Invoke(this, new EventArgs<string>(message));
        }

        /// <summary>Stand-in hook: the page writes to its console.</summary>
        public void EmitConsoleMessage(ConsoleMessageLevel level, string message, string source = "", int line = 0)
        {
            if (!IsDisposed) ConsoleMessageLogged?.Invoke(this, new ConsoleMessageEventArgs(level, message, source, line));
        }

        public void LoadUrl(string url)
        {
            if (IsDisposed) return;
            if (_historyIndex + 1 < _history.Count) _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(url);
            _historyIndex = _history.Count - 1;
            Navigate(url, null);
        }

        public void LoadHtml(string html)
        {
            if (IsDisposed) return;
            Navigate("about:blank", html ?? "");
        }

        public void Reload()
        {
            if (!IsDisposed) Navigate(Url, Html);
        }

        public void GoBack()
        {
            if (IsDisposed || _historyIndex <= 0) return;
            Navigate(_history[--_historyIndex], null);
        }

        public void GoForward()
        {
            if (IsDisposed || _historyIndex + 1 >= _history.Count) return;
            Navigate(_history[++_historyIndex], null);
        }

        // A page from a missing local file fails to load; any other navigation completes (nothing is fetched).
        void Navigate(string url, string html)
        {
            Url = url;
            Html = html;
            _pending.Enqueue(() =>
            {
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0));
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && !File.Exists(new Uri(url).LocalPath))
                {
                    LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Failed, 1));
                    LoadFailed?.Invoke(this, new LoadFailedEventArgs(url, "ERR_FILE_NOT_FOUND"));
                    return;
                }
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Finished, 1));
            });
        }

        // No script engine: the script is kept and its result is undefined (an empty string).
        public void ExecuteJavaScript(string javaScript, Action<string> callback = null)
        {
            if (IsDisposed) return;
            ExecutedScripts.Add(javaScript);
            if (callback != null) _pending.Enqueue(() => callback(""));
        }

        public void PostMessage(string message)
        {
            if (!IsDisposed) PostedMessages.Add(message);
        }

        /// <summary>
        /// These input methods have empty bodies here, so clicks, scrolls, pointer moves and key
        /// input reach no page and raise nothing. In Vuplex they deliver the input to the page.
        /// </summary>
        public void Click(Vector2 point, bool preventStealingFocus = false) { }
        public void Scroll(Vector2 scrollDelta, Vector2 point) { }
        public void PointerDown(Vector2 point) { }
        public void PointerUp(Vector2 point) { }
        public void MovePointer(Vector2 point, bool pointerLeave = false) { }
        public void HandleKeyboardInput(string key) { }
        public void SendKey(string key) { }
        public void KeyDown(string key, KeyModifier modifiers) { }
        public void KeyUp(string key, KeyModifier modifiers) { }
        public void SetAudioMuted(bool muted) => AudioMuted = muted;

        /// <summary>
        /// This only records the size. Vuplex resizes the page and the texture it renders into.
        /// </summary>
        public void Resize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void Dispose()
        {
            IsDisposed = true;
            _pending.Clear();
        }

        internal void DeliverPending()
        {
            for (int n = _pending.Count; n > 0 && !IsDisposed; n--) _pending.Dequeue()();
        }
    }

    public partial class CanvasWebViewPrefab : MonoBehaviour
    {
        readonly TaskCompletionSource<bool> _initialized = new TaskCompletionSource<bool>();
        StandInWebView _webView;

        public IWebView WebView => _webView;
        public bool KeyboardEnabled { get; set; } = true;
        public float Resolution { get; set; } = 1;
        public bool LogConsoleMessages { get; set; }

        public static CanvasWebViewPrefab Instantiate()
        {
            var go = new GameObject("CanvasWebViewPrefab", typeof(RectTransform));
            return go.AddComponent<CanvasWebViewPrefab>();
        }

        public Task WaitUntilInitialized() => _initialized.Task;

        void Awake()
        {
            _webView = new StandInWebView();
            _webView.ConsoleMessageLogged += (_, e) => { if (LogConsoleMessages) Debug.Log("[Web Console] " + e.Message); };
            _initialized.TrySetResult(true);
        }

        void Update() => _webView?.DeliverPending();

        public void Destroy()
        {
            _webView?.Dispose();
            Destroy(gameObject);
        }

        void OnDestroy() => _webView?.Dispose();
    }
}
