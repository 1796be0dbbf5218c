/*
 * Copies the sample videos bundled under StreamingAssets into the installed samples folder, and
 * remembers every file name it copied or found already there in PlayerPrefs, so a sample the user
 * deleted is not brought back by CopyNewSamples. Both public copy calls go through Copy. Copy
 * loads the remembered names, copies each bundled file whose destination does not exist yet, and
 * saves the updated name set once at the end. ReinstallSamples ignores the remembered names but
 * still never overwrites an existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// 同梱のサンプル動画を永続データのフォルダへコピーする。
    /// コピー済みの名前は PlayerPrefs に控え、利用者が消したり置き換えたりしても
    /// 起動のたびに戻さない。コピー先に同じ名前のファイルがあれば中身は触らない。
    /// </summary>
    public static class SampleVideoLibrary
    {
        /// <summary>
        /// Remembered names are stored under this key as one string, joined with the newline
        /// separator.
        /// </summary>
        const string SeededNamesKey = "Samples_SeededNames";
        const char NameSeparator = '\n';

        /// <summary>コピー先のフォルダ。</summary>
        public static string InstalledFolder => ContentPathManager.sampleVideosFolder;

        /// <summary>コピー先フォルダの名前。同梱側も同じ名前のフォルダを使う。</summary>
        public static string FolderName => Path.GetFileName(InstalledFolder);

        /// <summary>同梱のサンプル動画フォルダ（StreamingAssets の下）。</summary>
        public static string BundledFolder => Path.Combine(Application.streamingAssetsPath, FolderName);

        /// <summary>
        /// まだコピーしていないサンプルだけコピーし、コピーしたファイルのパスを返す。
        /// </summary>
        public static List<string> CopyNewSamples() => Copy(skipAlreadySeeded: true);

        /// <summary>
        /// 控えを無視してもう一度コピーする。消されたサンプルは戻るが、
        /// 同じ名前のファイルがあれば上書きしない。
        /// </summary>
        public static List<string> ReinstallSamples() => Copy(skipAlreadySeeded: false);

        /// <summary>パスがコピー先フォルダの下にあるかどうか</summary>
        public static bool IsInstalledSample(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return false;
            var folder = InstalledFolder;
            if (string.IsNullOrEmpty(folder)) return false;
            // Both sides have backslashes turned into forward slashes and are compared ignoring
            // case; example: folder C:\Data\Samples matches c:/data/samples/a.mp4.
            return filePath.Replace('\\', '/').StartsWith(folder.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        static List<string> Copy(bool skipAlreadySeeded)
        {
            var copied = new List<string>();
            var bundledFolder = BundledFolder;
            // Without a bundled folder the method returns an empty list and leaves the remembered
            // names untouched.
            if (!Directory.Exists(bundledFolder))
            {
                Debug.LogWarning($"[SampleVideo] 同梱サンプルのフォルダがありません: {bundledFolder}");
                return copied;
            }

            Directory.CreateDirectory(InstalledFolder);
            var seededNames = LoadSeededNames();

            foreach (var path in Directory.GetFiles(bundledFolder))
            {
                var fileName = Path.GetFileName(path);
                // Unity .meta files and names starting with a dot are never copied or remembered.
                if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith(".")) continue;
                if (skipAlreadySeeded && seededNames.Contains(fileName)) continue;

                var dest = Path.Combine(InstalledFolder, fileName);
                // 同じ名前が既にあるなら中身を触らない（入れ替わりを守る）。
                // コピー済みの控えだけ保つ
                if (File.Exists(dest)) { seededNames.Add(fileName); continue; }

                try
                {
                    // File.Copy without overwrite, so a file appearing between the check and the
                    // copy raises IOException and is only logged.
                    File.Copy(path, dest);
                }
                catch (IOException exception)
                {
                    Debug.LogError($"[SampleVideo] コピーに失敗: {fileName}\n{exception}");
                    // A failed file is not remembered, so the next CopyNewSamples tries it again.
                    continue;
                }
                catch (UnauthorizedAccessException exception)
                {
                    Debug.LogError($"[SampleVideo] コピー先に書き込めません: {dest}\n{exception}");
                    continue;
                }
                copied.Add(dest);
                seededNames.Add(fileName);
            }
            // Saved once after the loop, including names that were skipped because the file
            // already existed.
            SaveSeededNames(seededNames);
            return copied;
        }

        static HashSet<string> LoadSeededNames()
        {
            // ファイル名は OS によって大文字小文字の扱いが違う。比較だけ無視にして、
            // 保存する名前の綴りは触らない
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stored = PlayerPrefs.GetString(SeededNamesKey, string.Empty);
            if (string.IsNullOrEmpty(stored)) return result;
            foreach (var name in stored.Split(NameSeparator))
            {
                // Empty pieces from the split are dropped.
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
            return result;
        }

        static void SaveSeededNames(HashSet<string> names)
        {
            PlayerPrefs.SetString(SeededNamesKey, string.Join(NameSeparator.ToString(), names));
            // Writes the preferences to storage now rather than waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }
    }
}
