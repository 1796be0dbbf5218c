/*
 * Lists .synapse template files from the built-in StreamingAssets folder and then the user
 * templates folder. Each gets a display name with its numeric order prefix removed. The first
 * listed entry serves as the default template, and RandomSampleToken is the marker value a layer
 * carries to request a random sample clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SymeVex.Content;
using UnityEngine;

namespace SymeVex.Utility{
    //テンプレート（起動時に読み込むプロジェクトデータ）の置き場と一覧
    //
    //アプリに同梱するテンプレートは StreamingAssets/ProjectTemplates/ に置く。
    //ユーザーのテンプレートは ContentPathManager.templatesFolder に置く。
    public static class TemplateLibrary{
        public const string Extension = ".synapse";
        /// <summary>
        /// Compared with a layer's cached content path to mark that layer for random sample
        /// assignment.
        /// </summary>
        public const string RandomSampleToken = "$SR_RANDOM_SAMPLE$";

        //同梱テンプレートの置き場
        public static string BuiltInFolder{
            get{ return Path.Combine(Application.streamingAssetsPath, "ProjectTemplates"); }
        }

        //ユーザーテンプレートの置き場
        public static string UserFolder{
            get{ return ContentPathManager.templatesFolder; }
        }

        public static List<Entry> Enumerate(){
            //同梱テンプレート → ユーザーテンプレートの順
            var entries = new List<Entry>();

            AppendFolder(entries, BuiltInFolder);
            AppendFolder(entries, UserFolder);
            return entries;
        }

        public static bool TryGetDefault(out Entry entry){
            var entries = Enumerate();
            // With no templates in either folder this returns false, and entry is the default
            // struct with null strings.
            if(entries.Count == 0){
                entry = default;
                return false;
            }

            entry = entries[0];
            return true;
        }

        static void AppendFolder(List<Entry> entries, string folder){
            // A missing folder adds nothing instead of throwing.
            if(string.IsNullOrEmpty(folder) || !Directory.Exists(folder)){
                return;
            }

            //ファイル名順に並べる
            string[] paths = Directory.GetFiles(folder, "*" + Extension, SearchOption.TopDirectoryOnly);
            // The ordinal sort compares characters, so 10_Big sorts before 2_Small; zero-padded
            // prefixes such as 02_ keep numeric order.
            Array.Sort(paths, StringComparer.Ordinal);

            foreach(string path in paths){
                entries.Add(new Entry(ToDisplayName(path), path));
            }
        }

        //表示名はファイル名から並び順の数字接頭を除いたもの（除くと空なら元のファイル名）
        static string ToDisplayName(string filePath){
            string displayName = Path.GetFileNameWithoutExtension(filePath);
            string stripped = OrderPrefix.Replace(displayName, string.Empty);

            // Example: 01_Four Layers becomes Four Layers, while a name made only of digits, such
            // as 123, strips to empty and stays 123.
            return string.IsNullOrEmpty(stripped) ? displayName : stripped;
        }

        //並び順の接頭（例："01_"）
        static readonly Regex OrderPrefix = new Regex(@"^\d+[-_\s]*");

        /// <summary>
        /// Immutable pair of a menu label and the template's file path.
        /// </summary>
        public readonly struct Entry{
            public readonly string DisplayName;
            public readonly string FilePath;

            public Entry(string displayName, string filePath){
                DisplayName = displayName;
                FilePath = filePath;
            }
        }
    }
}
