// Stand-in for the framework's System.Management (WMI), which Mono does not implement: the WMI
// objects of an emulated Hyper-V host. See the README.
using System.Collections.Generic;

namespace System.Management
{
	public class ManagementBaseObject : IDisposable
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get { object value; return values.TryGetValue(propertyName, out value) ? value : null; }
			set { values[propertyName] = value; }
		}

		public void Dispose() { }
	}
}
