using System;
using System.Diagnostics;

namespace LorreTro.Migration.Diagnostic.ExceptionHandling
{
	public static class ExceptionPolicy
	{
		/// <summary>
		/// Logs the exception and throws it; callers rely on it never returning.
		/// </summary>
		public static void RaiseException(Exception exception)
		{
			Logging.Logger.Write(exception.ToString(), "Exceptions", TraceEventType.Error);
			throw exception;
		}

		/// <summary>
		/// Logs the exception; true asks the caller to rethrow. The policy handles every exception
		/// here, so callers go on.
		/// </summary>
		public static bool HandleException(Exception exception)
		{
			Logging.Logger.Write(exception.ToString(), "Exceptions", TraceEventType.Warning);
			return false;
		}
	}
}

namespace LorreTro.Migration.Diagnostic.Logging
{
	public static class Logger
	{
		public static void Write(string message, string category, TraceEventType severity)
		{
			Trace.WriteLine(string.Format("{0:u} {1} {2}: {3}", DateTime.Now, severity, category, message));
		}
	}
}
