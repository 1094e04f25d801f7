/*
 * Logging front end for the conversion code. Each of the four public methods formats its message
 * with the invariant culture and writes it to Logger under the ConversionEngine category, at that
 * method's own severity.
 */
using System;
using System.Globalization;

using System.Diagnostics;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration
{
    internal static class Tracer
    {
        private const string loggingCategory = "ConversionEngine";

        public static void TraceVerbose(string format, params object[] args)
        {
            // Every message goes through String.Format, even without arguments, so literal braces
            // in the text must be doubled; the invariant culture keeps number formatting the same
            // on every machine.
            TraceMessage(String.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Verbose);
        }

        public static void TraceInformation(string format, params object[] args)
        {
            TraceMessage(String.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Information);
        }

        public static void TraceWarning(string format, params object[] args)
        {
            TraceMessage(String.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Warning);
        }

        public static void TraceError(string format, params object[] args)
        {
            TraceMessage(String.Format(CultureInfo.InvariantCulture, format, args), TraceEventType.Error);
        }

        private static void TraceMessage(string message, TraceEventType severity)
        {
            Logger.Write(message, Tracer.loggingCategory, severity);
        }
    }
}
