/*
 * Runs integration tests of AzureProvider and VirtualMachineHelper, with blob storage served by an
 * Azurite process that AzuriteFixture starts once for the test class. The fixture finds
 * azurite-blob by walking up from the test output folder and starts it in memory on a free
 * loopback port inside a fresh temporary folder. It waits for the port, then sets
 * AZURITE_BLOB_PORT so the blob address template from App.config resolves to it. The tests sign in
 * and make the wizard's selections in order, import a VM's disks, and then read the uploaded page
 * blobs straight from Azurite with the account key the provider returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LorreTro.Migration.Azure;
using LorreTro.Migration.ManagementModelV2;
using Microsoft.Azure.Management.Network;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace LorreTro.Migration.Tests
{
	/// <summary>
	/// Azurite on a free loopback port for the Azure tests; the blob address setting is pointed at it.
	/// </summary>
	public sealed class AzuriteFixture : IDisposable
	{
		// stubs/Azure/azure-state.json
		public const string Tenant = "lorretro-test.onmicrosoft.com", ClientId = "6f1c2a8e-3b4d-4e5f-9a0b-1c2d3e4f5a6b", Secret = "stand-in-secret-4Gq9";
		/// <summary>
		/// A fresh folder for each fixture holds the disk images and is Azurite's working folder;
		/// Dispose deletes it with everything in it.
		/// </summary>
		public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "azure-tests-" + Guid.NewGuid().ToString("N"));
		readonly Process azurite;

		public AzuriteFixture()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs/azurite/node_modules/.bin/azurite-blob")))
				dir = dir.Parent;
			// dir is null only when the walk reached the file system root without finding the
			// executable.
			Assert.True(dir != null, "Azurite is missing: run npm ci in stubs/azurite");
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Directory.CreateDirectory(WorkDir);
			// In-memory persistence leaves nothing behind between runs; --skipApiVersionCheck and
			// --loose let older client libraries' API versions and headers through.
			azurite = Process.Start(new ProcessStartInfo(Path.Combine(dir.FullName, "stubs/azurite/node_modules/.bin/azurite-blob"),
				"--blobHost 127.0.0.1 --blobPort " + port + " --inMemoryPersistence --silent --skipApiVersionCheck --loose --disableTelemetry") {
				UseShellExecute = false, WorkingDirectory = WorkDir, RedirectStandardOutput = true
			});
			// Up to 100 retries 200 ms apart, about 20 seconds; on the next failure the filter no
			// longer matches and the SocketException escapes the constructor.
			for (int i = 0; ; i++) {
				try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) when (i < 100) { Thread.Sleep(200); }
			}
			// App.config's AzureBlobUriTemplate names this variable.
			Environment.SetEnvironmentVariable("AZURITE_BLOB_PORT", port.ToString());
		}

		// A fixed VHD made by qemu-img, its data pages partly filled.
		public string MakeFixedVhd(string name, string size, int seed)
		{
			var path = Path.Combine(WorkDir, name);
			// A fixed VPC image is the given size of data plus a 512-byte footer, so "3M" gives
			// 3,146,240 bytes.
			Process.Start("qemu-img", "create -q -f vpc -o subformat=fixed " + path + " " + size).WaitForExit();
			var data = new byte[300000];
			new Random(seed).NextBytes(data);
			using (var file = new FileStream(path, FileMode.Open)) {
				file.Write(data, 0, data.Length);
				// A second run of 700 bytes at offset 2,102,152 leaves zero-filled pages between
				// the two filled stretches; with sizes of 3M and up it stays clear of the footer.
				file.Position = 2 * 1024 * 1024 + 5000;
				file.Write(data, 0, 700);
			}
			return path;
		}

		public void Dispose()
		{
			// Kill can throw InvalidOperationException when the process has already gone; it is
			// swallowed so the folder is still deleted.
			try { azurite.Kill(); azurite.WaitForExit(5000); } catch (InvalidOperationException) { }
			Directory.Delete(WorkDir, true);
		}
	}

	public class AzureTests : IClassFixture<AzuriteFixture>
	{
		readonly AzuriteFixture azurite;

		public AzureTests(AzuriteFixture azurite)
		{
			this.azurite = azurite;
		}

		// As ProviderFactory.CreateSession makes it, then the selections of the Azure wizard pages.
		static AzureProvider SignInAndSelect(out string accountKey)
		{
			var provider = new AzureProvider();
			provider.Authenticate(AzuriteFixture.Tenant, AzuriteFixture.ClientId, AzuriteFixture.Secret);
			var subscriptions = (Dictionary<string, string>)provider.GetPropertyValue(PlatformProperties.Subscriptions);
			Assert.Equal("LorreTro test subscription", subscriptions.Values.Single());
			// Passing the id with SelectedSubscription selects it; the value returned is not used.
			provider.GetPropertyValue(PlatformProperties.SelectedSubscription, subscriptions.Keys.Single());
			var group = ((List<string>)provider.GetPropertyValue(PlatformProperties.ResourceGroups)).Single();
			provider.SetResourceGroup(group);
			var account = ((List<string>)provider.GetPropertyValue(PlatformProperties.StorageAccounts)).Single();
			// Selecting the account's group returns the account keys by name; the first key is
			// kept because Container later signs requests to Azurite as devstoreaccount1 with it.
			var keys = (Dictionary<string, string>)provider.GetPropertyValue(PlatformProperties.SelectedResourceGroup, account, group);
			accountKey = keys.Values.First();
			provider.GetPropertyValue(PlatformProperties.SelectedStorageAccount, account, accountKey, group);
			return provider;
		}

		[Fact]
		public void ImportUploadsTheHardDisksAsFixedVhdsAndCreatesTheVmWithANewNic()
		{
			string key;
			var provider = SignInAndSelect(out key);
			Assert.Contains("Standard_A1", (List<string>)provider.GetPropertyValue(PlatformProperties.VMSizes));
			Assert.Equal("lorretro-vnet", ((List<string>)provider.GetPropertyValue(PlatformProperties.VirtualNetworks)).Single());
			var subnet = ((Dictionary<string, string>)provider.GetPropertyValue(PlatformProperties.Subnets, "lorretro-vnet")).Single();
			// Before import the subnet has only the existing interface; the assertion at the end
			// looks for the new one.
			Assert.Equal(new[] { "lorretro-nic1" }, (List<string>)provider.GetPropertyValue(PlatformProperties.NetworkInterfaces, subnet.Key));

			var ide = new GuestIDEController { Name = "IDE Controller 0" };
			var os = azurite.MakeFixedVhd("os.vhd", "6M", 1);
			var data = azurite.MakeFixedVhd("data.vhd", "3M", 2);
			ide.AddDisk(new GuestHardDiskDrive { Connection = os });
			// The DVD drive, whose ISO does not exist, is not uploaded: only three blobs are
			// expected below.
			ide.AddDisk(new GuestDVDDrive { HostResource = Path.Combine(azurite.WorkDir, "missing.iso") });
			var scsi = new GuestSCSIController();
			scsi.AddDisk(new GuestHardDiskDrive { Connection = data });
			var vhdx = Path.Combine(azurite.WorkDir, "logs.vhdx");
			Process.Start("qemu-img", "create -q -f vhdx " + vhdx + " 2M").WaitForExit();
			scsi.AddDisk(new GuestHardDiskDrive { Connection = vhdx });
			var config = new GuestConfiguration("vm-1") {
				Name = "web01", IDEControllers = new Controller[] { ide }, SCSIControllers = new Controller[] { scsi },
				AzureStorageContainerName = "vhds", AzureVMSize = "Standard_A1", AzureTargetPlatform = "Linux",
				AzureVirtualNetwork = "lorretro-vnet", AzureSubnet = subnet.Value, AzureNICName = "web01-nic"
			};
			var worker = new BackgroundWorker { WorkerReportsProgress = true };
			int reports = 0;
			worker.ProgressChanged += (s, e) => reports++;
			provider.Import(config, worker);

			Assert.Contains("vhds", (List<string>)provider.GetPropertyValue(PlatformProperties.Containers));
			var blobs = Container(key, "vhds").ListBlobs().Cast<CloudPageBlob>().ToList();
			// One blob for each hard disk: os, data and logs.
			Assert.Equal(3, blobs.Count);
			// The VHDX goes up as a fixed VHD of its size: the stand-in takes no other disk for a VM.
			Assert.Equal(2 * 1024 * 1024 + 512, blobs.Single(b => b.Name == "SCSI-Controller-logs.vhd").Properties.Length);
			// Expected names are the controller name with hyphens for spaces, then the file name;
			// the fixed VHDs must come back byte for byte, footer included.
			foreach (var pair in new[] { Tuple.Create(os, "IDE-Controller-0-os.vhd"), Tuple.Create(data, "SCSI-Controller-data.vhd") }) {
				var blob = blobs.Single(b => b.Name == pair.Item2);
				var stored = new MemoryStream();
				blob.DownloadToStream(stored);
				Assert.Equal(File.ReadAllBytes(pair.Item1), stored.ToArray());
			}
			Assert.True(reports > 2);
			Assert.Contains("web01-nic", (List<string>)provider.GetPropertyValue(PlatformProperties.NetworkInterfaces, subnet.Key));
		}

		static CloudBlobContainer Container(string key, string name)
		{
			// The App.config template is expanded for AZURITE_BLOB_PORT, then the account name
			// fills its format slot; the container is only referenced, not created.
			return new CloudBlobClient(new Uri(string.Format(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AzureBlobUriTemplate"]), "devstoreaccount1")), new StorageCredentials("devstoreaccount1", key)).GetContainerReference(name);
		}

		[Fact]
		public void CancelledUploadRaisesAndLeavesNoBlob()
		{
			string key;
			var provider = SignInAndSelect(out key);
			var ide = new GuestIDEController { Name = "IDE Controller 0" };
			ide.AddDisk(new GuestHardDiskDrive { Connection = azurite.MakeFixedVhd("cancel.vhd", "3M", 3) });
			var config = new GuestConfiguration("vm-2") { Name = "web03", IDEControllers = new Controller[] { ide }, SCSIControllers = new Controller[0], AzureStorageContainerName = "cancelled" };
			var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
			// CancelAsync before Import sets CancellationPending from the start, so Import is
			// expected to throw before any blob is written.
			worker.CancelAsync();

			Assert.Throws<OperationCanceledException>(() => provider.Import(config, worker));
			Assert.Empty(Container(key, "cancelled").ListBlobs());
		}

		[Fact]
		public void WrongSecretIsRefusedAndAMissingDiskBlobStopsTheVm()
		{
			// The token request fails inside a task, so the wrong secret shows as an
			// AdalServiceException with error code invalid_client inside the AggregateException.
			var refused = Assert.Throws<AggregateException>(() => new AzureProvider().Authenticate(AzuriteFixture.Tenant, AzuriteFixture.ClientId, "wrong"));
			Assert.Equal("invalid_client", ((AdalServiceException)refused.InnerException).ErrorCode);

			// A token is fetched directly so VirtualMachineHelper can be called without the
			// provider; .Result blocks and wraps any failure in an AggregateException.
			var token = new AuthenticationContext("https://login.microsoftonline.com/" + AzuriteFixture.Tenant)
				.AcquireTokenAsync("https://management.azure.com/", new ClientCredential(AzuriteFixture.ClientId, AzuriteFixture.Secret)).Result;
			var containerUri = string.Format(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AzureBlobUriTemplate"]), "devstoreaccount1") + "/vhds";
			// The profile points at gone.vhd in the vhds container, a blob that is never uploaded.
			var profile = VirtualMachineHelper.CreateStorageProfile(new List<VirtualDiskBlob> { new VirtualDiskBlob { DiskName = "gone", BlobName = "gone.vhd" } }, containerUri, "Windows");
			var credentials = new TokenCredentials(token.AccessToken);
			const string subscription = "0b7e4c1a-52d3-4f6e-8a9b-0c1d2e3f4a5b";
			var error = Assert.Throws<AggregateException>(() => VirtualMachineHelper.CreateVirtualMachine(credentials, "lorretro-rg",
				subscription, "westeurope", "devstoreaccount1", "web02", "Standard_A1", new List<string> { "lorretro-nic1" }, profile));
			// The failure message must name the missing blob, showing that the disk check stopped
			// the machine.
			Assert.Contains("gone.vhd", error.InnerException.Message);

			// With two interfaces one is marked primary, so again only the disk stops the machine.
			VirtualMachineHelper.CreateNetworkInterface(credentials, "lorretro-rg", subscription, "westeurope", "default", "lorretro-vnet", "second-nic");
			try {
				error = Assert.Throws<AggregateException>(() => VirtualMachineHelper.CreateVirtualMachine(credentials, "lorretro-rg",
					subscription, "westeurope", "devstoreaccount1", "web02", "Standard_A1", new List<string> { "lorretro-nic1", "second-nic" }, profile));
				Assert.Contains("gone.vhd", error.InnerException.Message);
			} finally {
				// The added interface lives in static Azure state shared by the tests, reached
				// here by reflection and cleaned even when the assertion fails; the import test
				// asserts the exact interface list of its subnet before importing.
				var state = typeof(NetworkManagementClient).Assembly.GetType("LorreTro.Stubs.Azure.AzureState").GetProperty("Current").GetValue(null);
				foreach (var group in ((IEnumerable<object>)AzureRouteTests.Field(state, "Subscriptions")).SelectMany(g => (IEnumerable<object>)AzureRouteTests.Field(g, "ResourceGroups")))
					((List<Microsoft.Azure.Management.Network.Models.NetworkInterface>)AzureRouteTests.Field(group, "NetworkInterfaces")).RemoveAll(nic => nic.Name == "second-nic");
			}
		}
	}
}
