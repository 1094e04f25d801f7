// Stand-in for Microsoft.Azure.Management.Network (NetworkManagementClient: virtual networks,
// subnets, network interfaces, public IP addresses) over the in-memory Azure of azure-state.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreTro.Stubs.Azure;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Rest;

namespace Microsoft.Azure.Management.Network
{
	public class NetworkManagementClient : IDisposable
	{
		public NetworkManagementClient(TokenCredentials credentials)
		{
			Credentials = credentials;
			VirtualNetworks = new VirtualNetworksOperations(this);
			Subnets = new SubnetsOperations(this);
			NetworkInterfaces = new NetworkInterfacesOperations(this);
			PublicIPAddresses = new PublicIPAddressesOperations(this);
		}

		public TokenCredentials Credentials { get; private set; }
		public string SubscriptionId { get; set; }
		public VirtualNetworksOperations VirtualNetworks { get; private set; }
		public SubnetsOperations Subnets { get; private set; }
		public NetworkInterfacesOperations NetworkInterfaces { get; private set; }
		public PublicIPAddressesOperations PublicIPAddresses { get; private set; }

		/// <summary>
		/// Does nothing in this stub, unlike the real client, whose Dispose releases its HTTP
		/// client.
		/// </summary>
		public void Dispose()
		{
		}

		internal ResourceGroupState Group(string resourceGroupName)
		{
			return AzureState.Current.GetResourceGroup(Credentials, SubscriptionId, resourceGroupName);
		}

		internal static Exception NotFound(string type, string name, string resourceGroupName)
		{
			return AzureState.Error("ResourceNotFound", "The Resource '{0}/{1}' under resource group '{2}' was not found.", type, name, resourceGroupName);
		}
	}

	public class VirtualNetworksOperations
	{
		readonly NetworkManagementClient client;

		internal VirtualNetworksOperations(NetworkManagementClient client)
		{
			this.client = client;
		}

		public IEnumerable<VirtualNetwork> List(string resourceGroupName)
		{
			// All networks come back in one list with no further pages, and they are the objects
			// held in memory, so a caller that changes them changes the stub's state; the real SDK
			// pages results and builds new objects from each response.
			return client.Group(resourceGroupName).VirtualNetworks.ToList();
		}

		public Task<VirtualNetwork> CreateOrUpdateAsync(string resourceGroupName, string virtualNetworkName, VirtualNetwork parameters)
		{
			return Task.Run(() => {
				var group = client.Group(resourceGroupName);
				// The caller's own object is changed, stored and returned, and no Id is set on it;
				// the real call sends the object and returns a new one read from the response,
				// with its Id filled in.
				parameters.Name = virtualNetworkName;
				if (parameters.Subnets == null)
					parameters.Subnets = new List<Subnet>();
				group.VirtualNetworks.RemoveAll(n => AzureState.SameName(n.Name, virtualNetworkName));
				group.AddNetwork(parameters);
				return parameters;
			});
		}
	}

	public class SubnetsOperations
	{
		readonly NetworkManagementClient client;

		internal SubnetsOperations(NetworkManagementClient client)
		{
			this.client = client;
		}

		public IEnumerable<Subnet> List(string resourceGroupName, string virtualNetworkName)
		{
			var network = client.Group(resourceGroupName).VirtualNetworks.FirstOrDefault(n => AzureState.SameName(n.Name, virtualNetworkName));
			if (network == null)
				throw NetworkManagementClient.NotFound("Microsoft.Network/virtualNetworks", virtualNetworkName, resourceGroupName);
			return network.Subnets.ToList();
		}

		public Task<Subnet> GetAsync(string resourceGroupName, string virtualNetworkName, string subnetName)
		{
			return Task.Run(() => {
				var subnet = client.Group(resourceGroupName).FindSubnet(virtualNetworkName, subnetName);
				if (subnet == null)
					throw NetworkManagementClient.NotFound("Microsoft.Network/virtualNetworks/subnets", virtualNetworkName + "/" + subnetName, resourceGroupName);
				return subnet;
			});
		}
	}

	public class NetworkInterfacesOperations
	{
		readonly NetworkManagementClient client;

		internal NetworkInterfacesOperations(NetworkManagementClient client)
		{
			this.client = client;
		}

		public IEnumerable<NetworkInterface> List(string resourceGroupName)
		{
			return client.Group(resourceGroupName).NetworkInterfaces.ToList();
		}

		public Task<NetworkInterface> GetAsync(string resourceGroupName, string networkInterfaceName)
		{
			return Task.Run(() => {
				var nic = client.Group(resourceGroupName).NetworkInterfaces.FirstOrDefault(n => AzureState.SameName(n.Name, networkInterfaceName));
				if (nic == null)
					throw NetworkManagementClient.NotFound("Microsoft.Network/networkInterfaces", networkInterfaceName, resourceGroupName);
				return nic;
			});
		}

		public Task<NetworkInterface> CreateOrUpdateAsync(string resourceGroupName, string networkInterfaceName, NetworkInterface parameters)
		{
			return Task.Run(() => {
				var group = client.Group(resourceGroupName);
				if (parameters.IpConfigurations == null || parameters.IpConfigurations.Count == 0)
					throw AzureState.Error("NetworkInterfaceMustHaveAtLeastOneIpConfiguration", "Network interface '{0}' must have at least one IP configuration.", networkInterfaceName);
				foreach (var configuration in parameters.IpConfigurations) {
					var subnetId = configuration.Subnet == null ? null : configuration.Subnet.Id;
					if (!group.VirtualNetworks.SelectMany(n => n.Subnets).Any(s => AzureState.SameName(s.Id, subnetId)))
						throw AzureState.Error("InvalidResourceReference", "Resource '{0}' referenced by resource '{1}' was not found.", subnetId, networkInterfaceName);
				}
				parameters.Name = networkInterfaceName;
				parameters.Id = group.ResourceId("Microsoft.Network/networkInterfaces", networkInterfaceName);
				return ResourceGroupState.Put(group.NetworkInterfaces, parameters, n => n.Name);
			});
		}
	}

	public class PublicIPAddressesOperations
	{
		readonly NetworkManagementClient client;

		internal PublicIPAddressesOperations(NetworkManagementClient client)
		{
			this.client = client;
		}

		public Task<PublicIPAddress> CreateOrUpdateAsync(string resourceGroupName, string publicIpAddressName, PublicIPAddress parameters)
		{
			return Task.Run(() => {
				var group = client.Group(resourceGroupName);
				parameters.Name = publicIpAddressName;
				parameters.Id = group.ResourceId("Microsoft.Network/publicIPAddresses", publicIpAddressName);
				return ResourceGroupState.Put(group.PublicIPAddresses, parameters, p => p.Name);
			});
		}
	}
}

namespace Microsoft.Azure.Management.Network.Models
{
	public class VirtualNetwork
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public AddressSpace AddressSpace { get; set; }
		public IList<Subnet> Subnets { get; set; }
	}

	public class AddressSpace
	{
		public IList<string> AddressPrefixes { get; set; }
	}

	public class Subnet
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string AddressPrefix { get; set; }
	}

	public class NetworkInterface
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public IList<NetworkInterfaceIPConfiguration> IpConfigurations { get; set; }
	}

	public class NetworkInterfaceIPConfiguration
	{
		public string Name { get; set; }
		public Subnet Subnet { get; set; }
	}

	public class PublicIPAddress
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public string PublicIPAllocationMethod { get; set; }
	}

	public static class IPAllocationMethod
	{
		public const string Dynamic = "Dynamic";
	}
}
