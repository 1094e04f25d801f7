/*
 * Helpers for reading WMI data and entity properties. ConvertValueToType turns a raw value into T,
 * returning default(T) on null input, on an unsupported type, or on any conversion failure.
 * GetPropertyValue applies it to a named property of a WMI object. GetManagedEntityProperty reads
 * an entity's property bag, and CreateTemporaryPath makes a folder under a root.
 */
using System;
using System.IO;
using System.Globalization;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
	public static class Utils
	{
		public static T ConvertValueToType<T>(Object result)
		{
			if (result == null)
				return default(T);

			try
			{
				if (result.GetType() == typeof(T))
					return (T)result;

				// Converts to the enum's underlying type before the cast. For example, a UInt16
				// value of 2 becomes Int32 2 for an int-based enum, which then unboxes to that
				// enum.
				if (typeof(T).IsEnum)
					return (T)System.Convert.ChangeType(result, Enum.GetUnderlyingType(typeof(T)), CultureInfo.InvariantCulture);

				// Covers numbers, strings and other IConvertible values; a string "42" read as int
				// gives 42, while "abc" throws and ends up in the catch.
				if (typeof(IConvertible).IsAssignableFrom(result.GetType()))
					return (T)System.Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);

				// A byte array that is not 16 bytes long makes the Guid constructor throw, which
				// also yields default(T).
				if (typeof(T) == typeof(Guid) && result.GetType() == typeof(byte[]))
					return (T)((Object)new Guid((byte[])result));
			}
			catch(Exception exc)
			{
				ExceptionPolicy.HandleException(exc);

				// Any failure while tracing is swallowed, so the caller still gets default(T).
				try
				{
					Tracer.TraceError("ConvertValueToType: Failed to convert {0} to type {1}", result, typeof(T));
				}
				catch {}
			}

			return default(T);
		}

		/// <summary>
		/// A WMI property converted as ConvertValueToType does; default(T) for a null object.
		/// </summary>
		public static T GetPropertyValue<T>(System.Management.ManagementBaseObject managementObject, string name)
		{
			return managementObject == null ? default(T) : ConvertValueToType<T>(managementObject[name]);
		}

		public static string CreateTemporaryPath(string rootPath, string name)
		{
			// Escaping the name turns characters such as spaces, "/" and "\" into %-codes, so "My
			// VM" becomes "My%20VM" and the name cannot add path levels. An existing folder is
			// reused, and DirectoryInfo.Create also creates any missing parent folders.
			string tempPath = rootPath + @"\" + Uri.EscapeDataString (name);

			DirectoryInfo dir = new DirectoryInfo (tempPath);

			if (!dir.Exists)
				dir.Create ();

			Tracer.TraceInformation ("Temp Path created in {0}", tempPath);

			return tempPath;
		}

		/// <summary>
		/// The entity's property of that key, or null.
		/// </summary>
		public static object GetManagedEntityProperty(ManagedEntity entity, string key)
		{
			object value;
			// A null entity, a missing key and a key stored with a null value all return null, so
			// callers cannot tell these cases apart.
			return entity != null && entity.Properties.TryGetValue(key, out value) ? value : null;
		}
	}
}
