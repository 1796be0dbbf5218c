// Stand-in for Crosstales File Browser (Crosstales.FB.FileBrowser): no file dialog can open on this machine, so each
// dialog answers as if the user cancelled, unless an answer was queued beforehand.
// Stand-in hook (not Crosstales API): FileBrowser.NextAnswers holds the paths the next dialogs "choose", one per
// dialog, in order; an empty queue (or a null entry) is a cancelled dialog. As with the real asynchronous dialogs,
// the completion event is raised on the main thread at the browser's next Update.
using System;
using System.Collections.Generic;
using Crosstales.Common.Util;

namespace Crosstales.FB
{
    public partial class FileBrowser : Singleton<FileBrowser>
    {
        public delegate void OpenFilesComplete(bool selected, string singleFile, string[] files);
        public delegate void OpenFoldersComplete(bool selected, string singleFolder, string[] folders);
        public delegate void SaveFileComplete(bool selected, string file);

        public event OpenFilesComplete OnOpenFilesComplete;
        public event OpenFoldersComplete OnOpenFoldersComplete;
        public event SaveFileComplete OnSaveFileComplete;

        public static readonly Queue<string> NextAnswers = new Queue<string>();

        readonly Queue<Action> _completions = new Queue<Action>();

        public string CurrentOpenSingleFile { get; private set; } = "";
        public string CurrentOpenSingleFolder { get; private set; } = "";
        public string CurrentSaveFile { get; private set; } = "";

        static string TakeAnswer() => NextAnswers.Count > 0 ? NextAnswers.Dequeue() ?? "" : "";

        public void OpenSingleFileAsync(string title, string directory, string defaultName, params string[] extensions)
        {
            string path = TakeAnswer();
            _completions.Enqueue(() =>
            {
                CurrentOpenSingleFile = path;
                bool selected = path.Length > 0;
                OnOpenFilesComplete?.Invoke(selected, path, selected ? new[] { path } : Array.Empty<string>());
            });
        }

        public void OpenSingleFolderAsync(string title, string directory)
        {
            string path = TakeAnswer();
            _completions.Enqueue(() =>
            {
                CurrentOpenSingleFolder = path;
                bool selected = path.Length > 0;
                OnOpenFoldersComplete?.Invoke(selected, path, selected ? new[] { path } : Array.Empty<string>());
            });
        }

        public void SaveFileAsync(string title, string directory, string defaultName, params string[] extensions)
        {
            string path = TakeAnswer();
            _completions.Enqueue(() =>
            {
                CurrentSaveFile = path;
                OnSaveFileComplete?.Invoke(path.Length > 0, path);
            });
        }

        void Update()
        {
            for (int n = _completions.Count; n > 0; n--) _completions.Dequeue()();
        }
    }
}
