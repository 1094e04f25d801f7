// Stand-in for the framework's System.Management (WMI), which Mono does not implement: the WMI
// objects of an emulated Hyper-V host. See the README.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	/// <summary>
	/// A client-side copy of a WMI object (or method parameters): a class name and a bag of typed
	/// values; reading a property the object lacks gives null.
	/// </summary>
	public class ManagementBaseObject : IDisposable
	{
		internal Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		internal string className;

		internal ManagementBaseObject(string className)
		{
			this.className = className;
		}

		internal virtual void EnsureLoaded() { }

		public object this[string propertyName]
		{
			get { EnsureLoaded(); object value; return values.TryGetValue(propertyName, out value) ? value : null; }
			set { EnsureLoaded(); values[propertyName] = value; }
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}

		/// <summary>
		/// The embedded-instance text the host's methods take (a CIM-XML INSTANCE element).
		/// </summary>
		public string GetText(TextFormat format)
		{
			EnsureLoaded();
			return InstanceText.Write(className, values);
		}

		public void Dispose() { }
	}

	public class PropertyDataCollection : IEnumerable
	{
		readonly ManagementBaseObject owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			this.owner = owner;
		}

		public PropertyData this[string propertyName]
		{
			get { return new PropertyData(owner, propertyName); }
		}

		public IEnumerator GetEnumerator()
		{
			owner.EnsureLoaded();
			foreach (string name in new List<string>(owner.values.Keys))
				yield return new PropertyData(owner, name);
		}
	}

	public class PropertyData
	{
		readonly ManagementBaseObject owner;

		internal PropertyData(ManagementBaseObject owner, string name)
		{
			this.owner = owner;
			Name = name;
		}

		public string Name { get; private set; }

		public object Value
		{
			get { return owner[Name]; }
			set { owner[Name] = value; }
		}
	}
}
