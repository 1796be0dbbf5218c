/*
 * Field-only marker attribute with no data; being present on a field is its whole meaning.
 */
using System;

namespace SymeVex.Content
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PackagePolymorphicJsonAttribute : Attribute { }
}
