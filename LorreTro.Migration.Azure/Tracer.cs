/*
 * Formats trace messages with the invariant culture and hands each to Logger.Write under one fixed
 * category. The public method that is called sets the severity, and all four share one private
 * sink.
 */
using LorreTro.Migration.Diagnostic.Logging;
using System.Diagnostics;
using System.Globalization;

namespace LorreTro.Migration.Azure
{
    internal static class Tracer
    {
        private const string loggingCategory = "VMware";
        public static void TraceVerbose(string format, params object[] args)
        {
            // Placeholders follow string.Format rules, so if the format and args do not match,
            // FormatException is thrown before anything is logged.
            TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Verbose);
        }
        public static void TraceInformation(string format, params object[] args)
        {
            TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Information);
        }
        public static void TraceWarning(string format, params object[] args)
        {
            TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Warning);
        }
        public static void TraceError(string format, params object[] args)
        {
            TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Error);
        }
        private static void TraceMessage(string message, TraceEventType severity)
        {
            // Every message goes out under the same category constant, whichever severity is used.
            Logger.Write(message, loggingCategory, severity);
        }
    }
}
