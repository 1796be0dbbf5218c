/*
 * Carries a machine-readable error code and an optional hint alongside the message. Two factories
 * cover the "invalid_params" and "not_found" codes.
 */
using System;

namespace SymeVex.SynapseApps
{
    /// <summary>Shared exception type for every synapseApp.* adapter.</summary>
    public sealed class SynapseAppApiException : Exception
    {
        public string Code { get; }
        public string Hint { get; }

        public SynapseAppApiException(string code, string message, string hint = null)
            : base(message)
        {
            // A null or empty code becomes "internal", so Code is never empty.
            Code = string.IsNullOrEmpty(code) ? "internal" : code;
            Hint = hint;
        }

        public static SynapseAppApiException InvalidParams(string message, string hint = null)
            => new SynapseAppApiException("invalid_params", message, hint);

        public static SynapseAppApiException NotFound(string message, string hint = null)
            => new SynapseAppApiException("not_found", message, hint);
    }
}
