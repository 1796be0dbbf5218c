/*
 * Opens the platform's file browser on a folder, or with a file selected, using explorer.exe on
 * Windows, open on macOS and xdg-open on any other platform. Both methods return false and log the
 * reason when the input is missing or the process fails to launch.
 */
using System.Diagnostics;
using System.IO;
using Debug = UnityEngine.Debug;

namespace SymeVex.Utility{
    //OSごとのファイルブラウザ起動
    public static class OsFileBrowser{
        //フォルダをファイルブラウザで開く。フォルダが無ければfalse
        public static bool RevealFolder(string folderPath){
            if(string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)){
                Debug.LogWarning("[OsFileBrowser] フォルダが存在しない: " + folderPath);
                return false;
            }

            // Paths are made absolute and wrapped in quotes so that relative paths and spaces
            // survive the command line.
            string fullPath = Path.GetFullPath(folderPath);

            if(IsWindows){
                return Start("explorer.exe", "\"" + ToWindowsPath(fullPath) + "\"");
            }else if(IsMac){
                return Start("open", "\"" + fullPath + "\"");
            }
            return Start("xdg-open", "\"" + fullPath + "\"");
        }

        //ファイルを選択した状態でファイルブラウザを開く。ファイルが無ければ親フォルダを開く
        public static bool RevealFile(string filePath){
            if(string.IsNullOrEmpty(filePath)){
                Debug.LogWarning("[OsFileBrowser] ファイルパスが空");
                return false;
            }

            string fullPath = Path.GetFullPath(filePath);

            // A missing file falls back to its parent folder, which in turn returns false if that
            // folder is missing too.
            if(!File.Exists(fullPath)){
                Debug.LogWarning("[OsFileBrowser] ファイルが存在しないので親フォルダを開く: " + fullPath);
            return RevealFolder(Path.GetDirectoryName(fullPath));
            }

            if(IsWindows){
                // The /select, form opens explorer with the file highlighted; open -R does the
                // same on macOS.
                return Start("explorer.exe", "/select,\"" + ToWindowsPath(fullPath) + "\"");
            }else if(IsMac){
                return Start("open", "-R \"" + fullPath + "\"");
            }

            // Linux（nautilus/dolphinなど）は「対象を選択した状態で表示」の標準手段がないので親フォルダを開く
            return RevealFolder(Path.GetDirectoryName(fullPath));
        }

        static string ToWindowsPath(string path){
            // Converts forward slashes so that explorer.exe is given a backslash path.
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// Editor and player both count, so behaviour is the same when running inside the editor.
        /// </summary>
        static bool IsWindows{
            get{
                return UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor;
            }
        }

        static bool IsMac{
            get{
                return UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor;
            }
        }

        static bool Start(string fileName, string arguments){
            try{
                // True only means the process started; whether the browser actually showed the
                // item is not checked.
                Process.Start(fileName, arguments);
                return true;
            }catch(System.Exception exception){
                Debug.LogError($"[OsFileBrowser] ファイラの起動に失敗 ({fileName} {arguments}): {exception}");
                return false;
            }
        }
    }
}
