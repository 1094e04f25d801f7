// Stand-in for a Hyper-V host's WMI providers (root\virtualization\v2 and root\cimv2), which are not
// to be had here: the Msvm_* and Win32_* objects the program uses, their associations and methods,
// kept in memory and seeded from the data file hyperv-host.xml. The host's folders are local paths
// under the host root folder. See the README.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.Management
{
	internal sealed class EmulatedHost
	{
		/// <summary>
		/// Where the host's data file is (default: hyperv-host.xml beside this assembly).
		/// </summary>
		public const string DataFileVariable = "HYPERV_HOST_DATA";
		/// <summary>
		/// The folder the host's paths lie under (default: hyperv-host in the temp folder).
		/// </summary>
		public const string RootVariable = "HYPERV_HOST_ROOT";

		const string Realized = "Microsoft:Hyper-V:System:Realized";
		const string SnapshotType = "Microsoft:Hyper-V:Snapshot:Realized";
		const string Component = "Msvm_VirtualSystemSettingDataComponent";
		const string SecurityFeature = "776E0BA7-94A1-41C8-8F28-951F524251B5";

		static readonly string[] fixedKeys = { "InstanceID", "VirtualSystemIdentifier", "VirtualSystemType" };
		static readonly object sync = new object();
		static EmulatedHost current;

		static readonly Dictionary<string, Type> schema = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		sealed class Instance
		{
			public string ClassName;
			public string Key;
			public Dictionary<string, object> Values;
			public bool IsAssociation;

			public object this[string name]
			{
				get { object value; return Values.TryGetValue(name, out value) ? value : null; }
			}

			public string RelPath
			{
				get { return ClassName + "." + Key + "=\"" + Convert.ToString(this[Key], CultureInfo.InvariantCulture).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\""; }
			}
		}

		sealed class HostError : ManagementException
		{
			public HostError(string message) : base(ManagementStatus.NotFound, message) { }
		}

		readonly List<Instance> store = new List<Instance>();
		readonly string root;
		readonly Random random = new Random();

		static EmulatedHost()
		{
			foreach (string name in "ResourceType,EnabledState,RequestedState,JobState,PercentComplete,ErrorCode,ValueRole,ValueRange,AccessVLAN,AutomaticStartupAction,AutomaticShutdownAction,CopySnapshotConfiguration".Split(','))
				schema[name] = typeof(ushort);
			foreach (string name in "ReturnValue,NumberOfCores,Weight,Index,DriveType".Split(','))
				schema[name] = typeof(uint);
			foreach (string name in "VirtualQuantity,Limit,Reservation,FileSize,Size,FreeSpace,OnTimeInMilliseconds".Split(','))
				schema[name] = typeof(ulong);
			foreach (string name in "LimitCPUID,LimitProcessorFeatures,StaticMacAddress,BIOSNumLock,SecureBootEnabled,AllowMacSpoofing,CreateVmExportSubdirectory".Split(','))
				schema[name] = typeof(bool);
			foreach (string name in "Connection,HostResource,VirtualSystemIdentifiers".Split(','))
				schema[name] = typeof(string[]);
			schema["BootOrder"] = typeof(ushort[]);
		}

		/// <summary>
		/// This machine under any of its names is the host; another server can't be reached.
		/// </summary>
		public static EmulatedHost Connect(string server)
		{
			// Only this machine can be reached: any other server name fails as unreachable,
			// whereas real WMI connects to a remote Hyper-V host when access and rights allow.
			if (!string.IsNullOrEmpty(server) && server != "." && server != "127.0.0.1" &&
				!string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
				throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));

			lock (sync)
			{
				if (current == null)
					current = new EmulatedHost();
				return current;
			}
		}

		EmulatedHost()
		{
			string dataFile = Environment.GetEnvironmentVariable(DataFileVariable);
			if (string.IsNullOrEmpty(dataFile))
				dataFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(EmulatedHost).Assembly.CodeBase).LocalPath), "hyperv-host.xml");
			root = Environment.GetEnvironmentVariable(RootVariable);
			if (string.IsNullOrEmpty(root))
				root = Path.Combine(Path.GetTempPath(), "hyperv-host");
			Load(XElement.Load(dataFile));
		}

		#region Seeding
		void Load(XElement host)
		{
			string machine = Environment.MachineName;
			// The host's default folders are made as local folders under the root folder; a real
			// host takes them from its own configuration.
			string vmPath = Directory.CreateDirectory(Path.Combine(root, (string)host.Attribute("vmPath"))).FullName;
			string vhdPath = Directory.CreateDirectory(Path.Combine(root, (string)host.Attribute("vhdPath"))).FullName;

			int n = 0;
			foreach (XElement cpu in host.Elements("processor"))
				Add("Win32_Processor", "DeviceID", "CPU" + n++, "NumberOfCores", (uint)cpu.Attribute("cores"), "Name", (string)cpu.Attribute("name"));
			Add("Win32_ComputerSystemProduct", "IdentifyingNumber", (string)host.Attribute("uuid"), "UUID", (string)host.Attribute("uuid"));
			Add("Win32_OperatingSystem", "Name", (string)host.Attribute("os"), "Caption", (string)host.Attribute("os"), "Version", (string)host.Attribute("version"));
			Add("Win32_ComputerSystem", "Name", machine, "DNSHostName", machine);
			// The host gets one physical disk modelled on the local volume that holds the root
			// folder, with index 0, in place of the machine's real disks.
			DriveInfo volume = DriveInfo.GetDrives().Where(d => root.StartsWith(d.Name)).OrderBy(d => d.Name.Length).Last();
			Instance disk = Add("Win32_DiskDrive", "DeviceID", @"\\.\PHYSICALDRIVE0", "Index", 0, "Size", volume.TotalSize);
			Instance partition = Add("Win32_DiskPartition", "DeviceID", "Disk #0, Partition #0", "Size", volume.TotalSize);
			Instance logical = Add("Win32_LogicalDisk", "DeviceID", root, "Name", root, "DriveType", 3, "Size", volume.TotalSize, "FreeSpace", volume.AvailableFreeSpace);
			Link("Win32_DiskDriveToDiskPartition", disk, partition);
			Link("Win32_LogicalDiskToPartition", partition, logical);
			n = 1;
			foreach (XElement d in host.Elements("physicalDisk"))
			{
				ulong size = (ulong)d.Attribute("sizeMB") * 1024 * 1024;
				// Its volume is a folder under the host root, so what is written to it lands on this machine.
				string drive = Directory.CreateDirectory(Path.Combine(root, (string)d.Attribute("folder"))).FullName;
				disk = Add("Win32_DiskDrive", "DeviceID", @"\\.\PHYSICALDRIVE" + n, "Index", n, "Size", size);
				partition = Add("Win32_DiskPartition", "DeviceID", "Disk #" + n++ + ", Partition #0", "Size", size);
				logical = Add("Win32_LogicalDisk", "DeviceID", drive, "Name", drive, "DriveType", 3, "Size", size, "FreeSpace", (ulong)d.Attribute("freeMB") * 1024 * 1024);
				Link("Win32_DiskDriveToDiskPartition", disk, partition);
				Link("Win32_LogicalDiskToPartition", partition, logical);
			}

			Add("Msvm_ComputerSystem", "Name", machine, "ElementName", machine, "Caption", "Hosting Computer System", "EnabledState", 2, "OnTimeInMilliseconds", null, "Status", "OK");
			Add("Msvm_VirtualSystemManagementService", "Name", "vmms", "ElementName", "Virtual System Management Service");
			Add("Msvm_VirtualSystemSnapshotService", "Name", "vssnapsvc", "ElementName", "Virtual System Snapshot Service");
			Add("Msvm_VirtualSystemManagementServiceSettingData", "InstanceID", "Microsoft:" + machine, "DefaultExternalDataRoot", vmPath, "DefaultVirtualHardDiskPath", vhdPath);
			Template(5, "Microsoft:Hyper-V:Emulated IDE Controller", "Msvm_ResourceAllocationSettingData");
			Template(6, "Microsoft:Hyper-V:Synthetic SCSI Controller", "Msvm_ResourceAllocationSettingData");
			Template(17, "Microsoft:Hyper-V:Synthetic Disk Drive", "Msvm_ResourceAllocationSettingData");
			Template(16, "Microsoft:Hyper-V:Synthetic DVD Drive", "Msvm_ResourceAllocationSettingData");
			Template(31, "Microsoft:Hyper-V:Virtual Hard Disk", "Msvm_StorageAllocationSettingData");
			Template(31, "Microsoft:Hyper-V:Virtual Floppy Disk", "Msvm_StorageAllocationSettingData");
			Template(10, "Microsoft:Hyper-V:Synthetic Ethernet Port", "Msvm_SyntheticEthernetPortSettingData");
			Template(33, "Microsoft:Hyper-V:Ethernet Connection", "Msvm_EthernetPortAllocationSettingData");
			Instance features = Add("Msvm_EthernetSwitchFeatureCapabilities", "InstanceID", "Microsoft:" + SecurityFeature, "FeatureId", SecurityFeature, "ElementName", "Ethernet Switch Port Security Settings");
			Link("Msvm_FeatureSettingsDefineCapabilities", features, Add("Msvm_EthernetSwitchPortSecuritySettingData", "InstanceID", @"Microsoft:Definition\" + SecurityFeature + @"\Default", "AllowMacSpoofing", false), "ValueRole", 0);

			foreach (XElement s in host.Elements("switch"))
			{
				Instance vswitch = Add("Msvm_VirtualEthernetSwitch", "Name", (string)s.Attribute("id"), "ElementName", (string)s.Attribute("name"), "Description", (string)s.Attribute("description"));
				string external = (string)s.Attribute("external");
				Instance port = Add("Msvm_EthernetSwitchPort", "Name", NewId(), "ElementName", external != null ? "External Port" : "Internal Port", "SystemName", vswitch["Name"]);
				Instance endpoint = Add("Msvm_SwitchLANEndpoint", "Name", NewId(), "ElementName", port["ElementName"]);
				Link("Msvm_EthernetDeviceSAPImplementation", port, endpoint);
				Link("Msvm_ActiveConnection", endpoint, Add(external != null ? "Msvm_ExternalEthernetPort" : "Msvm_InternalEthernetPort", "DeviceID", NewId(), "Name", external ?? (string)s.Attribute("name"), "ElementName", external ?? (string)s.Attribute("name")));
				if (external == null)
				{
					Instance vlan = Add("Msvm_VLANEndpoint", "Name", NewId());
					Link("Msvm_BindsTo", port, vlan);
					Link("Msvm_NetworkElementSettingData", vlan, Add("Msvm_VLANEndpointSettingData", "InstanceID", "Microsoft:" + vlan["Name"], "AccessVLAN", (int?)s.Attribute("vlan") ?? 0));
				}
			}

			foreach (XElement vm in host.Elements("vm"))
				SeedMachine(vm, vmPath);
		}

		void SeedMachine(XElement vm, string vmPath)
		{
			string id = (string)vm.Attribute("id");
			Instance system = DefineMachine(id, (int?)vm.Attribute("generation") ?? 1, new Dictionary<string, object> { { "ElementName", (string)vm.Attribute("name") }, { "ConfigurationDataRoot", vmPath } });
			Instance settings = RealizedSettings(id);
			Components(settings, 3).Single().Values["VirtualQuantity"] = (ulong)vm.Attribute("cpus");
			Components(settings, 4).Single().Values["VirtualQuantity"] = (ulong)vm.Attribute("memory");
			foreach (XElement disk in vm.Elements("disk"))
			{
				bool ide = (string)disk.Attribute("controller") == "IDE";
				int bus = (int)disk.Attribute("bus");
				while (!ide && Components(settings, 6).Count() <= bus)
					AddResource(settings, "Msvm_ResourceAllocationSettingData", Defaults("Microsoft:Hyper-V:Synthetic SCSI Controller"));
				Instance controller = Components(settings, ide ? 5 : 6).ElementAt(bus);
				Dictionary<string, object> drive = Defaults("Microsoft:Hyper-V:Synthetic Disk Drive");
				drive["Parent"] = FullPath(controller);
				drive["AddressOnParent"] = (string)disk.Attribute("address");
				Dictionary<string, object> image = Defaults("Microsoft:Hyper-V:Virtual Hard Disk");
				image["Parent"] = FullPath(AddResource(settings, "Msvm_ResourceAllocationSettingData", drive));
				string file = Path.Combine(root, (string)disk.Attribute("file"));
				if (!File.Exists(file))
					CreateDisk(file, (int)disk.Attribute("sizeMB"));
				image["HostResource"] = new[] { file };
				AddResource(settings, "Msvm_StorageAllocationSettingData", image);
			}
			foreach (XElement nic in vm.Elements("nic"))
			{
				Dictionary<string, object> adapter = Defaults("Microsoft:Hyper-V:Synthetic Ethernet Port");
				adapter["ElementName"] = (string)nic.Attribute("name");
				adapter["StaticMacAddress"] = true;
				adapter["Address"] = (string)nic.Attribute("mac");
				Instance added = AddResource(settings, "Msvm_SyntheticEthernetPortSettingData", adapter);
				Instance vswitch = store.FirstOrDefault(i => i.ClassName == "Msvm_VirtualEthernetSwitch" && (string)i["ElementName"] == (string)nic.Attribute("switch"));
				if (vswitch == null)
					continue;
				Dictionary<string, object> connection = Defaults("Microsoft:Hyper-V:Ethernet Connection");
				connection["Parent"] = FullPath(added);
				connection["HostResource"] = new[] { FullPath(vswitch) };
				AddResource(settings, "Msvm_EthernetPortAllocationSettingData", connection);
			}
			ushort state = (ushort)(int)vm.Attribute("state");
			system.Values["EnabledState"] = state;
			// Seeded running machines show a fixed 60 seconds of uptime that never grows, unlike
			// Hyper-V, where OnTimeInMilliseconds keeps counting while the machine runs.
			system.Values["OnTimeInMilliseconds"] = state == 2 ? 60000UL : 0UL;
		}

		static void CreateDisk(string file, int sizeMB)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			ProcessStartInfo start = new ProcessStartInfo("qemu-img", string.Format("create -q -f vhdx \"{0}\" {1}M", file, sizeMB)) { UseShellExecute = false };
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException("qemu-img could not create the disk " + file);
			}
		}

		/// <summary>
		/// A resource pool with its default settings, reached pool -> capabilities -> settings.
		/// </summary>
		void Template(int type, string subtype, string className)
		{
			Instance pool = Add("Msvm_ResourcePool", "InstanceID", "Microsoft:" + subtype, "ResourceType", type, "ResourceSubType", subtype, "OtherResourceType", null, "Primordial", true);
			Instance capabilities = Add("Msvm_AllocationCapabilities", "InstanceID", "Microsoft:" + subtype + " Capabilities", "ResourceType", type, "ResourceSubType", subtype);
			Link("Msvm_ElementCapabilities", pool, capabilities);
			Instance defaults = Add(className, "InstanceID", @"Microsoft:Definition\" + subtype + @"\Default", "ResourceType", type, "ResourceSubType", subtype,
				"OtherResourceType", null, "ElementName", null, "Caption", null, "Parent", null, "Address", null, "AddressOnParent", null, "HostResource", null, "Connection", null);
			if (type == 10)
			{
				defaults.Values["StaticMacAddress"] = false;
				defaults.Values["VirtualSystemIdentifiers"] = null;
			}
			Link("Msvm_SettingsDefineCapabilities", capabilities, defaults, "ValueRole", 0, "ValueRange", 0);
		}

		Dictionary<string, object> Defaults(string subtype)
		{
			return Clone(store.First(i => (string)i["InstanceID"] == @"Microsoft:Definition\" + subtype + @"\Default").Values);
		}
		#endregion

		#region Store
		Instance Add(string className, params object[] pairs)
		{
			Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < pairs.Length; i += 2)
				values[(string)pairs[i]] = pairs[i + 1];
			return Add(className, (string)pairs[0], values);
		}

		Instance Add(string className, string key, Dictionary<string, object> values)
		{
			Instance instance = new Instance { ClassName = className, Key = key, Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) };
			foreach (KeyValuePair<string, object> p in values)
				instance.Values[p.Key] = Coerce(p.Key, p.Value);
			store.Add(instance);
			return instance;
		}

		void Link(string className, Instance group, Instance part, params object[] pairs)
		{
			Instance link = Add(className, new object[] { "InstanceID", NewId(), "GroupComponent", FullPath(group), "PartComponent", FullPath(part) }.Concat(pairs).ToArray());
			link.IsAssociation = true;
		}

		static object Coerce(string name, object value)
		{
			Type type;
			if (value == null || !schema.TryGetValue(name, out type) || value.GetType() == type)
				return value;
			if (!type.IsArray)
				return Convert.ChangeType(value is Enum ? Convert.ToInt64(value) : value, type, CultureInfo.InvariantCulture);
			Array from = (Array)value;
			Array to = Array.CreateInstance(type.GetElementType(), from.Length);
			for (int i = 0; i < from.Length; i++)
				to.SetValue(Convert.ChangeType(from.GetValue(i), type.GetElementType(), CultureInfo.InvariantCulture), i);
			return to;
		}

		static Dictionary<string, object> Clone(Dictionary<string, object> values)
		{
			Dictionary<string, object> copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, object> p in values)
				copy[p.Key] = p.Value is Array ? ((Array)p.Value).Clone() : p.Value;
			return copy;
		}

		static string NewId()
		{
			return Guid.NewGuid().ToString().ToUpperInvariant();
		}

		static string Namespace(string className)
		{
			return className.StartsWith("Msvm_") ? @"root\virtualization\v2" : @"root\cimv2";
		}

		static string FullPath(Instance instance)
		{
			return @"\\" + Environment.MachineName + @"\" + Namespace(instance.ClassName) + ":" + instance.RelPath;
		}

		static string Relative(string path)
		{
			return path.StartsWith(@"\\") && path.IndexOf(':') > 0 ? path.Substring(path.IndexOf(':') + 1) : path;
		}

		static bool SamePath(object a, string b)
		{
			return a is string && string.Equals(Relative((string)a), Relative(b), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The object a path Class.Key="value" (or 'value') names, or null.
		/// </summary>
		Instance Find(string path, bool required = false)
		{
			string key;
			string className = ParsePath(path, out key);
			Instance found = key == null ? null : store.FirstOrDefault(i => !i.IsAssociation && string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(Convert.ToString(i[i.Key], CultureInfo.InvariantCulture), key, StringComparison.OrdinalIgnoreCase));
			if (found == null && required)
				throw new HostError(string.Format("The object '{0}' was not found.", path));
			return found;
		}

		static string ParsePath(string path, out string key)
		{
			string rel = Relative(path ?? string.Empty);
			int dot = rel.IndexOf('.'), eq = rel.IndexOf('=');
			key = null;
			if (dot < 0 || eq < 0)
				return rel;
			System.Text.StringBuilder value = new System.Text.StringBuilder();
			for (int i = eq + 2; i < rel.Length - 1; i++)
				value.Append(rel[i] == '\\' ? rel[++i] : rel[i]);
			key = value.ToString();
			return rel.Substring(0, dot);
		}

		ManagementObject Copy(ManagementScope scope, Instance instance)
		{
			return new ManagementObject(scope, instance.ClassName, new ManagementPath(FullPath(instance)), Clone(instance.Values));
		}

		IEnumerable<Instance> Linked(Instance instance, string associationClass)
		{
			string path = instance.RelPath;
			foreach (Instance link in store.Where(i => i.IsAssociation && (associationClass == null || string.Equals(i.ClassName, associationClass, StringComparison.OrdinalIgnoreCase))).ToList())
			{
				if (SamePath(link["GroupComponent"], path))
					yield return Find((string)link["PartComponent"]);
				else if (SamePath(link["PartComponent"], path))
					yield return Find((string)link["GroupComponent"]);
			}
		}

		IEnumerable<Instance> Components(Instance settings, int resourceType)
		{
			return Linked(settings, Component).Where(i => i != null && Convert.ToInt32(i["ResourceType"]) == resourceType);
		}

		Instance RealizedSettings(string systemName)
		{
			return store.First(i => i.ClassName == "Msvm_VirtualSystemSettingData" && (string)i["VirtualSystemIdentifier"] == systemName && (string)i["VirtualSystemType"] == Realized);
		}

		void Remove(Instance instance)
		{
			if (!store.Contains(instance))
				return;
			store.Remove(instance);
			string path = instance.RelPath;
			foreach (Instance child in store.Where(i => SamePath(i["Parent"], path) || (i.ClassName == "Msvm_SyntheticEthernetPort" && Equals(i["DeviceID"], instance["InstanceID"]))).ToList())
				Remove(child);
			store.RemoveAll(i => i.IsAssociation && (SamePath(i["GroupComponent"], path) || SamePath(i["PartComponent"], path)));
		}
		#endregion

		#region Client calls
		public ManagementObject GetObject(ManagementScope scope, string path)
		{
			lock (sync)
			{
				Instance instance = Find(path);
				return instance == null ? null : Copy(scope, instance);
			}
		}

		public void PutObject(string path, Dictionary<string, object> values)
		{
			lock (sync)
			{
				Instance instance = Find(path);
				if (instance == null)
					throw new ManagementException(ManagementStatus.NotFound, "Not found");
				foreach (KeyValuePair<string, object> p in values)
					if (!string.Equals(p.Key, instance.Key, StringComparison.OrdinalIgnoreCase))
						instance.Values[p.Key] = Coerce(p.Key, p.Value);
			}
		}

		public List<ManagementObject> Query(ManagementScope scope, string text)
		{
			WqlQuery query = new WqlQuery(text);
			lock (sync)
			{
				if (query.ClassName == "CIM_DataFile" || query.ClassName == "Win32_Directory")
					return FileObjects(scope, query);
				return store.Where(i => !i.IsAssociation && string.Equals(i.ClassName, query.ClassName, StringComparison.OrdinalIgnoreCase) && query.Matches(i.Values))
					.Select(i => Copy(scope, i)).ToList();
			}
		}

		public List<ManagementObject> GetRelated(ManagementScope scope, string path, string relatedClass, string associationClass)
		{
			lock (sync)
			{
				Instance instance = Find(path, true);
				return Linked(instance, associationClass).Where(i => i != null && (relatedClass == null || string.Equals(i.ClassName, relatedClass, StringComparison.OrdinalIgnoreCase)))
					.Distinct().Select(i => Copy(scope, i)).ToList();
			}
		}

		public List<ManagementObject> GetRelationships(ManagementScope scope, string path, string associationClass)
		{
			lock (sync)
			{
				string rel = Find(path, true).RelPath;
				return store.Where(i => i.IsAssociation && string.Equals(i.ClassName, associationClass, StringComparison.OrdinalIgnoreCase) &&
					(SamePath(i["GroupComponent"], rel) || SamePath(i["PartComponent"], rel))).Select(i => Copy(scope, i)).ToList();
			}
		}

		/// <summary>
		/// Folders and files of this machine as Win32_Directory / CIM_DataFile, found by Name or by
		/// Drive + Path; a WMI name is the local path with backslashes.
		/// </summary>
		List<ManagementObject> FileObjects(ManagementScope scope, WqlQuery query)
		{
			bool folders = query.ClassName == "Win32_Directory";
			// Only a query that asks for Name, or for Path with an optional Drive, finds anything
			// here; any other CIM_DataFile or Win32_Directory query gives an empty list, where
			// Windows would search its file system.
			string name = query.Wanted("Name"), folder = query.Wanted("Path");
			IEnumerable<string> paths = new string[0];
			if (name != null)
				paths = new[] { Local(name) };
			else if (folder != null && Directory.Exists(Local((query.Wanted("Drive") ?? string.Empty) + folder)))
				paths = folders ? Directory.GetDirectories(Local((query.Wanted("Drive") ?? string.Empty) + folder)) : Directory.GetFiles(Local((query.Wanted("Drive") ?? string.Empty) + folder));

			List<ManagementObject> result = new List<ManagementObject>();
			foreach (string path in paths.Where(p => folders ? Directory.Exists(p) : File.Exists(p)))
			{
				Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				values["Name"] = path.Replace('/', '\\');
				// Drive is left empty and Name is the local path with its slashes turned to
				// backslashes, whereas Windows puts a drive letter such as c: in Drive and starts
				// Name with it.
				values["Drive"] = string.Empty;
				values["Path"] = Path.GetDirectoryName(path).Replace('/', '\\').TrimEnd('\\') + @"\";
				values["FileName"] = Path.GetFileNameWithoutExtension(path);
				values["Extension"] = Path.GetExtension(path).TrimStart('.');
				if (!folders)
					values["FileSize"] = (ulong)new FileInfo(path).Length;
				if (query.Matches(values))
					result.Add(new ManagementObject(scope, query.ClassName, new ManagementPath(query.ClassName + ".Name=\"" + ((string)values["Name"]).Replace(@"\", @"\\") + "\""), values));
			}
			return result;
		}

		static string Local(string wmiPath)
		{
			return wmiPath.Replace('\\', '/');
		}

		public ManagementBaseObject InvokeMethod(ManagementScope scope, string path, string method, ManagementBaseObject inParams)
		{
			lock (sync)
			{
				string key;
				if (ParsePath(path, out key) == "Win32_Directory" && method == "Delete")
				{
					if (key == null || !Directory.Exists(Local(key)))
						throw new ManagementException(ManagementStatus.NotFound, "Not found");
					Directory.Delete(Local(key), true);
					return Result(0);
				}
				Instance target = Find(path);
				if (target == null)
					throw new ManagementException(ManagementStatus.NotFound, "Not found");
				try
				{
					switch (method)
					{
						case "DefineSystem": return DefineSystem(inParams);
						case "DestroySystem": return DestroySystem(inParams);
						case "ModifySystemSettings": return ModifySystemSettings(inParams);
						case "ModifyResourceSettings": return ModifyResourceSettings(inParams);
						case "AddResourceSettings": return AddResourceSettings(inParams);
						case "RemoveResourceSettings": return RemoveResourceSettings(inParams);
						case "AddFeatureSettings": return AddFeatureSettings(inParams);
						case "RequestStateChange": return RequestStateChange(target, inParams);
						case "CreateSnapshot": return CreateSnapshot(inParams);
						case "DestroySnapshot": return DestroySnapshot(inParams);
						case "ExportSystemDefinition": return ExportSystemDefinition(inParams);
					}
				}
				catch (Exception e)
				{
					// The host's rules, bad values and file errors alike end the method's job with the error.
					return Job(e.Message);
				}
				throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method " + method);
			}
		}

		static ManagementBaseObject Result(uint returnValue, params object[] pairs)
		{
			ManagementBaseObject result = new ManagementBaseObject("__PARAMETERS");
			result["ReturnValue"] = returnValue;
			for (int i = 0; i < pairs.Length; i += 2)
				result[(string)pairs[i]] = pairs[i + 1];
			return result;
		}

		/// <summary>
		/// A method that ran as a job: finished (error null) or failed with the error.
		/// </summary>
		ManagementBaseObject Job(string error, params object[] pairs)
		{
			// The job is stored already ended at 100 percent, either completed (7) or failed (10);
			// Hyper-V hands back jobs that may still be running, and callers poll them until they
			// end.
			Instance job = Add("Msvm_ConcreteJob", "InstanceID", NewId(), "JobState", error == null ? 7 : 10, "PercentComplete", 100,
				"ErrorCode", error == null ? 0 : 32768, "ErrorDescription", error, "ElementName", "Hyper-V job");
			return Result(4096, new object[] { "Job", FullPath(job) }.Concat(pairs).ToArray());
		}
		#endregion

		#region Methods
		Instance DefineMachine(string id, int generation, Dictionary<string, object> settings)
		{
			Instance system = Add("Msvm_ComputerSystem", "Name", id, "CreationClassName", "Msvm_ComputerSystem", "ElementName", settings["ElementName"],
				"Caption", "Virtual Machine", "EnabledState", 3, "OnTimeInMilliseconds", 0, "Status", "OK");
			Instance vssd = Add("Msvm_VirtualSystemSettingData", "InstanceID", "Microsoft:" + id, "VirtualSystemIdentifier", id, "ElementName", settings["ElementName"],
				"VirtualSystemType", Realized, "VirtualSystemSubType", "Microsoft:Hyper-V:SubType:" + generation, "BootOrder", new ushort[] { 2, 0, 1, 3 }, "BIOSNumLock", false);
			foreach (KeyValuePair<string, object> p in settings.Where(p => p.Value != null && !fixedKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
				vssd.Values[p.Key] = Coerce(p.Key, p.Value);
			Link("Msvm_SettingsDefineState", system, vssd);
			Link(Component, vssd, Add("Msvm_ProcessorSettingData", "InstanceID", "Microsoft:" + id + @"\B637F346-6A0E-4DEC-AF52-BD70CB80A21D\0", "ResourceType", 3,
				"ResourceSubType", "Microsoft:Hyper-V:Processor", "ElementName", "Processor", "VirtualQuantity", 1, "Limit", 100000, "Reservation", 0, "Weight", 100, "LimitCPUID", false, "LimitProcessorFeatures", false));
			Link(Component, vssd, Add("Msvm_MemorySettingData", "InstanceID", "Microsoft:" + id + @"\4764334D-E001-4176-82EE-5594EC9B530E", "ResourceType", 4,
				"ResourceSubType", "Microsoft:Hyper-V:Memory", "ElementName", "Memory", "VirtualQuantity", 512));
			for (int i = 0; generation == 1 && i < 2; i++)
				AddResource(vssd, "Msvm_ResourceAllocationSettingData", Defaults("Microsoft:Hyper-V:Emulated IDE Controller"));
			return system;
		}

		/// <summary>
		/// Adds a device to a machine's settings with the host's rules: controllers per type, drive
		/// slots per controller, existing image files, valid static MAC addresses, existing switches.
		/// </summary>
		Instance AddResource(Instance settings, string className, Dictionary<string, object> values)
		{
			string system = (string)settings["VirtualSystemIdentifier"];
			int type = Convert.ToInt32(values["ResourceType"]);
			Instance parent = values.ContainsKey("Parent") && values["Parent"] != null ? Find((string)values["Parent"]) : null;
			if (parent != null && !Linked(settings, Component).Contains(parent))
				parent = null;
			int parentType = parent == null ? 0 : Convert.ToInt32(parent["ResourceType"]);
			string id;
			switch (type)
			{
				case 5:
				case 6:
					int count = Components(settings, type).Count();
					if (type == 5 && ((string)settings["VirtualSystemSubType"]).EndsWith("2"))
						throw new HostError("A generation 2 virtual machine has no IDE controllers.");
					if (count >= (type == 5 ? 2 : 4))
						throw new HostError("No more controllers of this type can be added to the virtual machine.");
					values["Address"] = type == 5 ? count.ToString() : null;
					values["ElementName"] = type == 5 ? "IDE Controller " + count : "SCSI Controller";
					id = "Microsoft:" + system + @"\" + NewId() + @"\" + (type == 5 ? count : 0);
					break;
				case 16:
				case 17:
					if (parentType != 5 && parentType != 6)
						throw new HostError("The drive must be attached to a controller of the virtual machine.");
					string address = values["AddressOnParent"] as string;
					int slot;
					if (!int.TryParse(address, out slot) || slot < 0 || slot >= (parentType == 5 ? 2 : 64))
						throw new HostError(string.Format("'{0}' is not a free location on {1}.", address, parent["ElementName"]));
					id = parent["InstanceID"] + @"\" + slot + @"\D";
					if (store.Any(i => Equals(i["InstanceID"], id)))
						throw new HostError(string.Format("'{0}' is not a free location on {1}.", address, parent["ElementName"]));
					values["AddressOnParent"] = slot.ToString();
					values["ElementName"] = type == 17 ? "Hard Drive" : "DVD Drive";
					break;
				case 31:
					if (parentType != 16 && parentType != 17)
						throw new HostError("The disk image must be attached to a drive of the virtual machine.");
					string[] files = values["HostResource"] as string[];
					if (files == null || files.Length != 1 || !File.Exists(files[0]))
						throw new HostError(string.Format("The system cannot find the file specified: '{0}'.", files == null ? null : string.Join(", ", files)));
					id = ((string)parent["InstanceID"]).Substring(0, ((string)parent["InstanceID"]).Length - 1) + "L";
					values["ElementName"] = "Hard Disk Image";
					break;
				case 10:
					string mac = values["Address"] as string;
					if (true.Equals(Coerce("StaticMacAddress", values["StaticMacAddress"])))
					{
						if (mac == null || !System.Text.RegularExpressions.Regex.IsMatch(mac, "^[0-9A-Fa-f]{12}$"))
							throw new HostError(string.Format("'{0}' is not a valid static MAC address.", mac));
					}
					else
						values["Address"] = mac = "00155D" + random.Next(0x1000000).ToString("X6");
					id = "Microsoft:" + system + @"\" + NewId();
					Add("Msvm_SyntheticEthernetPort", "DeviceID", id, "SystemName", system, "ElementName", values["ElementName"], "PermanentAddress", mac);
					break;
				case 33:
					string[] switches = values["HostResource"] as string[];
					if (parentType != 10)
						throw new HostError("The connection must be attached to a network adapter of the virtual machine.");
					Instance vswitch = switches == null || switches.Length != 1 ? null : Find(switches[0]);
					if (vswitch == null || vswitch.ClassName != "Msvm_VirtualEthernetSwitch")
						throw new HostError("The virtual switch was not found.");
					id = parent["InstanceID"] + @"\C";
					values["ElementName"] = "Ethernet Connection";
					break;
				default:
					// Hyper-V accepts more device types than the ones handled above; every other
					// type is refused here, and InvokeMethod turns that refusal into a failed job.
					throw new HostError(string.Format("Resources of type {0} ({1}) can't be added on this host.", type, values["ResourceSubType"]));
			}
			values["InstanceID"] = id;
			values["Caption"] = values["ElementName"];
			Instance resource = Add(className, "InstanceID", values);
			Link(Component, settings, resource);
			return resource;
		}

		Instance MachineOf(string path)
		{
			Instance found = Find(path, true);
			if (found.ClassName == "Msvm_VirtualSystemSettingData")
				return found;
			if (found.ClassName != "Msvm_ComputerSystem" || found["OnTimeInMilliseconds"] == null)
				throw new HostError(string.Format("'{0}' is not a virtual machine.", path));
			return found;
		}

		ManagementBaseObject DefineSystem(ManagementBaseObject inParams)
		{
			string className;
			Dictionary<string, object> settings = InstanceText.Read(inParams["SystemSettings"] as string, out className);
			object name;
			if (!settings.TryGetValue("ElementName", out name) || string.IsNullOrEmpty(name as string))
				throw new HostError("The virtual machine name is not valid.");
			object subtype;
			int generation = settings.TryGetValue("VirtualSystemSubType", out subtype) && Convert.ToString(subtype).EndsWith("2") ? 2 : 1;
			return Result(0, "ResultingSystem", FullPath(DefineMachine(NewId(), generation, settings)));
		}

		ManagementBaseObject DestroySystem(ManagementBaseObject inParams)
		{
			Instance system = MachineOf(inParams["AffectedSystem"] as string);
			if (Convert.ToInt32(system["EnabledState"]) != 3)
				return Result(32775);
			foreach (Instance settings in store.Where(i => i.ClassName == "Msvm_VirtualSystemSettingData" && Equals(i["VirtualSystemIdentifier"], system["Name"])).ToList())
			{
				foreach (Instance resource in Linked(settings, Component).Where(i => i != null).ToList())
					Remove(resource);
				Remove(settings);
			}
			Remove(system);
			return Result(0);
		}

		ManagementBaseObject ModifySystemSettings(ManagementBaseObject inParams)
		{
			string className;
			Dictionary<string, object> settings = InstanceText.Read(inParams["SystemSettings"] as string, out className);
			Instance target = Find(className + ".InstanceID=\"" + Convert.ToString(settings["InstanceID"]).Replace(@"\", @"\\") + "\"", true);
			foreach (KeyValuePair<string, object> p in settings.Where(p => !fixedKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
				target.Values[p.Key] = Coerce(p.Key, p.Value);
			return Result(0);
		}

		ManagementBaseObject ModifyResourceSettings(ManagementBaseObject inParams)
		{
			List<string> paths = new List<string>();
			foreach (string text in (string[])inParams["ResourceSettings"])
			{
				string className;
				Dictionary<string, object> values = InstanceText.Read(text, out className);
				Instance target = Find(className + ".InstanceID=\"" + Convert.ToString(values["InstanceID"]).Replace(@"\", @"\\") + "\"", true);
				Dictionary<string, object> changed = Clone(target.Values);
				foreach (KeyValuePair<string, object> p in values)
					changed[p.Key] = Coerce(p.Key, p.Value);
				int type = Convert.ToInt32(changed["ResourceType"]);
				ulong quantity = Convert.ToUInt64(changed["VirtualQuantity"]);
				// The cap is the sum of NumberOfCores over the Win32_Processor objects, whereas
				// Hyper-V caps at the host's logical processors, so on a host with hyper-threading
				// Hyper-V allows counts that this stub refuses.
				if (type == 3 && (quantity < 1 || quantity > (ulong)store.Where(i => i.ClassName == "Win32_Processor").Sum(i => (long)(uint)i["NumberOfCores"])))
					throw new HostError(string.Format("The virtual machine can't have {0} processors on this host.", quantity));
				if (type == 3 && (Convert.ToUInt32(changed["Weight"]) < 1 || Convert.ToUInt32(changed["Weight"]) > 10000 || Convert.ToUInt64(changed["Limit"]) > 100000 || Convert.ToUInt64(changed["Reservation"]) > Convert.ToUInt64(changed["Limit"])))
					throw new HostError("The processor weight, limit or reservation is out of range.");
				if (type == 4 && (quantity < 32 || quantity % 2 != 0))
					throw new HostError(string.Format("{0} MB is not a valid memory size.", quantity));
				target.Values = changed;
				paths.Add(FullPath(target));
			}
			return Result(0, "ResultingResourceSettings", paths.ToArray());
		}

		ManagementBaseObject AddResourceSettings(ManagementBaseObject inParams)
		{
			Instance machine = MachineOf(Convert.ToString(inParams["AffectedConfiguration"]));
			Instance settings = machine.ClassName == "Msvm_ComputerSystem" ? RealizedSettings((string)machine["Name"]) : machine;
			List<string> paths = new List<string>();
			foreach (string text in (string[])inParams["ResourceSettings"])
			{
				string className;
				Dictionary<string, object> values = InstanceText.Read(text, out className);
				paths.Add(FullPath(AddResource(settings, className, values)));
			}
			return Result(0, "ResultingResourceSettings", paths.ToArray());
		}

		ManagementBaseObject RemoveResourceSettings(ManagementBaseObject inParams)
		{
			foreach (string path in (string[])inParams["ResourceSettings"])
				Remove(Find(path, true));
			return Result(0);
		}

		ManagementBaseObject AddFeatureSettings(ManagementBaseObject inParams)
		{
			Instance connection = Find(Convert.ToString(inParams["AffectedConfiguration"]), true);
			if (Convert.ToInt32(connection["ResourceType"]) != 33)
				throw new HostError("Features can only be added to an Ethernet connection.");
			List<string> paths = new List<string>();
			foreach (string text in (string[])inParams["FeatureSettings"])
			{
				string className;
				Dictionary<string, object> values = InstanceText.Read(text, out className);
				values["InstanceID"] = connection["InstanceID"] + @"\" + NewId();
				Instance feature = Add(className, "InstanceID", values);
				Link("Msvm_EthernetPortSettingDataComponent", connection, feature);
				paths.Add(FullPath(feature));
			}
			return Result(0, "ResultingFeatureSettings", paths.ToArray());
		}

		/// <summary>
		/// Running 2, Off 3, Paused 32768, Saved 32769, Reboot 10 / Reset 11 from the states that
		/// allow them; anything else is refused as an invalid state.
		/// </summary>
		ManagementBaseObject RequestStateChange(Instance target, ManagementBaseObject inParams)
		{
			if (target.ClassName != "Msvm_ComputerSystem" || target["OnTimeInMilliseconds"] == null)
				return Result(32775);
			ushort requested = Convert.ToUInt16(inParams["RequestedState"]);
			ushort state = Convert.ToUInt16(target["EnabledState"]);
			bool allowed;
			switch (requested)
			{
				case 2: allowed = state == 3 || state == 32768 || state == 32769; break;
				case 3: allowed = state == 2 || state == 32768 || state == 32769; break;
				case 32768: allowed = state == 2; break;
				case 32769: allowed = state == 2 || state == 32768; break;
				case 10:
				case 11: allowed = state == 2; requested = 2; break;
				default: return Result(32773);
			}
			if (!allowed)
				return Result(32775);
			// The state changes at once, and the job returned has already ended; on Hyper-V the
			// machine passes through intermediate states such as starting before it reaches the
			// new one.
			target.Values["EnabledState"] = requested;
			// For every state but Off, OnTimeInMilliseconds is set to a fixed 1000 that never
			// grows, where Hyper-V counts real uptime.
			target.Values["OnTimeInMilliseconds"] = requested == 3 ? 0UL : 1000UL;
			return Job(null);
		}

		ManagementBaseObject CreateSnapshot(ManagementBaseObject inParams)
		{
			Instance system = MachineOf(inParams["AffectedSystem"] as string);
			Instance settings = RealizedSettings((string)system["Name"]);
			string from = "Microsoft:" + system["Name"], to = "Microsoft:" + NewId();
			Dictionary<string, object> values = Clone(settings.Values);
			values["InstanceID"] = to;
			values["VirtualSystemType"] = SnapshotType;
			values["ElementName"] = system["ElementName"] + " - (" + DateTime.Now.ToString("M/d/yyyy - h:mm:ss tt", CultureInfo.InvariantCulture) + ")";
			Instance snapshot = Add("Msvm_VirtualSystemSettingData", "InstanceID", values);
			foreach (Instance resource in Linked(settings, Component).Where(i => i != null).ToList())
			{
				// The copied disk image settings keep pointing at the machine's same image files;
				// a Hyper-V checkpoint instead moves the machine onto new differencing disks.
				Dictionary<string, object> copy = Clone(resource.Values);
				copy["InstanceID"] = ((string)copy["InstanceID"]).Replace(from, to);
				if (copy.ContainsKey("Parent") && copy["Parent"] != null)
					copy["Parent"] = ((string)copy["Parent"]).Replace(from, to);
				Link(Component, snapshot, Add(resource.ClassName, "InstanceID", copy));
			}
			store.RemoveAll(i => i.IsAssociation && i.ClassName == "Msvm_MostCurrentSnapshotInBranch" && SamePath(i["GroupComponent"], system.RelPath));
			Link("Msvm_MostCurrentSnapshotInBranch", system, snapshot);
			Link("Msvm_SnapshotOfVirtualSystem", system, snapshot);
			return Job(null, "ResultingSnapshot", FullPath(snapshot));
		}

		ManagementBaseObject DestroySnapshot(ManagementBaseObject inParams)
		{
			Instance snapshot = Find(inParams["AffectedSnapshot"] as string, true);
			if ((string)snapshot["VirtualSystemType"] != SnapshotType)
				throw new HostError("The object is not a snapshot.");
			// Only the snapshot's objects are removed, and no disk file is touched; Hyper-V merges
			// a deleted checkpoint's differencing disk back into its parent.
			foreach (Instance resource in Linked(snapshot, Component).Where(i => i != null).ToList())
				Remove(resource);
			Remove(snapshot);
			return Job(null);
		}

		/// <summary>
		/// Writes &lt;dir&gt;[\&lt;name&gt;]\Virtual Machines\&lt;id&gt;.xml and copies the disk images of the
		/// machine (or of the snapshot asked for) to Virtual Hard Disks.
		/// </summary>
		ManagementBaseObject ExportSystemDefinition(ManagementBaseObject inParams)
		{
			Instance system = MachineOf(inParams["ComputerSystem"] as string);
			string className;
			Dictionary<string, object> options = InstanceText.Read(inParams["ExportSettingData"] as string, out className);
			Instance settings = RealizedSettings((string)system["Name"]);
			object value;
			if (options.TryGetValue("CopySnapshotConfiguration", out value) && Convert.ToInt32(value) == 2)
				settings = Find(options["SnapshotVirtualSystem"] as string, true);
			string folder = inParams["ExportDirectory"] as string;
			if (string.IsNullOrEmpty(folder))
				throw new HostError("The export folder is not valid.");
			if (options.TryGetValue("CreateVmExportSubdirectory", out value) && true.Equals(Coerce("CreateVmExportSubdirectory", value)))
				folder = Path.Combine(folder, (string)system["ElementName"]);
			if (Directory.Exists(Path.Combine(folder, "Virtual Machines")))
				throw new HostError(string.Format("The folder '{0}' already holds an exported virtual machine.", folder));
			string disks = Directory.CreateDirectory(Path.Combine(folder, "Virtual Hard Disks")).FullName;
			foreach (Instance image in Components(settings, 31))
			{
				string file = ((string[])image["HostResource"])[0];
				// A Windows host's path: '\' separates as '/' does.
				File.Copy(file, Path.Combine(disks, file.Substring(file.LastIndexOfAny(new[] { '/', '\\' }) + 1)), true);
			}
			Directory.CreateDirectory(Path.Combine(folder, "Virtual Machines"));
			// Only the settings object's own values are written, not its devices; a Hyper-V export
			// also records those devices in the machine's configuration file.
			File.WriteAllText(Path.Combine(folder, "Virtual Machines", system["Name"] + ".xml"), InstanceText.Write(settings.ClassName, settings.Values));
			return Job(null);
		}
		#endregion
	}
}
