/*
 * Internal logging helpers that format a message using the invariant culture and pass it to Logger
 * under the fixed "Extendibility" category. Each public method differs only in the TraceEventType
 * severity it sends.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration
{
	internal static class Tracer
	{
		const String loggingCategory = "Extendibility";

		/// <summary>
		/// string.Format throws FormatException when the format names more placeholders than args
		/// supplies, so any message text containing literal braces needs them doubled.
		/// </summary>
		public static void TraceVerbose(string format, params object[] args)
		{
			TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args),
				System.Diagnostics.TraceEventType.Verbose);
		}

		public static void TraceInformation(string format, params object[] args)
		{
			TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args),
				System.Diagnostics.TraceEventType.Information);
		}

		public static void TraceWarning(string format, params object[] args)
		{
			TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args),
				System.Diagnostics.TraceEventType.Warning);
		}

		public static void TraceError(string format, params object[] args)
		{
			TraceMessage(string.Format(CultureInfo.InvariantCulture, format, args),
				System.Diagnostics.TraceEventType.Error);
		}

		private static void TraceMessage(string message, TraceEventType severity)
		{
			Logger.Write (message, loggingCategory, severity);
		}
	}
}
