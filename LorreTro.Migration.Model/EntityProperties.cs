/*
 * Models a tree of managed entities, each with a required type and id, a name, a parent link, a
 * child list and a string-keyed property bag. The constants give the property keys and entity type
 * strings that go with it. Create builds an entity from a WMI object, taking its "Name" as the id
 * and its "ElementName" as the name. ImpersonationContext is a separate holder for a Windows
 * impersonation context and two token handles, with no behaviour of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
	public sealed class ImpersonationContext
	{
		public ImpersonationContext()
		{
		}
		public System.Security.Principal.WindowsImpersonationContext Wic { get; set; }
		public System.IntPtr AuthenticationToken { get; set; }
		public System.IntPtr DuplicateToken { get; set; }
	}

	public class ManagedEntity
	{
		// Properties
		public const string PropertyOS = "OperatingSystem";
		public const string PropertyState = "State";
		public const string PropertySpace = "Space";
		public const string PropertyGuestConfiguration = "GuestConfiguration";
		public const string PropertyHostConfiguration = "HostConfiguration";

		// Types of entities
		public const string ESXHostSystemType = "hostsystem";
		public const string ESXGuestType = "virtualmachine";
		public const string ESXDataCenterType = "datacenter";
		public const string ESXFolderType = "folder";

		public const string HyperVHostSystemType = "hypervhost";

		/// <summary>
		/// Power state in PropertyState, in the order of the vSphere power states.
		/// </summary>
		public enum StateEnum { Off = 0, On = 1, Suspended = 2 }

		public const string PropertyHasSnapshots = "hasSnapshots";
		public const string PropertyIsConvertable = "convertable";
		public const string PropertyGeneration = "generation";
		public const string PropertyCreateSnapshot = "createsnapshot";

		/// <summary>
		/// Both collections are created in the private constructor, which every public constructor
		/// chains to, so Children and Properties are never null.
		/// </summary>
		readonly List<ManagedEntity> children;
		readonly Dictionary<string, Object> properties;

		// Private constructor to ensure that type is set
		private ManagedEntity ()
		{
			children = new List<ManagedEntity> ();
			properties = new Dictionary<string, object> ();
		}

		/// <summary>
		/// A null or empty type or id throws ArgumentException. A null name is stored as an empty
		/// string, so Name is not null right after construction.
		/// </summary>
		public ManagedEntity (string type, string id, string name)
			: this ()
		{
			if (String.IsNullOrEmpty (type))
				throw new ArgumentException ("Invalid type", "type");

			if (String.IsNullOrEmpty (id))
				throw new ArgumentException ("Invalid id", "id");

			Type = type;
			Id = id;
			Name = name ?? string.Empty;
		}

		public string Type { get; private set; }
		public string Id { get; private set; }
		public string Name { get; set; }

		/// <summary>
		/// Parent and Children are not linked: adding to Children does not set Parent, and setting
		/// Parent does not add to the parent's Children.
		/// </summary>
		public ManagedEntity Parent { get; set; }
		/// <summary>
		/// This returns the live list, so callers change the entity's children directly.
		/// </summary>
		public IList<ManagedEntity> Children { get { return children; } }

		public Dictionary<string, object> Properties { get { return properties; } }

		/// <summary>
		/// If "Name" is missing from the object as a string, instanceID is null and the constructor
		/// throws. A missing "ElementName" gives an empty name.
		/// </summary>
		public static ManagedEntity Create (System.Management.ManagementBaseObject managementObject, string type)
		{
			string instanceID = managementObject ["Name"] as string;
			string name = managementObject ["ElementName"] as string;

			return new ManagedEntity (type, instanceID, name);
		}
	}
}
