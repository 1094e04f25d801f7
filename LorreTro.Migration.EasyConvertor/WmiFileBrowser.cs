using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using LorreTro.Migration.Storage;

namespace LorreTro.Migration.EasyConvertor
{
	/// <summary>
	/// Browses the folders and files of a (Hyper-V) host through its WMI classes Win32_LogicalDisk,
	/// Win32_Directory and CIM_DataFile.
	/// </summary>
	internal sealed class WmiFileBrowser : FileBrowser
	{
		private readonly ManagementScope scope;

		public WmiFileBrowser(TargetConnection connection, FileBrowserOptions defaultOptions)
			: base(defaultOptions)
		{
			HostURI = connection.Host;
			scope = connection.Options == null ? new ManagementScope(@"\\" + connection.Host + @"\root\cimv2")
				: new ManagementScope(@"\\" + connection.Host + @"\root\cimv2", connection.Options);
		}

		/// <summary>
		/// The local disks; a drive such as "C:" gives the root folder "C:\".
		/// </summary>
		public override ReadOnlyCollection<FileSystemEntry> GetRoots()
		{
			return Query("SELECT * FROM Win32_LogicalDisk WHERE DriveType=3").Select(disk => (string)disk["Name"])
				.Select(name => new FileSystemEntry(name, name.EndsWith(":") ? name + "\\" : name, true)).ToList().AsReadOnly();
		}

		/// <summary>
		/// The folders, then unless DirectoriesOnly the files, of root whose name ends with filter.
		/// </summary>
		public override ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options, string filter)
		{
			if (root == null)
				return GetRoots();

			// Drive and Path as WMI splits a folder: "C:" and "\VMs\New\" for C:\VMs\New; a path
			// rooted at "/" has no drive, and WMI writes its separators as backslashes.
			string parent = root.Path.TrimEnd('\\', '/');
			int driveLength = parent.Length > 1 && parent[1] == ':' ? 2 : 0;
			string where = String.Format(" WHERE Drive='{0}' AND Path='{1}'", parent.Substring(0, driveLength), Escape(parent.Substring(driveLength).Replace('/', '\\') + "\\"));
			// A child's path is its parent's with the parent's separator.
			parent += parent.Contains("/") ? "/" : "\\";
			IEnumerable<FileSystemEntry> children = Query("SELECT * FROM Win32_Directory" + where).Select(directory => ToEntry(parent, (string)directory["Name"], true));
			if ((options & FileBrowserOptions.DirectoriesOnly) == 0)
				children = children.Concat(Query("SELECT * FROM CIM_DataFile" + where).Select(file => ToEntry(parent, (string)file["Name"], false)));

			return children.Where(entry => String.IsNullOrEmpty(filter) || entry.Name.EndsWith(filter, StringComparison.OrdinalIgnoreCase))
				.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
		}

		public override FileSystemEntry FindDescendant(string path)
		{
			string where = String.Format(" WHERE Name='{0}'", Escape(path.TrimEnd('\\', '/')));
			string parent = path.Substring(0, path.TrimEnd('\\', '/').LastIndexOfAny(new[] { '\\', '/' }) + 1);
			ManagementBaseObject found = Query("SELECT * FROM Win32_Directory" + where).FirstOrDefault();
			if (found != null)
				return ToEntry(parent, (string)found["Name"], true);

			found = Query("SELECT * FROM CIM_DataFile" + where).FirstOrDefault();
			return found == null ? null : ToEntry(parent, (string)found["Name"], false);
		}

		/// <summary>
		/// WMI has no call that makes a folder: it is made through the host's administrative share
		/// (C:\VMs -> \\host\C$\VMs), or directly on the local host.
		/// </summary>
		public override bool CreateDirectory(string directory_path)
		{
			try
			{
				string host = HostURI;
				bool local = host == "." || String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" ||
					String.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
				Directory.CreateDirectory(local || directory_path.StartsWith(@"\\") ? directory_path : @"\\" + host + @"\" + directory_path.Replace(':', '$'));
				return true;
			}
			catch (Exception ex)
			{
				Tracer.TraceError("WmiFileBrowser.CreateDirectory: {0}", ex.Message);
				return false;
			}
		}

		private List<ManagementBaseObject> Query(string query)
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
				return searcher.Get().Cast<ManagementBaseObject>().ToList();
		}

		private static FileSystemEntry ToEntry(string parent, string wmiName, bool isDirectory)
		{
			string name = wmiName.Substring(wmiName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
			return new FileSystemEntry(name, parent + name, isDirectory);
		}

		private static string Escape(string value)
		{
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
	}
}
