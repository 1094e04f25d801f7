/*
 * Formats trace messages with the invariant culture and writes them to the shared Logger under the
 * Amazon category at the chosen severity.
 */
using System.Diagnostics;
using System.Globalization;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration.Aws
{
    internal static class Tracer
    {
        private const string loggingCategory = "Amazon";

        #region Trace methods

        /// <summary>
        /// Each level method always passes the message through string.Format, even with no
        /// arguments, so any literal braces in it must be doubled.
        /// </summary>
        public static void TraceVerbose(string format, params object[] args)
        {
            TraceMessage(
                string.Format(CultureInfo.InvariantCulture, format, args),
                TraceEventType.Verbose);
        }

        public static void TraceInformation(string format, params object[] args)
        {
            TraceMessage(
                string.Format(CultureInfo.InvariantCulture, format, args),
                TraceEventType.Information);
        }

        public static void TraceWarning(string format, params object[] args)
        {
            TraceMessage(
                string.Format(CultureInfo.InvariantCulture, format, args),
                TraceEventType.Warning);
        }

        public static void TraceError(string format, params object[] args)
        {
            TraceMessage(
                string.Format(CultureInfo.InvariantCulture, format, args),
                TraceEventType.Error);
        }

        /// <summary>
        /// All four levels pass through here, so the category and the logger call are set in one
        /// place.
        /// </summary>
        private static void TraceMessage(string message, TraceEventType severity)
        {
            Logger.Write(message, loggingCategory, severity);
        }

        #endregion
    }
}
