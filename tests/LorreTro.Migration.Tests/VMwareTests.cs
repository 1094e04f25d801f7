/*
 * Sets up the ESX datastore on disk for the test classes and tests VMwareProvider against the ESX
 * endpoint at a fixed local address. EsxDatastoreFixture runs the make-disks script into a fresh
 * temporary folder once per test class, publishes the folder through VIM25_DATASTORE and deletes
 * it afterwards. Its Run helper starts a process, returns its standard output and fails the test
 * on a nonzero exit. Each VMwareTests instance signs in anew and owns a target folder for
 * downloads, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.VMware;
using LorreTro.Migration.VMware.Vim25Api;
using Xunit;

namespace LorreTro.Migration.Tests
{
	// The ESX stand-in's datastore (stubs/Vim25Api), its disks made by make-disks in a temporary folder.
	public sealed class EsxDatastoreFixture : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "vim25-" + Guid.NewGuid());

		public EsxDatastoreFixture()
		{
			// The script is taken from the folder of the test binaries and gets the datastore
			// folder as its argument.
			Run("sh", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-disks") + " " + Folder);
			// The variable is set for the whole process, and only after the disks exist.
			Environment.SetEnvironmentVariable("VIM25_DATASTORE", Folder);
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		public static string Run(string file, string arguments)
		{
			// Redirecting output requires UseShellExecute to be false; standard error isn't
			// redirected, so it still reaches the console.
			var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(info))
			{
				// Reading to the end before WaitForExit keeps a full output pipe from blocking the
				// child.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
				return output;
			}
		}
	}

	// ESX at the port that the test App.config names as vCenter too.
	public class VMwareTests : IClassFixture<EsxDatastoreFixture>, IDisposable
	{
		const string Host = "http://127.0.0.1:28902";
		readonly EsxDatastoreFixture datastore;
		readonly VMwareProvider provider = new VMwareProvider();
		readonly string target = Path.Combine(Path.GetTempPath(), "vmware-" + Guid.NewGuid());

		public VMwareTests(EsxDatastoreFixture datastore)
		{
			this.datastore = datastore;
			// Each test instance signs in with its own provider, which Dispose releases.
			provider.Authenticate(Host, "root", "Esx-Passw0rd");
		}

		public void Dispose()
		{
			provider.Dispose();
			// The target folder exists only if a download created it.
			if (Directory.Exists(target))
				Directory.Delete(target, true);
		}

		GuestConfiguration Config(string name)
		{
			return provider.GetGuestConfiguration(provider.FindGuest(null, name));
		}

		[Fact]
		public void LoginRefusesAWrongPassword()
		{
			// A separate provider, so the shared sign-in is left untouched.
			using (var other = new VMwareProvider())
				Assert.ThrowsAny<Exception>(() => other.Authenticate(Host, "root", "Esx-Passw0rd!"));
		}

		[Fact]
		public void AcceptsABadCertificateOnlyFromItsOwnHost()
		{
			using (var other = new VMwareProvider())
			{
				// ServicePointManager's callback is process-wide, so this reads what earlier
				// sign-ins, including the constructor's, installed.
				var check = ServicePointManager.ServerCertificateValidationCallback;
				other.Authenticate(Host, "root", "Esx-Passw0rd");
				// Certificate chain errors are accepted for a request to Host's /sdk but refused
				// for any other host.
				Assert.True(check(WebRequest.Create(Host + "/sdk"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
				Assert.False(check(WebRequest.Create("https://localhost/"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
			}
		}

		[Fact]
		public void ListsTheHostsTwoMachines()
		{
			var host = Assert.Single(provider.EnumManagementContainers());
			Assert.Equal("HostSystem", host.Type);
			// Sorting by name puts db01 first and web01 second.
			var vms = host.Children.OrderBy(vm => vm.Name).ToArray();
			Assert.Equal(new[] { "db01", "web01" }, vms.Select(vm => vm.Name));
			Assert.Equal("CentOS 7 (64-bit)", vms[0].Properties["OperatingSystem"]);
			Assert.Equal(VirtualMachinePowerState.poweredOn, vms[1].Properties["State"]);
			Assert.False((bool)vms[1].Properties["hasSnapshots"]);
		}

		[Fact]
		public void ReadsAMachinesConfiguration()
		{
			var config = Config("db01");
			Assert.Equal(4, config.CPU.LogicalProcessors);
			Assert.Equal(4096, config.Memory);
			Assert.Equal(GuestState.Off, config.State);
			var disks = config.SCSIControllers.Single().Disks;
			Assert.Equal(new[] { "[datastore1] db01/db01.vmdk", "[datastore1] db01/db01_1.vmdk" }, disks.Select(d => d.Connection));
			// The disks are listed in controller order, with capacities of 4096 and 2048 KB.
			Assert.Equal(new ulong[] { 4096, 2048 }, disks.Select(d => d.capacityInKB));
			Assert.Equal(new[] { "VM Network", "Backup Network" }, config.NetworkAdapters.Select(n => n.VirtualSwitchName));
			Assert.Equal("00:50:56:8a:10:03", config.NetworkAdapters[1].Address);
		}

		[Fact]
		public void PowersAMachineOffAndOn()
		{
			var id = provider.FindGuest(null, "web01");
			// Off and then Running, so web01 ends in the state it started in.
			Assert.True(provider.SetGuestState(id, GuestState.Off));
			Assert.Equal(GuestState.Off, provider.GetGuestConfiguration(id).State);
			Assert.True(provider.SetGuestState(id, GuestState.Running));
			Assert.Equal(GuestState.Running, provider.GetGuestConfiguration(id).State);
		}

		[Fact]
		public void ClonesThroughVCenterAndDeletesTheClone()
		{
			var config = Config("web01");
			// Host serves as the vCenter address as well.
			Assert.True(provider.AddvCenter(Host, "administrator@vsphere.local", "Vc-Passw0rd"));
			string clone;
			// CloneVM returns null on success and hands back the clone's name; the configuration's
			// disk then points into the web01_Clone folder.
			Assert.Null(provider.CloneVM(config, null, out clone));
			Assert.Equal("[datastore1] web01_Clone/web01.vmdk", config.SCSIControllers.Single().Disks.Single().Connection);

			provider.DeleteClone(clone);
			// Once the clone is deleted, FindGuest throws for its name and its folder is gone from
			// the datastore.
			Assert.ThrowsAny<ArgumentException>(() => provider.FindGuest(null, clone));
			Assert.False(Directory.Exists(Path.Combine(datastore.Folder, "datastore1", clone)));
		}

		[Fact]
		public void DownloadsAMachinesDisksIntoTheTargetFolder()
		{
			var config = Config("web01");
			Assert.True(provider.GetGuestHardDisks(config, target, null));
			var disk = config.SCSIControllers.Single().Disks.Single();
			// The disk sits one folder below target.
			Assert.Equal(target, Path.GetDirectoryName(Path.GetDirectoryName(disk.Connection)));
			// The downloaded disk must match the datastore original in format, virtual size and
			// create type.
			Assert.Equal(Info(Path.Combine(datastore.Folder, "datastore1", "web01", "web01.vmdk")), Info(disk.Connection));
		}

		static string Info(string vmdk)
		{
			// Keeps only the format, virtual size and create type lines, so file names and on-disk
			// sizes don't affect the comparison.
			return string.Join("\n", EsxDatastoreFixture.Run("qemu-img", "info " + vmdk).Split('\n')
				.Where(line => line.StartsWith("file format") || line.StartsWith("virtual size") || line.Contains("create type")));
		}

		[Fact]
		public void AFileThatCannotBeFetchedFailsTheDownload()
		{
			var config = Config("db01");
			var broken = Path.Combine(datastore.Folder, "datastore1", "db01", "db01-s001.vmdk");
			// A link in db01's folder that points at nothing, which the download can't fetch.
			EsxDatastoreFixture.Run("ln", "-s missing " + broken);
			try
			{
				Assert.Throws<InvalidOperationException>(() => provider.GetGuestHardDisks(config, target, null));
			}
			finally
			{
				// The link is removed even if the assert fails, so the datastore stays as
				// make-disks built it.
				File.Delete(broken);
			}
		}
	}
}
