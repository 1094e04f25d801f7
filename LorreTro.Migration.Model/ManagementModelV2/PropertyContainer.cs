using System;
using System.Collections.Generic;

namespace LorreTro.Migration.ManagementModelV2
{
	/// <summary>
	/// Names the stored property behind a model member.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class PropertyAttribute : Attribute
	{
		public PropertyAttribute(string name, string displayName = null, string description = null, bool browsable = true)
		{
			Name = name;
			DisplayName = displayName;
			Description = description;
			Browsable = browsable;
		}

		public string Name { get; private set; }
		public string DisplayName { get; private set; }
		public string Description { get; private set; }
		public bool Browsable { get; private set; }
	}

	/// <summary>
	/// A keyed store of values; a key never set, or set to null, reads as default(T).
	/// </summary>
	public abstract class PropertyContainer
	{
		readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		protected PropertyContainer(string id)
		{
			Id = id;
		}

		public string Id { get; set; }

		protected T GetProperty<T>(string key)
		{
			object value;
			return properties.TryGetValue(key, out value) && value != null ? (T)value : default(T);
		}

		protected void SetProperty<T>(string key, T value)
		{
			properties[key] = value;
		}
	}

	/// <summary>
	/// A device of a guest (controller, drive, network adapter) with its change state.
	/// </summary>
	public abstract class Resource
	{
		public abstract string ResourceSubtype { get; }
		public abstract ResourceType ResourceType { get; }
		public virtual string OtherResourceType { get { return null; } }

		public virtual DeviceStatus Status { get; set; }
		public object Value { get; set; }
		public string Path { get; set; }
	}

	public class SerialPort
	{
	}

	public class Snapshot
	{
	}
}
