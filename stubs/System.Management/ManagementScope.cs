// Stand-in for the framework's System.Management (WMI), which Mono does not implement. See the README.
namespace System.Management
{
	/// <summary>
	/// A connection to a namespace of a host. Only this machine's names reach the emulated Hyper-V
	/// host; any other server is unavailable, as an unreachable WMI server is.
	/// </summary>
	public class ManagementScope
	{
		public ManagementScope() : this(new ManagementPath(@"\\.\root\cimv2")) { }

		public ManagementScope(string path) : this(new ManagementPath(path)) { }

		public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options) { }

		public ManagementScope(ManagementPath path) : this(path, null) { }

		public ManagementScope(ManagementPath path, ConnectionOptions options)
		{
			Path = path;
			Options = options ?? new ConnectionOptions();
		}

		public ManagementPath Path { get; set; }
		public ConnectionOptions Options { get; set; }
		public bool IsConnected { get; private set; }

		public void Connect()
		{
			EmulatedHost.Connect(Path == null ? null : Path.Server);
			IsConnected = true;
		}

		internal EmulatedHost Host
		{
			get { return EmulatedHost.Connect(Path == null ? null : Path.Server); }
		}

		internal static EmulatedHost HostOf(ManagementScope scope)
		{
			return scope == null ? EmulatedHost.Connect(null) : scope.Host;
		}
	}

	public class ConnectionOptions
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public AuthenticationLevel Authentication { get; set; }
		public ImpersonationLevel Impersonation { get; set; }
	}

	public enum AuthenticationLevel { Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6, Unchanged = -1 }

	public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

	public enum TextFormat { Mof = 0, CimDtd20 = 1, WmiDtd20 = 2 }

	/// <summary>
	/// Only a few of the framework's WMI status codes are declared here.
	/// </summary>
	public enum ManagementStatus { NoError = 0, Failed = unchecked((int)0x80041001), NotFound = unchecked((int)0x80041002), InvalidClass = unchecked((int)0x80041010), InvalidQuery = unchecked((int)0x80041017), InvalidMethod = unchecked((int)0x80041055) }

	public class ManagementException : SystemException
	{
		public ManagementException() : this(ManagementStatus.Failed, "Generic failure") { }

		public ManagementException(string message) : this(ManagementStatus.Failed, message) { }

		internal ManagementException(ManagementStatus code, string message) : base(message)
		{
			ErrorCode = code;
		}

		public ManagementStatus ErrorCode { get; private set; }
	}

	/// <summary>
	/// These options carry no settings, unlike the framework's classes, which expose properties
	/// such as Timeout.
	/// </summary>
	public class ObjectGetOptions { }
	public class InvokeMethodOptions { }
	public class EnumerationOptions { }

	public class ObjectQuery
	{
		public ObjectQuery() { }

		public ObjectQuery(string query)
		{
			QueryString = query;
		}

		public string QueryString { get; set; }
	}

	public static class ManagementDateTimeConverter
	{
		/// <summary>
		/// DMTF interval: ddddddddhhmmss.mmmmmm:000
		/// </summary>
		public static string ToDmtfTimeInterval(TimeSpan timespan)
		{
			// Sub-millisecond time is dropped: 1.5 ms past the second writes 001000, where the
			// framework writes the full microseconds, 001500.
			return string.Format("{0:D8}{1:D2}{2:D2}{3:D2}.{4:D6}:000", timespan.Days, timespan.Hours, timespan.Minutes, timespan.Seconds, timespan.Milliseconds * 1000);
		}
	}
}
