/*
 * Field-only attribute whose constructor requires a PackageDependencyKind, kept read-only in Kind
 * so reflection code can tell field kinds apart.
 */
using System;

namespace SymeVex.Content
{
    /// <summary>
    /// フィールドがパッケージ依存であることを示す属性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PackageDependencyAttribute : Attribute
    {
        /// <summary>
        /// この属性の扱いを分ける分類。
        /// </summary>
        public PackageDependencyKind Kind { get; }

        public PackageDependencyAttribute(PackageDependencyKind kind)
        {
            Kind = kind;
        }
    }
}
