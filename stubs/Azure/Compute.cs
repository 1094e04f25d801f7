// Stand-in for Microsoft.Azure.Management.Compute (ComputeManagementClient: VM sizes, virtual
// machines, availability sets) over the in-memory Azure of azure-state.json. Creating or updating
// a VM checks, as the service does, its size, its NICs and that each disk is a fixed VHD page blob
// in the storage account (Azurite), read with the account's key from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LorreTro.Stubs.Azure;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Rest;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Microsoft.Azure.Management.Compute
{
	public class ComputeManagementClient : IDisposable
	{
		public ComputeManagementClient(TokenCredentials credentials)
		{
			Credentials = credentials;
			VirtualMachineSizes = new VirtualMachineSizesOperations(this);
			VirtualMachines = new VirtualMachinesOperations(this);
			AvailabilitySets = new AvailabilitySetsOperations(this);
		}

		public TokenCredentials Credentials { get; private set; }
		/// <summary>
		/// With no SubscriptionId the calls here end in SubscriptionNotFound from the state, and a
		/// null location in NoRegisteredProviderFound, whereas the SDK throws a ValidationException
		/// for either before sending a request.
		/// </summary>
		public string SubscriptionId { get; set; }
		public VirtualMachineSizesOperations VirtualMachineSizes { get; private set; }
		public VirtualMachinesOperations VirtualMachines { get; private set; }
		public AvailabilitySetsOperations AvailabilitySets { get; private set; }

		/// <summary>
		/// Dispose does nothing here, while the SDK client disposes the HTTP client it sends
		/// requests with.
		/// </summary>
		public void Dispose()
		{
		}

		internal List<string> Sizes(string location)
		{
			List<string> sizes;
			if (location == null || !AzureState.Current.GetSubscription(Credentials, SubscriptionId).VmSizes.TryGetValue(location, out sizes))
				throw AzureState.Error("NoRegisteredProviderFound", "No registered resource provider found for location '{0}'.", location);
			return sizes;
		}
	}

	public class VirtualMachineSizesOperations
	{
		readonly ComputeManagementClient client;

		internal VirtualMachineSizesOperations(ComputeManagementClient client)
		{
			this.client = client;
		}

		public IEnumerable<VirtualMachineSize> List(string location)
		{
			// Only the name is filled in; the service also reports cores, memory and disk limits
			// for each size.
			return client.Sizes(location).Select(s => new VirtualMachineSize { Name = s }).ToList();
		}
	}

	public class VirtualMachinesOperations
	{
		readonly ComputeManagementClient client;

		internal VirtualMachinesOperations(ComputeManagementClient client)
		{
			this.client = client;
		}

		public Task<VirtualMachine> CreateOrUpdateAsync(string resourceGroupName, string vmName, VirtualMachine parameters)
		{
			return Task.Run(() => {
				var state = AzureState.Current;
				var group = state.GetResourceGroup(client.Credentials, client.SubscriptionId, resourceGroupName);
				var size = parameters.HardwareProfile == null ? null : parameters.HardwareProfile.VmSize;
				if (!client.Sizes(parameters.Location).Contains(size, StringComparer.OrdinalIgnoreCase))
					throw AzureState.Error("InvalidParameter", "The requested VM size '{0}' is not available in the current region '{1}'.", size, parameters.Location);
				if (parameters.NetworkProfile != null)
					foreach (var reference in parameters.NetworkProfile.NetworkInterfaces)
						if (!group.NetworkInterfaces.Any(n => AzureState.SameName(n.Id, reference.Id)))
							throw AzureState.Error("NotFound", "Resource '{0}' was not found.", reference.Id);
				if (parameters.NetworkProfile != null && parameters.NetworkProfile.NetworkInterfaces.Count > 1 && parameters.NetworkProfile.NetworkInterfaces.Count(r => r.Primary == true) != 1)
					throw AzureState.Error("VirtualMachineMustHaveOneNetworkInterfaceAsPrimary", "Virtual machine {0} must have one network interface set as the primary.", vmName);
				var storage = parameters.StorageProfile;
				if (storage == null || storage.OsDisk == null || storage.OsDisk.Vhd == null)
					throw AzureState.Error("InvalidParameter", "Required parameter 'osDisk' is missing (null).");
				var subscription = state.GetSubscription(client.Credentials, client.SubscriptionId);
				CheckVhdBlob(subscription, storage.OsDisk.Vhd.Uri);
				if (storage.DataDisks != null)
					foreach (var disk in storage.DataDisks)
						CheckVhdBlob(subscription, disk.Vhd == null ? null : disk.Vhd.Uri);
				// The caller's own parameters object is written to and stored, so later changes to
				// it show in the state; the SDK sends it and returns a separate object read from
				// the reply, after the long-running create has finished.
				parameters.Name = vmName;
				parameters.Id = group.ResourceId("Microsoft.Compute/virtualMachines", vmName);
				return ResourceGroupState.Put(group.VirtualMachines, parameters, v => v.Name);
			});
		}

		static void CheckVhdBlob(SubscriptionState subscription, string uri)
		{
			Uri address;
			if (!Uri.TryCreate(uri, UriKind.Absolute, out address))
				throw AzureState.Error("InvalidParameter", "The VHD URI '{0}' is invalid.", uri);
			// Azurite takes the account from the first path segment, Azure from the host name.
			IPAddress ip;
			var accountName = IPAddress.TryParse(address.Host, out ip) || address.IsLoopback ? address.Segments[1].TrimEnd('/') : address.Host.Split('.')[0];
			var account = subscription.FindAccount(accountName);
			if (account == null)
				throw AzureState.Error("StorageAccountNotFound", "The storage account '{0}' of VHD '{1}' was not found.", accountName, uri);
			var blob = new CloudPageBlob(address, new StorageCredentials(account.Name, account.Keys.Values.First()));
			var footer = new byte[512];
			try {
				if (!blob.Exists())
					throw AzureState.Error("InvalidParameter", "The blob '{0}' of the VHD does not exist.", uri);
				blob.DownloadRangeToByteArray(footer, 0, blob.Properties.Length - footer.Length, footer.Length);
			} catch (Exception ex) when (ex is StorageException || ex is InvalidOperationException || ex is ArgumentException) {
				throw AzureState.Error("InvalidParameter", "The blob '{0}' is not a page blob holding a VHD: {1}", uri, ex.Message);
			}
			// A fixed VHD ends in its footer: cookie "conectix", disk type 2 (big-endian) at 60.
			if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix" || footer[60] != 0 || footer[61] != 0 || footer[62] != 0 || footer[63] != 2)
				throw AzureState.Error("InvalidParameter", "The blob '{0}' is not a fixed VHD.", uri);
		}
	}

	public class AvailabilitySetsOperations
	{
		readonly ComputeManagementClient client;

		internal AvailabilitySetsOperations(ComputeManagementClient client)
		{
			this.client = client;
		}

		public Task<AvailabilitySet> CreateOrUpdateAsync(string resourceGroupName, string availabilitySetName, AvailabilitySet parameters)
		{
			return Task.Run(() => {
				var group = AzureState.Current.GetResourceGroup(client.Credentials, client.SubscriptionId, resourceGroupName);
				// As with virtual machines, the caller's object itself gets the name and id and is
				// kept, where the SDK would return a new object from the reply.
				parameters.Name = availabilitySetName;
				parameters.Id = group.ResourceId("Microsoft.Compute/availabilitySets", availabilitySetName);
				return ResourceGroupState.Put(group.AvailabilitySets, parameters, a => a.Name);
			});
		}
	}
}

namespace Microsoft.Azure.Management.Compute.Models
{
	public class VirtualMachine
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public HardwareProfile HardwareProfile { get; set; }
		public NetworkProfile NetworkProfile { get; set; }
		public StorageProfile StorageProfile { get; set; }
	}

	public class HardwareProfile
	{
		public string VmSize { get; set; }
	}

	public class NetworkProfile
	{
		public IList<NetworkInterfaceReference> NetworkInterfaces { get; set; }
	}

	public class NetworkInterfaceReference
	{
		public NetworkInterfaceReference(string id = null, bool? primary = null)
		{
			Id = id;
			Primary = primary;
		}

		public string Id { get; set; }

		public bool? Primary { get; set; }
	}

	public class StorageProfile
	{
		public OSDisk OsDisk { get; set; }
		public IList<DataDisk> DataDisks { get; set; }
	}

	public class OSDisk
	{
		public string Name { get; set; }
		public string CreateOption { get; set; }
		public VirtualHardDisk Vhd { get; set; }
		public OperatingSystemTypes? OsType { get; set; }
	}

	public class DataDisk
	{
		public int Lun { get; set; }
		public string Name { get; set; }
		public string CreateOption { get; set; }
		public VirtualHardDisk Vhd { get; set; }
	}

	public class VirtualHardDisk
	{
		public string Uri { get; set; }
	}

	public static class DiskCreateOptionTypes
	{
		public const string Attach = "Attach";
	}

	public enum OperatingSystemTypes
	{
		Windows,
		Linux
	}

	public class VirtualMachineSize
	{
		public string Name { get; set; }
	}

	public class AvailabilitySet
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
	}
}
