using System;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Marks a Module member as machine-derived (a resolved asset reference,
    /// a parent back-link, …) so the app parameter surface refuses to set it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class NotAppSettableAttribute : Attribute
    {
    }
}
