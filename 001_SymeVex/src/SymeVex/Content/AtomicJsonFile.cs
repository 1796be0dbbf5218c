/*
 * Writes JSON text to a temporary file beside the destination and then swaps it into place. If the
 * swap throws, it retries the same swap once, and if that also throws it deletes the destination
 * and moves the temp file in.
 */
using System;
using System.IO;
using UnityEngine;

namespace SymeVex.Content
{
    /// <summary>
    /// JSONファイルのアトミック書き込み。
    /// 中間一時ファイルへ書き、差し替え/入れ替えで宛先を原子的に確定する。
    /// </summary>
    public static class AtomicJsonFile
    {
        /// <summary>テキストを中間一時へ書いてから差し替えで確定。</summary>
        public static void Write(string path, string json)
        {
            // The temp file sits in the same directory as the target, so File.Replace and
            // File.Move work within one folder; for example "a.json" becomes "a.json.<32 hex
            // digits>.tmp".
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, json);
            ReplaceWithTemp(tmp, path);
        }

        /// <summary>すでに中間へ書済みの一時ファイルを差し替えで確定。</summary>
        public static void ReplaceWithTemp(string tmpPath, string path)
        {
            try
            {
                // File.Move throws when the destination exists, so an existing target goes through
                // File.Replace, with no backup file kept.
                if (File.Exists(path))
                    File.Replace(tmpPath, path, null);
                else
                    File.Move(tmpPath, path);
            }
            catch (SystemException replaceException)
            {
                Debug.LogWarning($"[AtomicJsonFile] 差し替え失敗、宛先を保持して再試行: {path} {replaceException}");
                try
                {
                    if (File.Exists(path))
                        File.Replace(tmpPath, path, null);
                    else
                        File.Move(tmpPath, path);
                }
                catch (SystemException retryException)
                {
                    // In this last step the destination does not exist between the Delete and the
                    // Move.
                    Debug.LogWarning($"[AtomicJsonFile] 再試行も失敗、Delete+Moveへフォールバック: {path} {retryException}");
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmpPath, path);
                }
            }
        }
    }
}
