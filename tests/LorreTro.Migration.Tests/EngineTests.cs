using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using LorreTro.Migration;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Storage;
using Xunit;

// The stand-ins' fixtures share process-wide settings (AWS_ENDPOINT_URL, VIM25_DATASTORE, ports).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreTro.Migration.Tests
{
	public class EngineTests : IDisposable
	{
		/// <summary>
		/// xUnit makes one instance per test, so every test gets a fresh folder under a unique
		/// name.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

		public EngineTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		// the ESX stand-in on a port of its own, apart from the one the VMware tests use
		internal static readonly string EsxHost = "http://127.0.0.1:" + FreePort();

		/// <summary>
		/// Binding to port 0 lets the system pick a free port, which is read back and released at
		/// once.
		/// </summary>
		static int FreePort()
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		internal static string Run(string tool, string args)
		{
			// Output is read to the end before WaitForExit, so a full output pipe cannot leave the
			// tool and the test waiting on each other.
			var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true });
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			// A nonzero exit code fails the calling test.
			Assert.Equal(0, p.ExitCode);
			return output;
		}

		internal static string MakeVmdk(string folder, string name, string size)
		{
			string path = Path.Combine(folder, name);
			// The monolithicFlat subformat writes a descriptor and a separate extent file, such as
			// s.vmdk and s-flat.vmdk.
			Run("qemu-img", "create -q -f vmdk -o subformat=monolithicFlat \"" + path + "\" " + size);
			return path;
		}

		[Theory]
		[InlineData(DiskFormat.VHD_THICK, "vpc", true)]
		[InlineData(DiskFormat.VHD_THIN, "vpc", false)]
		[InlineData(DiskFormat.VHDX_THICK, "vhdx", true)]
		[InlineData(DiskFormat.VHDX_THIN, "vhdx", false)]
		public void DiskManagerWritesTheFormatWithTheSourceSizeFromBackslashPaths(DiskFormat to, string format, bool isFixed)
		{
			MakeVmdk(dir, "a.vmdk", "64M");
			string target = Path.Combine(dir, "a." + format);

			// The paths are joined with backslashes, as the test name says; the source file must
			// remain afterwards.
			Assert.True(new DiskManager("localhost").Convert(DiskFormat.VMDK_THIN, to, dir + "\\a.vmdk", dir + "\\a." + format, null));

			string info = Run("qemu-img", "info --output json -f " + format + " " + target);
			// 64M is 64 × 1024 × 1024 = 67108864 bytes.
			Assert.Contains("\"virtual-size\": 67108864", info);
			// A fixed image holds its whole virtual size, so it is at least 67108864 bytes long; a
			// thin one stays smaller.
			Assert.Equal(isFixed, new FileInfo(target).Length >= 67108864);
			Assert.True(File.Exists(Path.Combine(dir, "a.vmdk")));
		}

		[Fact]
		public void DiskManagerFailsOnAnUnreadableSourceAndLeavesNoTarget()
		{
			File.WriteAllText(Path.Combine(dir, "bad.vmdk"), "not a disk");

			// The three-argument constructor is used here; the source file is plain text, so the
			// conversion must fail.
			Assert.False(new DiskManager("hv", "user", "pw").Convert(DiskFormat.VMDK_THICK, DiskFormat.VHD_THICK,
				Path.Combine(dir, "bad.vmdk"), Path.Combine(dir, "bad.vhd"), null));
			Assert.False(File.Exists(Path.Combine(dir, "bad.vhd")));
		}

		[Fact]
		public void DiskManagerCancelEndsTheRunningConversion()
		{
			// the extent is a pipe nobody writes, so qemu-img waits until it is ended
			MakeVmdk(dir, "s.vmdk", "16M");
			File.Delete(Path.Combine(dir, "s-flat.vmdk"));
			// The extent is replaced by a named pipe.
			Run("mkfifo", Path.Combine(dir, "s-flat.vmdk"));
			var worker = new BackgroundWorker { WorkerSupportsCancellation = true };

			bool converted = true;
			var convert = new Thread(() => converted = new DiskManager("localhost").Convert(DiskFormat.VMDK_THICK,
				DiskFormat.VHDX_THIN, Path.Combine(dir, "s.vmdk"), Path.Combine(dir, "s.vhdx"), worker));
			convert.Start();
			// Still running after one second, which shows the conversion is blocked on the pipe.
			Assert.False(convert.Join(1000));
			worker.CancelAsync();

			// After the cancel the thread has up to ten seconds to end, with no result and no
			// target file.
			Assert.True(convert.Join(10000));
			Assert.False(converted);
			Assert.False(File.Exists(Path.Combine(dir, "s.vhdx")));
		}

		[Fact]
		public void EachRegisteredConversionCountsAndNoLicenceIsFound()
		{
			// The count is taken relative to its current value, so conversions counted before do
			// not matter.
			int before = LicenseInstaller.GetCurrentNumberOfConversions();
			LicenseInstaller.RegisterNewConversion();
			Assert.Equal(before + 1, LicenseInstaller.GetCurrentNumberOfConversions());

			string status;
			Assert.False(LicenseInstaller.Check(out status));
			Assert.Equal("Not installed", status);
		}
	}

	public class AwsRouteTests : IClassFixture<EsxDatastoreFixture>, IClassFixture<MotoServer>, IDisposable
	{
		const string Key = "AKIDTEST", Secret = "secret";
		readonly ConversionEngine engine = ConversionEngine.GetInstance();
		readonly string temp = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
		readonly ProviderSession aws;

		public AwsRouteTests(EsxDatastoreFixture esx, MotoServer moto)
		{
			// The session is in USWest2, while the disks bucket is created through a USEast1
			// client.
			aws = engine.CreateSession(Platform.Aws, "USWest2", Key, Secret);
			using (var s3 = new AmazonS3Client(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
				s3.PutBucket("disks");
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			aws.Dispose();
			Directory.Delete(temp, true);
		}

		internal static BackgroundWorker Worker()
		{
			return new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
		}

		GuestConfiguration ForAws(ProviderSession source, string name)
		{
			var config = engine.GetGuestConfiguration(source, engine.FindGuest(source, null, name));
			config.S3Bucket = "disks";
			// The first subnet of the AWS session is taken.
			config.EC2Subnet = ((List<string>)engine.GetPropertyValue(aws, PlatformProperties.Subnets)).First();
			return config;
		}

		// An image imported from exactly these S3 objects (of these sizes) and an instance of it running.
		static void AssertInstanceRunsFrom(Dictionary<string, long> objects)
		{
			using (var s3 = new AmazonS3Client(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
				foreach (var o in objects)
					Assert.Equal(o.Value, s3.GetObjectMetadata("disks", o.Key).ContentLength);
			using (var ec2 = new AmazonEC2Client(Key, Secret, global::Amazon.RegionEndpoint.USWest2))
			{
				string from = "Imported from " + string.Join(", ", objects.Keys.Select(k => "s3://disks/" + k));
				var image = ec2.DescribeImages(new DescribeImagesRequest { Owners = new List<string> { "self" } })
					.Images.Single(i => i.Description == from);
				var instances = ec2.DescribeInstances(new DescribeInstancesRequest()).Reservations.SelectMany(r => r.Instances);
				Assert.Contains(instances, i => i.ImageId == image.ImageId && i.State.Name == InstanceStateName.Running);
			}
		}

		[Fact]
		public void EsxMachineBecomesARunningInstanceFromFixedVhds()
		{
			using (var esx = engine.CreateSession(Platform.VMware, EngineTests.EsxHost, "root", "Esx-Passw0rd"))
			{
				string errors;
				Assert.True(engine.ConvertFromEsxToAws(ForAws(esx, "db01"), esx, aws, temp, Worker(), out errors), errors);
			}

			// 4096 << 10 is 4194304 bytes and 2048 << 10 is 2097152 bytes; each fixed VHD adds a
			// 512-byte footer.
			AssertInstanceRunsFrom(new Dictionary<string, long> { { "db01_SCSI_1_1", (4096 << 10) + 512 }, { "db01_SCSI_1_2", (2048 << 10) + 512 } });
		}

		[Fact]
		public void HyperVMachineBecomesARunningInstanceFromItsVhdxAsFixedVhd()
		{
			using (var hyperv = engine.CreateSession(Platform.HyperV, "localhost", null, null))
			{
				string errors;
				Assert.True(engine.ConvertFromHyperVToAws(ForAws(hyperv, "db01"), hyperv, aws, temp, Worker(), out errors), errors);
			}

			// 64 << 20 is 67108864 bytes, plus the 512-byte VHD footer.
			AssertInstanceRunsFrom(new Dictionary<string, long> { { "db01_IDE_1_1", (64 << 20) + 512 } });
			Assert.Empty(Directory.GetFileSystemEntries(temp));
		}

		[Fact]
		public void ACancelledEsxToAwsRunUploadsNothingAndLeavesNoTemporaryFiles()
		{
			var worker = Worker();
			// Cancelled before the run starts, the engine fails while getting the disks.
			worker.CancelAsync();
			using (var esx = engine.CreateSession(Platform.VMware, EngineTests.EsxHost, "root", "Esx-Passw0rd"))
			{
				string errors;
				Assert.False(engine.ConvertFromEsxToAws(ForAws(esx, "web01"), esx, aws, temp, worker, out errors));
				Assert.Equal("Failed to obtain virtual hard disks.", errors);
			}

			Assert.Empty(Directory.GetFileSystemEntries(temp));
			using (var s3 = new AmazonS3Client(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
				Assert.Equal(0, s3.ListObjects("disks", "web01").S3Objects?.Count ?? 0);
		}
	}

	public class HyperVRouteTests : IClassFixture<EsxDatastoreFixture>, IDisposable
	{
		readonly ConversionEngine engine = ConversionEngine.GetInstance();
		readonly string temp = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
		readonly EsxDatastoreFixture datastore;
		readonly ProviderSession esx, hyperv;

		public HyperVRouteTests(EsxDatastoreFixture datastore)
		{
			this.datastore = datastore;
			esx = engine.CreateSession(Platform.VMware, EngineTests.EsxHost, "root", "Esx-Passw0rd");
			hyperv = engine.CreateSession(Platform.HyperV, "localhost", null, null);
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			esx.Dispose();
			hyperv.Dispose();
			Directory.Delete(temp, true);
		}

		GuestConfiguration EsxMachine(string name, string newName)
		{
			var config = engine.GetGuestConfiguration(esx, engine.FindGuest(esx, null, name));
			config.Name = newName;
			return config;
		}

		// A host path as the converter wrote it: '\' is a separator under MONO_IOMAP, else part of the name.
		static string Local(string path)
		{
			// For example, "dir\a.vhdx" is used as "dir/a.vhdx" when that file exists, and
			// otherwise as it stands.
			return File.Exists(path.Replace('\\', '/')) ? path.Replace('\\', '/') : path;
		}

		[Theory]
		[InlineData(true, "vhdx")]
		[InlineData(false, "vpc")]
		public void EsxMachineWithTwoDisksBecomesAHyperVMachine(bool useVhdx, string format)
		{
			string name = "db01-" + format;
			var config = EsxMachine("db01", name);
			string errors;

			// The second argument is null here; the test later deletes config.Location as the
			// machine's folder.
			Assert.True(engine.ConvertFromEsxToHyperV(config, null, esx, hyperv, temp, AwsRouteTests.Worker(), useVhdx, true, out errors), errors);

			var deployed = engine.GetGuestConfiguration(hyperv, engine.FindGuest(hyperv, null, name));
			var disks = deployed.IDEControllers.Concat(deployed.SCSIControllers).SelectMany(c => c.Disks).ToList();
			// The second line of the JSON output holds virtual-size: 4 MiB for the first disk and
			// 2 MiB for the second.
			Assert.Equal(new[] { "\"virtual-size\": 4194304", "\"virtual-size\": 2097152" }, disks.Select(d =>
				EngineTests.Run("qemu-img", "info --output json -f " + format + " \"" + Local(d.HostResource) + "\"").Split('\n')[1].Trim().TrimEnd(',')));
			disks.ForEach(d => File.Delete(Local(d.HostResource)));
			Directory.Delete(config.Location, true);
		}

		[Fact]
		public void AFailedDiskConversionDeploysNothingAndRemovesOnlyTheFolderItMade()
		{
			// Overwriting web01's descriptor makes its conversion fail; the finally block deletes
			// it and runs make-disks again.
			string descriptor = Path.Combine(datastore.Folder, "datastore1", "web01", "web01.vmdk");
			File.WriteAllText(descriptor, "not a disk");
			string given = Path.Combine(temp, "given");
			Directory.CreateDirectory(given);
			File.WriteAllText(Path.Combine(given, "keep.txt"), "");
			try
			{
				string errors;
				var config = EsxMachine("web01", "web01-failed");
				Assert.False(engine.ConvertFromEsxToHyperV(config, null, esx, hyperv, temp, AwsRouteTests.Worker(), true, true, out errors));
				Assert.Equal("Failed to obtain and convert virtual hard disks.", errors);
				// The machine folder made for the run must be gone, and no guest may be deployed.
				Assert.False(Directory.Exists(config.Location));
				Assert.Null(engine.FindGuest(hyperv, null, "web01-failed"));

				// Given an existing folder, a failing run must leave that folder's contents in
				// place.
				Assert.False(engine.ConvertFromEsxToHyperV(EsxMachine("web01", "web01-failed"), given, esx, hyperv, temp, AwsRouteTests.Worker(), true, true, out errors));
				Assert.True(File.Exists(Path.Combine(given, "keep.txt")));
			}
			finally
			{
				File.Delete(descriptor);
				EsxDatastoreFixture.Run("sh", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-disks") + " " + datastore.Folder);
			}
		}
	}

	public class AzureRouteTests : IClassFixture<AzuriteFixture>, IClassFixture<EsxDatastoreFixture>, IDisposable
	{
		readonly ConversionEngine engine = ConversionEngine.GetInstance();
		readonly string temp = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
		readonly ProviderSession azure;
		readonly string key;

		// signed in, with the selections the Azure wizard pages make (stubs/Azure/azure-state.json)
		public AzureRouteTests(AzuriteFixture azurite, EsxDatastoreFixture esx)
		{
			azure = engine.CreateSession(Platform.Azure, AzuriteFixture.Tenant, AzuriteFixture.ClientId, AzuriteFixture.Secret);
			// Selects the subscription of stubs/Azure/azure-state.json, then the resource group
			// and the storage account.
			engine.GetPropertyValue(azure, PlatformProperties.SelectedSubscription, "0b7e4c1a-52d3-4f6e-8a9b-0c1d2e3f4a5b");
			// The first value returned for the resource group is used as the storage account key.
			key = ((Dictionary<string, string>)engine.GetPropertyValue(azure, PlatformProperties.SelectedResourceGroup, "devstoreaccount1", "lorretro-rg")).Values.First();
			engine.GetPropertyValue(azure, PlatformProperties.SelectedStorageAccount, "devstoreaccount1", key, "lorretro-rg");
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			azure.Dispose();
			Directory.Delete(temp, true);
		}

		GuestConfiguration ForAzure(ProviderSession source, string name, string newName)
		{
			var config = engine.GetGuestConfiguration(source, engine.FindGuest(source, null, name));
			// The container and the new machine both take the new name.
			config.AzureStorageContainerName = config.Name = newName;
			config.AzureVMSize = "Standard_A1";
			config.AzureTargetPlatform = "Linux";
			config.AzureVirtualNetwork = "lorretro-vnet";
			// Single throws unless the network has exactly one subnet.
			config.AzureSubnet = ((Dictionary<string, string>)engine.GetPropertyValue(azure, PlatformProperties.Subnets, "lorretro-vnet")).Single().Value;
			config.AzureNICName = "lorretro-nic1";
			return config;
		}

		// Page blobs of these sizes in the machine's container, and the machine in the Azure stand-in on them.
		void AssertVmRunsFrom(string name, params long[] sizes)
		{
			var blobs = new CloudBlobClient(new Uri(string.Format(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AzureBlobUriTemplate"]), "devstoreaccount1")),
				new StorageCredentials("devstoreaccount1", key)).GetContainerReference(name).ListBlobs().Cast<CloudPageBlob>().ToList();
			// Sizes are compared after sorting, so the order of the listing does not matter.
			Assert.Equal(sizes.OrderBy(l => l), blobs.Select(b => b.Properties.Length).OrderBy(l => l));

			// The state type is found in the assembly that holds VirtualMachine.
			var state = typeof(VirtualMachine).Assembly.GetType("LorreTro.Stubs.Azure.AzureState").GetProperty("Current").GetValue(null);
			var vm = ((IEnumerable<object>)Field(state, "Subscriptions")).SelectMany(s => (IEnumerable<object>)Field(s, "ResourceGroups"))
				.SelectMany(g => (List<VirtualMachine>)Field(g, "VirtualMachines")).Single(v => v.Name == name);
			var disks = new[] { vm.StorageProfile.OsDisk.Vhd.Uri }.Concat(vm.StorageProfile.DataDisks.Select(d => d.Vhd.Uri));
			// The machine's OS and data disk URIs must be exactly the blob URIs in its container.
			Assert.Equal(blobs.Select(b => b.Uri.AbsoluteUri).OrderBy(u => u), disks.OrderBy(u => u));
		}

		internal static object Field(object o, string name)
		{
			return o.GetType().GetField(name).GetValue(o);
		}

		[Fact]
		public void EsxMachineBecomesAnAzureVmOnFixedVhdPageBlobs()
		{
			using (var esx = engine.CreateSession(Platform.VMware, EngineTests.EsxHost, "root", "Esx-Passw0rd"))
			{
				string errors;
				Assert.True(engine.ConvertFromEsxToAzure(ForAzure(esx, "db01", "esx-db01"), esx, azure, temp, AwsRouteTests.Worker(), out errors), errors);
			}

			AssertVmRunsFrom("esx-db01", (4096 << 10) + 512, (2048 << 10) + 512);
			Assert.Empty(Directory.GetFileSystemEntries(temp));
		}

		[Fact]
		public void HyperVMachineBecomesAnAzureVmFromItsExportedSnapshot()
		{
			using (var hyperv = engine.CreateSession(Platform.HyperV, "localhost", null, null))
			{
				var config = ForAzure(hyperv, "web01", "hv-web01");
				config.MakeSnapshot = true;
				string errors;
				Assert.True(engine.ConvertFromHyperVToAzure(config, hyperv, azure, temp, AwsRouteTests.Worker(), out errors), errors);
			}

			// 64 << 20 plus 512 and 32 << 20 plus 512 bytes: two fixed VHDs, each with its footer.
			AssertVmRunsFrom("hv-web01", (64 << 20) + 512, (32 << 20) + 512);
			Assert.Empty(Directory.GetFileSystemEntries(temp));
		}
	}
}
