// Stand-in for the framework's System.Management (WMI), which Mono does not implement. See the README.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	/// <summary>
	/// A WMI path: \\server\namespace:Class.Key="value", or any trailing part of it.
	/// </summary>
	public class ManagementPath
	{
		public ManagementPath() { }

		public ManagementPath(string path)
		{
			Path = path;
		}

		public string Server { get; set; }
		public string NamespacePath { get; set; }
		public string RelativePath { get; set; }

		public string ClassName
		{
			get
			{
				string rel = RelativePath ?? string.Empty;
				int dot = rel.IndexOf('.');
				return dot < 0 ? rel : rel.Substring(0, dot);
			}
		}

		public string Path
		{
			get
			{
				string ns = Server == null ? NamespacePath : @"\\" + Server + @"\" + NamespacePath;
				if (string.IsNullOrEmpty(RelativePath))
					return ns ?? string.Empty;
				return string.IsNullOrEmpty(ns) ? RelativePath : ns + ":" + RelativePath;
			}
			set
			{
				Server = NamespacePath = RelativePath = null;
				string path = value ?? string.Empty;
				if (path.StartsWith(@"\\"))
				{
					int colon = path.IndexOf(':');
					string ns = colon < 0 ? path.Substring(2) : path.Substring(2, colon - 2);
					int slash = ns.IndexOf('\\');
					Server = slash < 0 ? ns : ns.Substring(0, slash);
					NamespacePath = slash < 0 ? null : ns.Substring(slash + 1);
					RelativePath = colon < 0 ? null : path.Substring(colon + 1);
				}
				else if (path.StartsWith(@"root\", StringComparison.OrdinalIgnoreCase) && path.IndexOf(':') < 0)
					NamespacePath = path;
				else
					RelativePath = path;
			}
		}

		public override string ToString()
		{
			return Path;
		}
	}

	/// <summary>
	/// A copy of one object of the host, bound by path on first use; Put writes it back.
	/// </summary>
	public class ManagementObject : ManagementBaseObject
	{
		bool loaded;

		public ManagementObject() : base(null)
		{
			loaded = true;
		}

		public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }

		public ManagementObject(ManagementScope scope, string path, ObjectGetOptions options) : this(scope, new ManagementPath(path), options) { }

		/// <summary>
		/// The options argument is ignored here, whereas System.Management applies it when it
		/// retrieves the object.
		/// </summary>
		public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path == null ? null : path.ClassName)
		{
			Scope = scope;
			Path = path ?? new ManagementPath();
		}

		internal ManagementObject(ManagementScope scope, string className, ManagementPath path, Dictionary<string, object> values) : base(className)
		{
			Scope = scope;
			Path = path;
			this.values = values;
			loaded = true;
		}

		public ManagementScope Scope { get; set; }
		public ManagementPath Path { get; set; }

		internal override void EnsureLoaded()
		{
			if (!loaded)
				Get();
		}

		public void Get()
		{
			ManagementObject current = ManagementScope.HostOf(Scope).GetObject(Scope, Path.Path);
			if (current == null)
				throw new ManagementException(ManagementStatus.NotFound, "Not found");
			className = current.className;
			values = current.values;
			loaded = true;
		}

		public ManagementPath Put()
		{
			ManagementScope.HostOf(Scope).PutObject(Path.Path, values);
			return Path;
		}

		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			// Ignores methodName and returns an empty parameter object, whereas System.Management
			// returns one holding the named method's declared input parameters.
			return new ManagementBaseObject("__PARAMETERS");
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			return ManagementScope.HostOf(Scope).InvokeMethod(Scope, Path.Path, methodName, inParameters ?? new ManagementBaseObject("__PARAMETERS"));
		}

		public ManagementObjectCollection GetRelated(string relatedClass)
		{
			return GetRelated(relatedClass, null, null, null, null, null, false, null);
		}

		public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
		{
			// Only relatedClass and relationshipClass reach the host; the qualifiers, roles,
			// classDefinitionsOnly and options are ignored, whereas System.Management applies them
			// in its association query.
			return new ManagementObjectCollection(ManagementScope.HostOf(Scope).GetRelated(Scope, Path.Path, relatedClass, relationshipClass));
		}

		public ManagementObjectCollection GetRelationships(string relationshipClass)
		{
			return new ManagementObjectCollection(ManagementScope.HostOf(Scope).GetRelationships(Scope, Path.Path, relationshipClass));
		}
	}

	public class ManagementClass : ManagementObject
	{
		public ManagementClass(string path) : base(null, new ManagementPath(path), null) { }

		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

		internal override void EnsureLoaded() { }

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectCollection(ManagementScope.HostOf(Scope).Query(Scope, "SELECT * FROM " + Path.ClassName));
		}

		/// <summary>
		/// A new, empty instance of the class that lives only on this side until it is passed to a
		/// method as text.
		/// </summary>
		public ManagementObject CreateInstance()
		{
			return new ManagementObject(Scope, Path.ClassName, new ManagementPath(), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString)) { }

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			Scope = scope;
			Query = query;
		}

		public ManagementScope Scope { get; set; }
		public ObjectQuery Query { get; set; }

		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection(ManagementScope.HostOf(Scope).Query(Scope, Query.QueryString));
		}

		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items)
		{
			this.items = items;
		}

		public int Count
		{
			get { return items.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		public void Dispose() { }
	}
}
