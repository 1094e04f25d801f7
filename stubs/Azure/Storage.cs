// Stand-in for Microsoft.Azure.Management.Storage (StorageManagementClient.StorageAccounts)
// answering from the in-memory Azure of azure-state.json; the accounts' blobs live in Azurite.
using System;
using System.Collections.Generic;
using System.Linq;
using LorreTro.Stubs.Azure;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Rest;

namespace Microsoft.Azure.Management.Storage
{
	public class StorageManagementClient : IDisposable
	{
		public StorageManagementClient(TokenCredentials credentials)
		{
			Credentials = credentials;
			StorageAccounts = new StorageAccountsOperations(this);
		}

		public TokenCredentials Credentials { get; private set; }
		public string SubscriptionId { get; set; }
		public StorageAccountsOperations StorageAccounts { get; private set; }

		/// <summary>
		/// Does nothing, unlike the real client, which releases its HTTP client.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class StorageAccountsOperations
	{
		readonly StorageManagementClient client;

		internal StorageAccountsOperations(StorageManagementClient client)
		{
			this.client = client;
		}

		ResourceGroupState Group(string resourceGroupName)
		{
			return AzureState.Current.GetResourceGroup(client.Credentials, client.SubscriptionId, resourceGroupName);
		}

		static StorageAccount Model(StorageAccountState account)
		{
			// Only Name and Location are copied; the real StorageAccount also carries properties
			// such as Sku, Kind and its endpoints, which stay unset here.
			return new StorageAccount { Name = account.Name, Location = account.Location };
		}

		public IEnumerable<StorageAccount> ListByResourceGroup(string resourceGroupName)
		{
			return Group(resourceGroupName).StorageAccounts.Select(Model).ToList();
		}

		public StorageAccount GetProperties(string resourceGroupName, string accountName)
		{
			return Model(Group(resourceGroupName).GetAccount(accountName));
		}

		public StorageAccountListKeysResult ListKeys(string resourceGroupName, string accountName)
		{
			var account = Group(resourceGroupName).GetAccount(accountName);
			return new StorageAccountListKeysResult { Keys = account.Keys.Select(k => new StorageAccountKey { KeyName = k.Key, Value = k.Value }).ToList() };
		}
	}
}

namespace Microsoft.Azure.Management.Storage.Models
{
	public class StorageAccount
	{
		public string Name { get; set; }
		public string Location { get; set; }
	}

	public class StorageAccountListKeysResult
	{
		public IList<StorageAccountKey> Keys { get; set; }
	}

	public class StorageAccountKey
	{
		public string KeyName { get; set; }
		public string Value { get; set; }
	}
}
