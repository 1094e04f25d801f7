using System.Diagnostics;
using System.Globalization;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration.HyperV
{
	/// <summary>
	/// This assembly's own tracer (the model's is internal to it); messages go to the "HyperV" category.
	/// </summary>
	internal static class Tracer
	{
		public static void TraceVerbose(string format, params object[] args)
		{
			Logger.Write(string.Format(CultureInfo.InvariantCulture, format, args), "HyperV", TraceEventType.Verbose);
		}

		public static void TraceInformation(string format, params object[] args)
		{
			Logger.Write(string.Format(CultureInfo.InvariantCulture, format, args), "HyperV", TraceEventType.Information);
		}

		public static void TraceError(string format, params object[] args)
		{
			Logger.Write(string.Format(CultureInfo.InvariantCulture, format, args), "HyperV", TraceEventType.Error);
		}
	}
}
