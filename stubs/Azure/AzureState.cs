// Stand-in for the Azure cloud behind the management SDK and the Azure AD sign-in: one in-memory
// Azure (subscriptions, resource groups, storage accounts with keys, vnets/subnets/NICs, VM sizes)
// read from azure-state.json beside the assembly, and the access tokens it has issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;

namespace LorreTro.Stubs.Azure
{
	internal sealed class AzureState
	{
		public const string DataFileName = "azure-state.json";

		static readonly object sync = new object();
		static AzureState current;

		public string Tenant;
		public string ClientId;
		public string ClientSecret;
		public int TokenLifetimeMinutes;
		public List<SubscriptionState> Subscriptions = new List<SubscriptionState>();

		readonly Dictionary<string, DateTimeOffset> tokens = new Dictionary<string, DateTimeOffset>();

		public static AzureState Current
		{
			get
			{
				lock (sync) {
					if (current == null)
						current = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DataFileName));
					return current;
				}
			}
		}

		static AzureState Load(string path)
		{
			var state = JsonConvert.DeserializeObject<AzureState>(File.ReadAllText(path));
			foreach (var subscription in state.Subscriptions)
				foreach (var group in subscription.ResourceGroups) {
					group.Id = "/subscriptions/" + subscription.SubscriptionId + "/resourceGroups/" + group.Name;
					foreach (var network in group.VirtualNetworks)
						group.AddNetwork(network);
					foreach (var nic in group.NetworkInterfaces) {
						nic.Id = group.ResourceId("Microsoft.Network/networkInterfaces", nic.Name);
						// The data file names a NIC's subnet as "vnet/subnet".
						foreach (var configuration in nic.IpConfigurations) {
							var names = configuration.Subnet.Id.Split('/');
							configuration.Subnet = group.FindSubnet(names[0], names[1]);
						}
					}
				}
			return state;
		}

		public static CloudException Error(string code, string format, params object[] args)
		{
			var message = string.Format(format, args);
			// These errors carry only a Body, with no Request, Response or RequestId, unlike the
			// CloudException the SDK raises from an HTTP reply, so code that reads them gets null
			// here.
			return new CloudException(message) { Body = new CloudError { Code = code, Message = message } };
		}

		public static bool SameName(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		public string IssueToken(out DateTimeOffset expiresOn)
		{
			// Tokens here are two Base64 GUIDs known only to this process' table, while Azure AD
			// issues signed JWTs that the management endpoint checks without any such table.
			var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Convert.ToBase64String(Guid.NewGuid().ToByteArray());
			expiresOn = DateTimeOffset.UtcNow.AddMinutes(TokenLifetimeMinutes);
			lock (tokens)
				tokens[token] = expiresOn;
			return token;
		}

		// What the management endpoint does with the bearer token of each request.
		public void CheckToken(TokenCredentials credentials)
		{
			if (credentials == null)
				throw new ArgumentNullException("credentials");
			var request = new HttpRequestMessage(HttpMethod.Get, "https://management.azure.com/");
			credentials.ProcessHttpRequestAsync(request, CancellationToken.None).Wait();
			DateTimeOffset expiresOn;
			bool known;
			lock (tokens)
				known = tokens.TryGetValue(request.Headers.Authorization.Parameter, out expiresOn);
			if (!known)
				throw Error("InvalidAuthenticationToken", "The access token is invalid.");
			if (expiresOn <= DateTimeOffset.UtcNow)
				throw Error("ExpiredAuthenticationToken", "The access token expiry UTC time '{0}' is earlier than current UTC time.", expiresOn.UtcDateTime);
		}

		public SubscriptionState GetSubscription(TokenCredentials credentials, string subscriptionId)
		{
			CheckToken(credentials);
			var subscription = Subscriptions.FirstOrDefault(s => SameName(s.SubscriptionId, subscriptionId));
			if (subscription == null)
				throw Error("SubscriptionNotFound", "The subscription '{0}' could not be found.", subscriptionId);
			return subscription;
		}

		public ResourceGroupState GetResourceGroup(TokenCredentials credentials, string subscriptionId, string resourceGroupName)
		{
			var group = GetSubscription(credentials, subscriptionId).ResourceGroups.FirstOrDefault(g => SameName(g.Name, resourceGroupName));
			if (group == null)
				throw Error("ResourceGroupNotFound", "Resource group '{0}' could not be found.", resourceGroupName);
			return group;
		}
	}

	internal sealed class SubscriptionState
	{
		public string SubscriptionId;
		public string DisplayName;
		public Dictionary<string, List<string>> VmSizes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		public List<ResourceGroupState> ResourceGroups = new List<ResourceGroupState>();

		public StorageAccountState FindAccount(string accountName)
		{
			return ResourceGroups.SelectMany(g => g.StorageAccounts).FirstOrDefault(a => AzureState.SameName(a.Name, accountName));
		}
	}

	internal sealed class ResourceGroupState
	{
		public string Name;
		public string Location;
		[JsonIgnore] public string Id;
		public List<StorageAccountState> StorageAccounts = new List<StorageAccountState>();
		public List<VirtualNetwork> VirtualNetworks = new List<VirtualNetwork>();
		public List<NetworkInterface> NetworkInterfaces = new List<NetworkInterface>();
		public List<PublicIPAddress> PublicIPAddresses = new List<PublicIPAddress>();
		public List<AvailabilitySet> AvailabilitySets = new List<AvailabilitySet>();
		public List<VirtualMachine> VirtualMachines = new List<VirtualMachine>();

		public string ResourceId(string type, string name)
		{
			return Id + "/providers/" + type + "/" + name;
		}

		public StorageAccountState GetAccount(string accountName)
		{
			var account = StorageAccounts.FirstOrDefault(a => AzureState.SameName(a.Name, accountName));
			if (account == null)
				throw AzureState.Error("ResourceNotFound", "The Resource 'Microsoft.Storage/storageAccounts/{0}' under resource group '{1}' was not found.", accountName, Name);
			return account;
		}

		public void AddNetwork(VirtualNetwork network)
		{
			network.Id = ResourceId("Microsoft.Network/virtualNetworks", network.Name);
			foreach (var subnet in network.Subnets)
				subnet.Id = network.Id + "/subnets/" + subnet.Name;
			if (!VirtualNetworks.Contains(network))
				VirtualNetworks.Add(network);
		}

		public Subnet FindSubnet(string networkName, string subnetName)
		{
			var network = VirtualNetworks.FirstOrDefault(n => AzureState.SameName(n.Name, networkName));
			return network == null ? null : network.Subnets.FirstOrDefault(s => AzureState.SameName(s.Name, subnetName));
		}

		// Puts a created resource in place of the one of the same name, as PUT does.
		public static T Put<T>(List<T> list, T item, Func<T, string> name)
		{
			list.RemoveAll(i => AzureState.SameName(name(i), name(item)));
			list.Add(item);
			return item;
		}
	}

	internal sealed class StorageAccountState
	{
		public string Name;
		public string Location;
		public Dictionary<string, string> Keys = new Dictionary<string, string>();
	}
}
