using System;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// One console message captured from a running App's WebView.
    /// </summary>
    public sealed class AppConsoleEntry
    {
        /// <summary>Time the message was captured.</summary>
        public DateTime Time { get; }

        /// <summary>
        /// Severity as reported by the page. Never empty; defaults to "log".
        /// </summary>
        public string Severity { get; }

        /// <summary>Rendered message text. Never null.</summary>
        public string Message { get; }

        public AppConsoleEntry(DateTime time, string severity, string message)
        {
            Time = time;
            // Empty and null severities both become "log".
            Severity = string.IsNullOrEmpty(severity) ? "log" : severity;
            Message = message ?? string.Empty;
        }

        public override string ToString()
        {
            // Shows only the time of day, so entries from different days look alike.
            return $"[{Time:HH:mm:ss}] {Severity}: {Message}";
        }
    }
}
