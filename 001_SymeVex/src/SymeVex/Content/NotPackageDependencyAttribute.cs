/*
 * Field-only attribute that requires a reason string, exposed read-only through Reason, for fields
 * marked as outside package dependency handling.
 */
using System;

namespace SymeVex.Content
{
    /// <summary>
    /// フィールドをパッケージ依存の対象から外す属性。理由を <see cref="Reason"/> に持つ。
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NotPackageDependencyAttribute : Attribute
    {
        public string Reason { get; }

        public NotPackageDependencyAttribute(string reason)
        {
            Reason = reason;
        }
    }
}
