// Stand-in for the inventory of a VMware ESX host (and of the vCenter that manages it): one in-process
// state shared by every VimPortTypeClient, read from inventory.xml ($VIM25_INVENTORY, else the file
// in the program's folder). Power, clone and destroy change it; the disks live in the datastore folder
// served by EsxDatastore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LorreTro.Migration.VMware.Vim25Api
{
	internal sealed class EsxEntity
	{
		public readonly ManagedObjectReference Ref;
		public readonly Dictionary<string, object> Props = new Dictionary<string, object>();

		public EsxEntity(string type, string value)
		{
			Ref = new ManagedObjectReference { type = type, Value = value };
		}

		public string Type { get { return Ref.type; } }

		public IEnumerable<EsxEntity> Refs(string property)
		{
			object value;
			Props.TryGetValue(property, out value);
			var one = value as EsxEntity;
			return one != null ? new[] { one } : (value as List<EsxEntity> ?? new List<EsxEntity>());
		}

		// A dotted path ("config.firmware", "info.state") walks the fields of the property's value.
		public object Get(string path)
		{
			var parts = path.Split('.');
			object value;
			if (!Props.TryGetValue(parts[0], out value))
				return null;
			if (value is EsxEntity)
				value = ((EsxEntity)value).Ref;
			else if (value is List<EsxEntity>)
				value = ((List<EsxEntity>)value).Select(e => e.Ref).ToArray();
			for (int i = 1; i < parts.Length && value != null; i++)
			{
				// Indexed paths such as config.hardware.device[2000], which vSphere accepts, find
				// no field here and give null.
				var field = value.GetType().GetField(parts[i]);
				value = field == null ? null : field.GetValue(value);
			}
			return value;
		}
	}

	internal static class EsxInventory
	{
		public static readonly object Lock = new object();
		public static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
		public static readonly EsxEntity RootFolder;
		public static readonly string DatacenterName;
		static readonly Dictionary<string, EsxEntity> entities = new Dictionary<string, EsxEntity>();
		static readonly EsxEntity vmFolder, host;
		static int next;

		static string ProgramFolder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

		public static string DatastoreRoot
		{
			get { return Environment.GetEnvironmentVariable("VIM25_DATASTORE") ?? Path.Combine(ProgramFolder, "datastore"); }
		}

		static EsxInventory()
		{
			var root = XDocument.Load(Environment.GetEnvironmentVariable("VIM25_INVENTORY") ?? Path.Combine(ProgramFolder, "inventory.xml")).Root;
			foreach (var account in root.Elements("account"))
				Accounts[(string)account.Attribute("user")] = (string)account.Attribute("password");
			DatacenterName = (string)root.Attribute("datacenter");
			RootFolder = Add("Folder", "ha-folder-root", "Datacenters", null);
			var datacenter = Add("Datacenter", "ha-datacenter", DatacenterName, RootFolder);
			var hostFolder = Add("Folder", "ha-folder-host", "host", datacenter);
			vmFolder = Add("Folder", "ha-folder-vm", "vm", datacenter);
			datacenter.Props["hostFolder"] = hostFolder;
			datacenter.Props["vmFolder"] = vmFolder;
			var computeResource = Add("ComputeResource", "ha-compute-res", (string)root.Attribute("host"), hostFolder);
			host = Add("HostSystem", "ha-host", (string)root.Attribute("host"), computeResource);
			computeResource.Props["host"] = new List<EsxEntity> { host };
			host.Props["vm"] = new List<EsxEntity>();

			foreach (var vm in root.Elements("vm"))
			{
				var devices = new List<VirtualDevice>
				{
					new VirtualIDEController { key = 200, busNumber = 0, deviceInfo = new Description { label = "IDE 0" } },
					new VirtualIDEController { key = 201, busNumber = 1, deviceInfo = new Description { label = "IDE 1" } },
					new VirtualSCSIController { key = 1000, busNumber = 0, deviceInfo = new Description { label = "SCSI controller 0" } }
				};
				foreach (var disk in vm.Elements("disk"))
				{
					var n = devices.OfType<VirtualDisk>().Count();
					devices.Add(new VirtualDisk
					{
						key = 2000 + n, controllerKey = (string)disk.Attribute("controller") == "ide" ? 200 : 1000, unitNumber = n,
						deviceInfo = new Description { label = "Hard disk " + (n + 1), summary = (string)disk.Attribute("capacityKB") + " KB" },
						backing = new VirtualDeviceFileBackingInfo { fileName = (string)disk.Attribute("file") },
						capacityInKB = (long)disk.Attribute("capacityKB")
					});
				}
				if (vm.Element("cdrom") != null)
					devices.Add(new VirtualCdrom { key = 3000, controllerKey = 201, unitNumber = 0, deviceInfo = new Description { label = "CD/DVD drive 1" } });
				foreach (var nic in vm.Elements("nic"))
				{
					var n = devices.OfType<VirtualEthernetCard>().Count();
					devices.Add(new VirtualEthernetCard
					{
						key = 4000 + n, macAddress = (string)nic.Attribute("mac"),
						deviceInfo = new Description { label = "Network adapter " + (n + 1), summary = (string)nic.Attribute("network") }
					});
				}
				var added = AddVm(vmFolder, (string)vm.Attribute("name"), (string)vm.Attribute("guest"), (int)vm.Attribute("cpus"), (int)vm.Attribute("memoryMB"),
					(string)vm.Attribute("firmware") ?? "bios", (string)vm.Attribute("notes"), devices.ToArray(),
					(VirtualMachinePowerState)Enum.Parse(typeof(VirtualMachinePowerState), (string)vm.Attribute("power")));
				if (vm.Element("snapshot") != null)
					added.Props["snapshot"] = new VirtualMachineSnapshotInfo { rootSnapshotList = Snapshots(vm) };
			}
		}

		static VirtualMachineSnapshotTree[] Snapshots(XElement parent)
		{
			return parent.Elements("snapshot").Select(s => new VirtualMachineSnapshotTree
			{
				name = (string)s.Attribute("name"),
				snapshot = new ManagedObjectReference { type = "VirtualMachineSnapshot", Value = "snapshot-" + ++next },
				childSnapshotList = Snapshots(s)
			}).ToArray();
		}

		static EsxEntity Add(string type, string value, string name, EsxEntity parent)
		{
			var entity = entities[value] = new EsxEntity(type, value);
			if (name != null)
				entity.Props["name"] = name;
			if (parent != null)
			{
				entity.Props["parent"] = parent;
				if (parent.Type == "Folder")
				{
					if (!parent.Props.ContainsKey("childEntity"))
						parent.Props["childEntity"] = new List<EsxEntity>();
					((List<EsxEntity>)parent.Props["childEntity"]).Add(entity);
				}
			}
			return entity;
		}

		static EsxEntity AddVm(EsxEntity folder, string name, string guest, int cpus, int memoryMB, string firmware, string notes,
			VirtualDevice[] devices, VirtualMachinePowerState power)
		{
			var vm = Add("VirtualMachine", (++next).ToString(), name, folder);
			((List<EsxEntity>)host.Props["vm"]).Add(vm);
			var runtime = new VirtualMachineRuntimeInfo { powerState = power };
			var disk = devices.OfType<VirtualDisk>().Select(d => ((VirtualDeviceFileBackingInfo)d.backing).fileName).FirstOrDefault();
			vm.Props["runtime"] = runtime;
			vm.Props["summary"] = new VirtualMachineSummary { config = new VirtualMachineConfigSummary { guestFullName = guest }, runtime = runtime };
			vm.Props["config"] = new VirtualMachineConfigInfo
			{
				name = name, annotation = notes, firmware = firmware,
				hardware = new VirtualHardware { numCPU = cpus, memoryMB = memoryMB, device = devices },
				extraConfig = new[] { new OptionValue { key = "nvram", value = name + ".nvram" } },
				files = new VirtualMachineFileInfo { vmPathName = disk == null ? null : disk.Substring(0, disk.LastIndexOf('/') + 1) + name + ".vmx" }
			};
			return vm;
		}

		public static EsxEntity Find(ManagedObjectReference mor)
		{
			EsxEntity entity;
			// A missing or mistyped reference raises a plain FaultException with the message of
			// vSphere's ManagedObjectNotFound fault but none of its typed detail.
			if (mor == null || !entities.TryGetValue(mor.Value, out entity) || entity.Type != mor.type)
				throw new FaultException("The object has already been deleted or has not been completely created");
			return entity;
		}

		/// <summary>
		/// The task is created already finished, success or error at 100 percent, unlike vSphere,
		/// where a task starts queued or running while the work goes on.
		/// </summary>
		public static EsxEntity Task(string error)
		{
			var task = Add("Task", "haTask-" + ++next, null, null);
			task.Props["info"] = new TaskInfo
			{
				state = error == null ? TaskInfoState.success : TaskInfoState.error, progress = 100,
				error = error == null ? null : new LocalizedMethodFault { localizedMessage = error }
			};
			return task;
		}

		public static VirtualMachineRuntimeInfo Runtime(EsxEntity vm)
		{
			return (VirtualMachineRuntimeInfo)vm.Props["runtime"];
		}

		public static string Power(EsxEntity vm, VirtualMachinePowerState to, params VirtualMachinePowerState[] from)
		{
			if (!from.Contains(Runtime(vm).powerState))
				return string.Format("The attempted operation cannot be performed in the current state ({0}).", Runtime(vm).powerState);
			Runtime(vm).powerState = to;
			return null;
		}

		// Datastore path "[datastore1] web01/web01.vmdk" -> {datastore}/datastore1/web01/web01.vmdk
		static string LocalPath(string datastorePath)
		{
			var match = Regex.Match(datastorePath, @"^\[(.+?)\] (.+)$");
			return Path.Combine(DatastoreRoot, match.Groups[1].Value, match.Groups[2].Value);
		}

		// The disk's descriptor and extents: "web01.vmdk", "web01-flat.vmdk", ...
		static string[] DiskFiles(string datastorePath)
		{
			var path = LocalPath(datastorePath);
			var name = Path.GetFileNameWithoutExtension(path);
			return !Directory.Exists(Path.GetDirectoryName(path)) ? new string[0] : Directory.GetFiles(Path.GetDirectoryName(path))
				.Where(f => Path.GetFileName(f) == name + ".vmdk" || Path.GetFileName(f).StartsWith(name + "-")).ToArray();
		}

		static IEnumerable<VirtualDisk> Disks(EsxEntity vm)
		{
			return ((VirtualMachineConfigInfo)vm.Props["config"]).hardware.device.OfType<VirtualDisk>();
		}

		// A full clone: the clone's disks are copies of the source's, in a folder named after the clone.
		public static string Clone(EsxEntity vm, EsxEntity folder, string name, VirtualMachineCloneSpec spec)
		{
			// Names are checked across every machine, whereas vSphere only requires names to be
			// unique within the target folder.
			if (entities.Values.Any(e => e.Type == "VirtualMachine" && (string)e.Props["name"] == name))
				return string.Format("The name '{0}' already exists.", name);
			var config = (VirtualMachineConfigInfo)vm.Props["config"];
			var devices = config.hardware.device.ToArray();
			for (int i = 0; i < devices.Length; i++)
			{
				var disk = devices[i] as VirtualDisk;
				if (disk == null)
					continue;
				var source = ((VirtualDeviceFileBackingInfo)disk.backing).fileName;
				var files = DiskFiles(source);
				if (!File.Exists(LocalPath(source)))
					return string.Format("File {0} was not found", source);
				// The copy keeps the source's file names: [datastore1] web01/web01.vmdk cloned as
				// web02 becomes [datastore1] web02/web01.vmdk, where vSphere names the copied
				// disks after the clone, as web02.vmdk.
				var target = source.Substring(0, source.IndexOf(']') + 2) + name + source.Substring(source.LastIndexOf('/'));
				Directory.CreateDirectory(Path.GetDirectoryName(LocalPath(target)));
				foreach (var file in files)
					File.Copy(file, Path.Combine(Path.GetDirectoryName(LocalPath(target)), Path.GetFileName(file)), true);
				devices[i] = new VirtualDisk
				{
					key = disk.key, controllerKey = disk.controllerKey, unitNumber = disk.unitNumber, deviceInfo = disk.deviceInfo,
					capacityInKB = disk.capacityInKB, backing = new VirtualDeviceFileBackingInfo { fileName = target }
				};
			}
			// spec.template is never read, so the copy is never a template as in vSphere when that
			// flag is set.
			AddVm(folder, name, ((VirtualMachineSummary)vm.Props["summary"]).config.guestFullName, config.hardware.numCPU, config.hardware.memoryMB,
				config.firmware, config.annotation, devices, spec.powerOn ? VirtualMachinePowerState.poweredOn : VirtualMachinePowerState.poweredOff);
			return null;
		}

		// Removes the machine from the inventory and its disk files from the datastore.
		public static string Destroy(EsxEntity vm)
		{
			if (Runtime(vm).powerState != VirtualMachinePowerState.poweredOff)
				return string.Format("The attempted operation cannot be performed in the current state ({0}).", Runtime(vm).powerState);
			foreach (var disk in Disks(vm))
			{
				var path = LocalPath(((VirtualDeviceFileBackingInfo)disk.backing).fileName);
				foreach (var file in DiskFiles(((VirtualDeviceFileBackingInfo)disk.backing).fileName))
					File.Delete(file);
				if (Directory.Exists(Path.GetDirectoryName(path)) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(path)).Any())
					Directory.Delete(Path.GetDirectoryName(path));
			}
			((List<EsxEntity>)((EsxEntity)vm.Props["parent"]).Props["childEntity"]).Remove(vm);
			((List<EsxEntity>)host.Props["vm"]).Remove(vm);
			entities.Remove(vm.Ref.Value);
			return null;
		}

		public static ObjectContent[] Retrieve(PropertyFilterSpec[] specSet)
		{
			var result = new List<ObjectContent>();
			foreach (var spec in specSet)
			{
				var named = new Dictionary<string, TraversalSpec>();
				var found = new List<EsxEntity>();
				foreach (var objectSpec in spec.objectSet)
					Name(objectSpec.selectSet, named);
				foreach (var objectSpec in spec.objectSet)
					Walk(Find(objectSpec.obj), objectSpec.selectSet, !objectSpec.skip, named, found, new HashSet<string>());
				foreach (var entity in found)
				{
					// Types are matched by name ignoring case and without inheritance, so a
					// PropertySpec for ManagedEntity, which vSphere applies to every entity type,
					// matches nothing here.
					var propertySpec = spec.propSet.FirstOrDefault(p => string.Equals(p.type, entity.Type, StringComparison.OrdinalIgnoreCase));
					if (propertySpec == null)
						continue;
					var paths = propertySpec.all || propertySpec.pathSet == null ? entity.Props.Keys.ToArray() : propertySpec.pathSet;
					result.Add(new ObjectContent
					{
						obj = entity.Ref,
						propSet = paths.Select(p => new DynamicProperty { name = p, val = entity.Get(p) }).Where(p => p.val != null).ToArray()
					});
				}
			}
			return result.ToArray();
		}

		static void Name(SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named)
		{
			foreach (var traversal in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
			{
				if (traversal.name != null && !named.ContainsKey(traversal.name))
				{
					named[traversal.name] = traversal;
					Name(traversal.selectSet, named);
				}
			}
		}

		// Follows the traversal specs (by value or by name) whose type is the entity's type.
		static void Walk(EsxEntity entity, SelectionSpec[] selectSet, bool include, Dictionary<string, TraversalSpec> named,
			List<EsxEntity> found, HashSet<string> visited)
		{
			if (include && !found.Contains(entity))
				found.Add(entity);
			foreach (var selection in selectSet ?? new SelectionSpec[0])
			{
				TraversalSpec traversal = selection as TraversalSpec;
				if (traversal == null && selection.name != null)
					named.TryGetValue(selection.name, out traversal);
				// A TraversalSpec matches only its exact type, ignoring case, and not its subtypes
				// as in vSphere.
				if (traversal == null || !string.Equals(traversal.type, entity.Type, StringComparison.OrdinalIgnoreCase)
					|| !visited.Add(entity.Ref.Value + "/" + traversal.path))
					continue;
				foreach (var child in entity.Refs(traversal.path).ToArray())
					Walk(child, traversal.selectSet, !traversal.skip, named, found, visited);
			}
		}
	}
}
