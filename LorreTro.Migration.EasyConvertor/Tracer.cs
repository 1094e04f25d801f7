using System.Diagnostics;
using System.Globalization;
using LorreTro.Migration.Diagnostic.Logging;

namespace LorreTro.Migration.EasyConvertor
{
	/// <summary>
	/// The program's trace, written to the log under the "EasyConvertor" category (the model's
	/// Tracer is internal to it). A message without arguments is written as it is.
	/// </summary>
	internal static class Tracer
	{
		public static void TraceInformation(string format, params object[] args)
		{
			Write(format, args, TraceEventType.Information);
		}

		public static void TraceError(string format, params object[] args)
		{
			Write(format, args, TraceEventType.Error);
		}

		private static void Write(string format, object[] args, TraceEventType severity)
		{
			Logger.Write(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args), "EasyConvertor", severity);
		}
	}
}
