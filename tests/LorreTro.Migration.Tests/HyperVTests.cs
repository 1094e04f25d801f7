/*
 * Tests HyperVProvider against the local host, connected in the constructor with "." and no
 * credentials. Each test gets its own provider and a fresh temporary folder for the disk files
 * qemu-img makes, and Dispose removes both. The tests read host and machine data, deploy machines
 * built by EsxMachine under GUID names, and change deployed devices through the provider's private
 * manager. They also check power state, snapshot export and the refusal of unknown names.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using LorreTro.Migration.HyperV;
using LorreTro.Migration.ManagementModelV2;
using Xunit;

namespace LorreTro.Migration.Tests
{
	// The Hyper-V host of stubs/System.Management (data file hyperv-host.xml), reached as ProviderFactory does.
	public class HyperVTests : IDisposable
	{
		readonly HyperVProvider provider = new HyperVProvider();
		readonly string folder = Path.Combine(Path.GetTempPath(), "hyperv-test-" + Guid.NewGuid());

		public HyperVTests()
		{
			// Every test works through this connection to the local host.
			provider.Authenticate(".", null, null);
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			provider.Dispose();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Creates a 16 MB VHDX and returns its full path. The quotes keep spaces in the temporary
		/// path intact, and Run fails the test if qemu-img exits nonzero.
		/// </summary>
		string Disk(string name)
		{
			string file = Path.Combine(folder, name);
			EsxDatastoreFixture.Run("qemu-img", "create -q -f vhdx \"" + file + "\" 16M");
			return file;
		}

		string Id(string name)
		{
			// Single throws if no machine, or more than one, has that name.
			return provider.EnumManagementContainers().Single(vm => vm.Name == name).Id;
		}

		[Fact]
		public void HostConfigurationComesFromTheHost()
		{
			var host = (HostConfiguration)provider.GetHostConfiguration().Properties[ManagedEntity.PropertyHostConfiguration];

			Assert.Equal(8, host.TotalPhysicalCores);
			Assert.Equal("Microsoft Windows Server 2016 Datacenter", host.OSCaption);
			Assert.True(host.AvailableSpaceMB > 0);
			// The expected free space is the sum of FreeSpace in bytes over every
			// Win32_LogicalDisk, divided by 1,048,576 to give MB.
			ulong free = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery("SELECT * FROM Win32_LogicalDisk")).Get()
				.Cast<ManagementObject>().Aggregate(0UL, (sum, disk) => sum + (ulong)disk["FreeSpace"]);
			Assert.Equal(free / (1024 * 1024), (ulong)host.AvailableSpaceMB);
			Assert.EndsWith("Hyper-V", host.DefaultVMLocation);
			// The host's default disk location must match the provider's default settings.
			Assert.Equal(provider.GetDefaultSettings().DefaultGuestDiskLocation, host.DefaultVHDLocation);
			var network = host.VirtualNetworks.Single();
			Assert.Equal("External Switch", network.Name);
			Assert.Equal(VPortConnectionType.External, network.GetBindingInfo().ConnectionType);
		}

		[Fact]
		public void MachinesAreListedWithTheirDisksAndAdapters()
		{
			var machines = provider.EnumManagementContainers();
			Assert.Subset(machines.Select(vm => vm.Name).ToHashSet(), new[] { "web01", "db01" }.ToHashSet());
			Assert.Equal(true, machines.First(vm => vm.Name == "web01").Properties[ManagedEntity.PropertyIsConvertable]);
			// FindGuest must return the same id the listing gives.
			Assert.Equal(Id("web01"), provider.FindGuest(null, "web01"));

			var config = provider.GetGuestConfiguration(Id("web01"));

			Assert.Equal(2, config.CPU.LogicalProcessors);
			Assert.Equal(2048, config.Memory);
			var ide = config.IDEControllers[0].Disks.Single();
			// HostResource carries the file name, while Connection is a path that must exist on
			// disk.
			Assert.EndsWith("web01.vhdx", ide.HostResource);
			Assert.True(File.Exists(ide.Connection));
			Assert.True(ide.capacityInKB > 0);
			Assert.EndsWith("web01-data.vhdx", config.SCSIControllers.Single().Disks.Single().HostResource);
			// The MAC address is stored without separators.
			Assert.Equal("00155D010A01", config.NetworkAdapters.Single().Address);
		}

		// An ESX machine as the ESX->Hyper-V converter hands it over: IDE only, a VMware MAC address.
		GuestConfiguration EsxMachine(string name, string secondDisk)
		{
			// The second disk may be null or a file that doesn't exist; tests use these to leave a
			// slot without a file or to make deployment fail.
			var controller = new GuestIDEController { Address = "0" };
			controller.AddDisk(new GuestHardDiskDrive { Address = "0", Connection = Disk(name + ".vhdx") });
			controller.AddDisk(new GuestHardDiskDrive { Address = "1", Connection = secondDisk });
			// The id is null here; deployment fills config.Id, which later reads use.
			return new GuestConfiguration(null)
			{
				Name = name, Memory = 1024, CPU = new CPU(2, 2), UseNetwork = "External Switch",
				IDEControllers = new Controller[] { controller, new GuestIDEController { Address = "1", Status = DeviceStatus.NotPresent } },
				SCSIControllers = new Controller[0],
				NetworkAdapters = new NetworkAdapter[] { new GuestNetworkAdapter { Address = "00:50:56:aa:bb:cc", IsStaticMacAddress = true } }
			};
		}

		[Fact]
		public void AnEsxMachineIsDeployedAndReadBack()
		{
			string name = "esx-" + Guid.NewGuid().ToString("N");
			var config = EsxMachine(name, Disk(name + "-2.vhdx"));

			// Each deployment here is preceded by FixupGuestConfiguration.
			Assert.True(provider.FixupGuestConfiguration(config));
			Assert.True(provider.DeployGuest(config));
			// Deploying connects the adapter to a switch port and records that port's path.
			Assert.NotNull(config.NetworkAdapters[0].VirtualSwitchPortPath);

			var deployed = provider.GetGuestConfiguration(config.Id);
			Assert.Equal(name, deployed.Name);
			Assert.Equal(2, deployed.CPU.LogicalProcessors);
			Assert.Equal(1024, deployed.Memory);
			// Both disks stay on the first IDE controller, in address order.
			Assert.Equal(new[] { name + ".vhdx", name + "-2.vhdx" }, deployed.IDEControllers[0].Disks.Select(d => Path.GetFileName(d.HostResource)));
			// A deployed generation 1 machine reports one SCSI controller with no disks, although
			// the configuration had none.
			Assert.Empty(deployed.SCSIControllers.Single().Disks);
			// The VMware-style "00:50:56:aa:bb:cc" reads back as 005056AABBCC: colons dropped,
			// letters upper case.
			Assert.Equal("005056AABBCC", deployed.NetworkAdapters.Single().Address);
			Assert.Equal(GuestState.Off, deployed.State);
		}

		[Fact]
		public void AGeneration2MachineGetsItsIdeDrivesOnScsi()
		{
			string name = "esx-" + Guid.NewGuid().ToString("N");
			var config = EsxMachine(name, Disk(name + "-2.vhdx"));
			// For generation 2, the asserts below expect no IDE controllers and both disks on one
			// SCSI controller.
			config.Generation = 2;

			Assert.True(provider.FixupGuestConfiguration(config));
			Assert.True(provider.DeployGuest(config));

			var deployed = provider.GetGuestConfiguration(config.Id);
			Assert.Empty(deployed.IDEControllers);
			Assert.Equal(2, deployed.SCSIControllers.Single().Disks.Count);
		}

		[Fact]
		public void AGeneration1MachineWithoutScsiControllersIsDeployed()
		{
			string name = "esx-" + Guid.NewGuid().ToString("N");
			var config = EsxMachine(name, Disk(name + "-2.vhdx"));
			Assert.True(provider.FixupGuestConfiguration(config));
			// Clearing the SCSI controllers after Fixup means DeployGuest sees none.
			config.SCSIControllers = new Controller[0];

			Assert.True(provider.DeployGuest(config));
			Assert.Empty(provider.GetGuestConfiguration(config.Id).SCSIControllers);
		}

		// A step of CreateVM (machine, service, device, ref errors) run on machine 'name' as it stands.
		bool Step(string method, string name, object device)
		{
			// Reaches the provider's private field manager, finds the VM by name and takes its
			// VirtualSystemService. The named method is then called with (vm, service, device, "")
			// and its bool result is returned; the trailing string is the errors slot, and what it
			// holds afterwards is ignored.
			var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			object manager = typeof(HyperVProvider).GetField("manager", flags).GetValue(provider);
			object vm = manager.GetType().GetMethod("FindVM").Invoke(manager, new object[] { name });
			object service = manager.GetType().GetProperty("VirtualSystemService", flags).GetValue(manager);
			return (bool)manager.GetType().GetMethod(method, flags).Invoke(manager, new[] { vm, service, device, "" });
		}

		[Fact]
		public void TheDrivesAndAdaptersOfADeployedMachineAreChanged()
		{
			string name = "esx-" + Guid.NewGuid().ToString("N");
			// A null second disk leaves slot 1 on the first controller without a file.
			var config = EsxMachine(name, null);
			// Adds a drive at address 1 to the controller the configuration marks NotPresent.
			config.IDEControllers[1].AddDisk(new GuestHardDiskDrive { Address = "1" });
			Assert.True(provider.FixupGuestConfiguration(config));
			Assert.True(provider.DeployGuest(config));

			var disk = config.IDEControllers[0].Disks[1];
			// The empty slot gets a new file, and UpdateDisk attaches it to the running
			// definition.
			disk.Connection = Disk(name + "-2.vhdx");
			Assert.True(Step("UpdateDisk", name, disk));
			Assert.EndsWith(name + "-2.vhdx", provider.GetGuestConfiguration(config.Id).IDEControllers[0].Disks[1].HostResource);

			var drive = config.IDEControllers[1].Disks[0];
			// Replaces the drive on the second controller with a DVD drive at the same address,
			// path and owner; its WMI object must report AddressOnParent "1".
			var dvd = new GuestDVDDrive { Address = drive.Address, Path = drive.Path, Owner = drive.Owner };
			Assert.True(Step("UpdateDisk", name, dvd));
			Assert.Equal("1", new ManagementObject(provider.GetManagementScope(), dvd.Path, null)["AddressOnParent"]);

			// DeleteAdapter removes the machine's only adapter.
			Assert.True(Step("DeleteAdapter", name, config.NetworkAdapters[0]));
			Assert.Empty(provider.GetGuestConfiguration(config.Id).NetworkAdapters);
		}

		[Fact]
		public void AMachineWithAMissingDiskIsNotLeftBehind()
		{
			string name = "esx-" + Guid.NewGuid().ToString("N");
			// A disk path that doesn't exist makes DeployGuest fail, and no machine of that name
			// may remain afterwards.
			var config = EsxMachine(name, Path.Combine(folder, "missing.vhdx"));

			Assert.True(provider.FixupGuestConfiguration(config));
			Assert.False(provider.DeployGuest(config));
			Assert.Null(provider.FindGuest(null, name));
		}

		[Fact]
		public void MachinesArePoweredOnAndOff()
		{
			string id = Id("db01");

			Assert.True(provider.SetGuestState(id, GuestState.Running));
			Assert.Equal(GuestState.Running, provider.GetGuestConfiguration(id).State);
			// Asking a running machine to run again returns false.
			Assert.False(provider.SetGuestState(id, GuestState.Running));
			Assert.True(provider.SetGuestState(id, GuestState.Off));
			Assert.Equal(GuestState.Off, provider.GetGuestConfiguration(id).State);
		}

		[Fact]
		public void ASnapshotIsExportedWithItsDisks()
		{
			// The export lands in folder/web01, with the disks under "Virtual Hard Disks".
			string export = provider.ExportSnapshot(Id("web01"), folder, null);

			string disks = Path.Combine(export, "Virtual Hard Disks");
			Assert.Equal(Path.Combine(folder, "web01"), export);
			// Ordinal order puts web01-data.vhdx before web01.vhdx because '-' (0x2D) sorts before
			// '.' (0x2E).
			Assert.Equal(new[] { "web01-data.vhdx", "web01.vhdx" }, provider.GetFiles(disks).OrderBy(f => f, StringComparer.Ordinal));
			Assert.Equal(new[] { "web01-data.vhdx", "web01.vhdx" }, Directory.GetFiles(disks).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
			// A null path is accepted without throwing; the real export directory is removed next.
			provider.DeleteExportDirectory(null);
			provider.DeleteExportDirectory(export);
			Assert.False(Directory.Exists(export));
		}

		[Fact]
		public void UnknownMachinesAndHostsAreRefused()
		{
			Assert.Null(provider.FindGuest(null, "no-such-machine"));
			Assert.Throws<ArgumentException>(() => provider.GetGuestConfiguration(Guid.NewGuid().ToString()));
			// Names under .invalid are reserved and never resolve, so authentication has to fail.
			Assert.ThrowsAny<Exception>(() => new HyperVProvider().Authenticate("hyperv.invalid", "admin", "pw"));
		}
	}
}
