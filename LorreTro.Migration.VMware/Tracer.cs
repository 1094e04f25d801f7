/*
 * Formats a message with invariant culture and writes it through Logger under the fixed "VMware"
 * category. The four public methods differ only in the severity they pass to TraceMessage.
 */
using System.Diagnostics;
using System.Globalization;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration.VMware
{
    internal static class Tracer
    {
        private const string loggingCategory = "VMware";
        
        /// <summary>
        /// string.Format throws FormatException when a placeholder refers to a missing argument, so
        /// literal braces in format must be doubled.
        /// </summary>
        public static void TraceVerbose(string format, params object[] args)
        {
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

        static private void TraceMessage(string message, TraceEventType severity)
        {
            Logger.Write(message, loggingCategory, severity);
        }
    }
}
