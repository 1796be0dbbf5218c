/*
 * Rewrites values in a project through PackageDependencyWalker, whose callback gets each value
 * with its kind and returns the value to keep. Only File, Folder and Library kinds are converted.
 * Any value that cannot be converted in either direction is returned unchanged, so a project can
 * mix references and plain paths.
 */
using System;
using System.IO;
using SymeVex.Content;

namespace SymeVex.Serialize
{
    /// <summary>
    /// プロジェクトの中のファイル参照と、取り込み済みパッケージの参照 <c>pkg:&lt;id&gt;/...</c> の読み替え。
    /// 保存するときは取り込み済みパッケージの中を指す絶対パスを参照に、読むときは参照を絶対パスに戻す。
    /// フォント名とシェーダーバンドル id は参照のまま各ライブラリが解決するので触らない。
    /// </summary>
    public static class SynapsePackagePaths
    {
        public static void MakeReferences(ProjectInformation project)
        {
            PackageDependencyWalker.Visit(project, (kind, value, owner) =>
                IsPath(kind) && TryMakeReference(value, out var reference) ? reference : value);
        }

        public static void ResolveReferences(ProjectInformation project)
        {
            PackageDependencyWalker.Visit(project, (kind, value, owner) =>
                IsPath(kind) && SynapsePackageLibrary.TryResolveReference(value, out var path) ? path : value);
        }

        static bool IsPath(PackageDependencyKind kind)
        {
            return kind == PackageDependencyKind.File || kind == PackageDependencyKind.Folder
                   || kind == PackageDependencyKind.Library;
        }

        static bool TryMakeReference(string value, out string reference)
        {
            reference = null;
            // Empty or relative values are left as they are; GetFullPath then normalizes segments
            // such as .. before the prefix test.
            if (string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)) return false;
            var full = Path.GetFullPath(value);
            foreach (var package in SynapsePackageLibrary.Packages)
            {
                // Trimming and then appending one separator makes a root like D:\lib\p1\ match
                // D:\lib\p1\img\a.png but not D:\lib\p10\a.png. The comparison ignores case.
                var root = Path.GetFullPath(package.Directory).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                // In that example the remainder is img/a.png, always with forward slashes. The
                // first package in library order whose root matches wins.
                reference = package.Reference(full.Substring(root.Length).Replace('\\', '/'));
                return true;
            }
            return false;
        }
    }
}
