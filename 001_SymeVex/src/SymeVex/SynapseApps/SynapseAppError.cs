/*
 * Plain data holder for an app error: code, message, method and hint.
 */
namespace SymeVex.SynapseApps
{
    public sealed class SynapseAppError
    {
        public string Code;
        public string Message;
        public string Method;
        public string Hint;
    }
}
