// Stand-in for Microsoft.Azure.Management.ResourceManager (SubscriptionClient,
// ResourceManagementClient) answering from the in-memory Azure of azure-state.json.
using System;
using System.Collections.Generic;
using System.Linq;
using LorreTro.Stubs.Azure;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.Rest;

namespace Microsoft.Azure.Management.ResourceManager
{
	public class SubscriptionClient : IDisposable
	{
		public SubscriptionClient(TokenCredentials credentials)
		{
			Credentials = credentials;
			Subscriptions = new SubscriptionsOperations(this);
		}

		public TokenCredentials Credentials { get; private set; }
		public SubscriptionsOperations Subscriptions { get; private set; }

		/// <summary>
		/// Does nothing here; the real client's Dispose releases its HTTP client.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class SubscriptionsOperations
	{
		readonly SubscriptionClient client;

		internal SubscriptionsOperations(SubscriptionClient client)
		{
			this.client = client;
		}

		public IEnumerable<Subscription> List()
		{
			AzureState.Current.CheckToken(client.Credentials);
			// All subscriptions come back in one list, without the paging the real SDK uses.
			return AzureState.Current.Subscriptions.Select(s => new Subscription { SubscriptionId = s.SubscriptionId, DisplayName = s.DisplayName }).ToList();
		}
	}

	public class ResourceManagementClient : IDisposable
	{
		public ResourceManagementClient(TokenCredentials credentials)
		{
			Credentials = credentials;
			ResourceGroups = new ResourceGroupsOperations(this);
		}

		public TokenCredentials Credentials { get; private set; }
		public string SubscriptionId { get; set; }
		public ResourceGroupsOperations ResourceGroups { get; private set; }

		public void Dispose()
		{
		}
	}

	public class ResourceGroupsOperations
	{
		readonly ResourceManagementClient client;

		internal ResourceGroupsOperations(ResourceManagementClient client)
		{
			this.client = client;
		}

		public IEnumerable<ResourceGroup> List()
		{
			return AzureState.Current.GetSubscription(client.Credentials, client.SubscriptionId).ResourceGroups
				.Select(g => new ResourceGroup { Name = g.Name }).ToList();
		}
	}
}

namespace Microsoft.Azure.Management.ResourceManager.Models
{
	public class Subscription
	{
		public string SubscriptionId { get; set; }
		public string DisplayName { get; set; }
	}

	public class ResourceGroup
	{
		public string Name { get; set; }
	}
}
