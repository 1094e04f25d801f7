/*
 * Connects the migration tool to Azure. It signs a service principal in to Azure AD for Azure
 * Resource Manager, answers property queries used to pick a subscription, storage account,
 * resource group, container, VM size, network, subnet and NIC, and imports a guest. An import
 * uploads the guest's hard disks to a blob container and builds a virtual machine from them.
 * Choices made through GetPropertyValue are kept in private fields that later queries and Import
 * read, so the subscription and storage account must be selected first. Each Resource Manager
 * client here is built from ActualToken, which needs one successful explicit Authenticate call so
 * it can refresh itself later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Management;
using System.Configuration;

using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Azure.BlobConnector;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using VirtualNetwork = Microsoft.Azure.Management.Network.Models.VirtualNetwork;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;

using Microsoft.Rest;
using Microsoft.Rest.Azure.OData;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace LorreTro.Migration.Azure
{
    /// <summary>
    /// Implements IPlatformProvider for Azure as a target only. The state set by one call
    /// (credentials, subscription, account, group, location) is read by the calls that follow, so
    /// an instance holds one user's selection.
    /// </summary>
    [ComVisible(false)]
    public sealed class AzureProvider : IPlatformProvider, IDisposable
    {
        public const char ContainerDelimiter = '%';

        /// <summary>
        /// Selected subscription, copied into every management client's SubscriptionId; it stays
        /// null until SelectedSubscription is handled.
        /// </summary>
        private string _subscriptionId;
        /// <summary>
        /// Storage account name, used both as the {0} of the blob URI template and as the
        /// shared-key credential name.
        /// </summary>
        private string _accountName;
        /// <summary>
        /// Shared key for _accountName; blob listing and upload authenticate with it rather than
        /// with the bearer token.
        /// </summary>
        private string _accountKey;
        /// <summary>
        /// Set by SetResourceGroup and overwritten by SetStorageAccount, so the later of the two
        /// calls wins.
        /// </summary>
        private string _resourceGroupName;
        /// <summary>
        /// Region of the selected storage account, filled in by SetStorageAccount; it filters VM
        /// sizes and virtual networks and places the NIC and VM.
        /// </summary>
        private string _location;

        /// <summary>
        /// Kept after a successful Authenticate(tenant, client, secret) so ActualToken can sign in
        /// again without the caller.
        /// </summary>
        private string TenantName;
        private string ClientID;
        private string ClientSecret;

        private object _TokenSync = new object();     // Used to synchronize access to the private '_TokenStorage' variable.
        /// <summary>
        /// DateTime.MinValue makes the first read of ActualToken authenticate, because DateTime.Now
        /// is always at or past it.
        /// </summary>
        private DateTime _TokenExpirationTime = DateTime.MinValue;
        /// <summary>
        /// Null until the first token is acquired.
        /// </summary>
        private TokenCredentials _TokenStorage = null;


        // Setting AzureBlobUriTemplate: a storage account's blob address, {0} = account name, e.g.
        // "http://127.0.0.1:10000/{0}" (Azurite); %VARIABLES% in it are expanded.
        private static string _baseUriTemplate { get { return Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AzureBlobUriTemplate"]); } }

        /// <summary>
        /// Returns a bearer token for Resource Manager, first calling the parameterless
        /// Authenticate when the stored expiry has passed. The check and refresh run under
        /// _TokenSync, so concurrent callers that find the token expired sign in one after another
        /// rather than at the same time.
        /// </summary>
        private TokenCredentials ActualToken
        {
            get
            {
                lock (_TokenSync)
                {
                    //Re-Authenticate as necessary.
                    if (System.DateTime.Now >= _TokenExpirationTime)
                    {
                        // Reuses the stored tenant, client ID and secret; if no explicit sign-in
                        // has succeeded yet, these are null and hit the empty-argument checks.
                        Authenticate();
                    }
                }
                // The token is read after the lock is released.
                return _TokenStorage;
            }
        }

        #region IPlatformProvider Members

        public string GetUsername()
        {
            throw new Exception("'GetUsername' not implemented");
        }

        public string GetPassword()
        {
            throw new Exception("'GetPassword' not implemented");
        }

        /// <summary>
        /// Signs in again with the credentials saved by the last successful three-argument call.
        /// </summary>
        public void Authenticate()
        {
            Authenticate(TenantName, ClientID, ClientSecret);
        }

        /// <summary>
        /// The parameters shadow the fields of the same names, which is why the values are saved
        /// with this. at the end.
        /// </summary>
        public void Authenticate(string TenantName, string ClientID, string ClientSecret)
        {
            // Each empty argument is reported through ExceptionPolicy.RaiseException with an
            // end-user message and the parameter name.
            if (string.IsNullOrEmpty(TenantName))
                LorreTro.Migration.Diagnostic.ExceptionHandling.ExceptionPolicy.RaiseException(new ArgumentException(EndUserMessages.EmptyTenant, "TenantName"));
            if (string.IsNullOrEmpty(ClientID))
                LorreTro.Migration.Diagnostic.ExceptionHandling.ExceptionPolicy.RaiseException(new ArgumentException(EndUserMessages.EmptyClientID, "ClientID"));
            if (string.IsNullOrEmpty(ClientSecret))
                LorreTro.Migration.Diagnostic.ExceptionHandling.ExceptionPolicy.RaiseException(new ArgumentException(EndUserMessages.EmptyClientSecret, "ClientSecret"));

            // Client-credentials flow: the app ID and secret are exchanged at the tenant's Azure
            // AD authority for a token scoped to the Resource Manager endpoint.
            ClientCredential clientCredential = new ClientCredential(ClientID, ClientSecret);
            AuthenticationContext authContext = new AuthenticationContext("https://login.microsoftonline.com/" + TenantName);
            AuthenticationResult authenticationResult = null;

            // .Result blocks until the token arrives; a failure surfaces wrapped in an
            // AggregateException.
            authenticationResult = authContext.AcquireTokenAsync("https://management.azure.com/", clientCredential).Result;

            // ExpiresOn is a DateTimeOffset; it is converted to local time so ActualToken can
            // compare it with DateTime.Now.
            _TokenExpirationTime = authenticationResult.ExpiresOn.LocalDateTime;
            _TokenStorage = new TokenCredentials(authenticationResult.AccessToken);

            // The credentials are saved only after a token was obtained, so a failed sign-in
            // leaves the previous values in place.
            this.TenantName = TenantName;
            this.ClientID = ClientID;
            this.ClientSecret = ClientSecret;         
        }

        /// <summary>
        /// Uploads the guest's disks, builds a storage profile from the blobs, optionally finds or
        /// creates a NIC, and then creates the VM. It needs the subscription, storage account (with
        /// key, group and location) and token to be set up first.
        /// </summary>
        public void Import(GuestConfiguration config, BackgroundWorker worker)
        {
            CloudBlobContainer container = BlobUpload.ConnectToContainer(String.Format(_baseUriTemplate, _accountName), _accountName, config.AzureStorageContainerName, _accountKey);
            List<VirtualDiskBlob> disksUploaded = new List<VirtualDiskBlob>();
            // IDE controllers are walked before SCSI controllers, so the upload list holds IDE
            // disks first, each in controller order.
            foreach (Controller controller in config.IDEControllers)
            {
                // OfType keeps only GuestHardDiskDrive entries; other drive types on the
                // controller are not uploaded.
                foreach (DiskDrive disk in controller.Disks.OfType<GuestHardDiskDrive>())
                {
                    disksUploaded.Add(BlobUpload.UploadDiskToContainer(controller.Name, disk.Connection, container, worker));
                }
            }
            foreach (Controller controller in config.SCSIControllers)
            {
                foreach (DiskDrive disk in controller.Disks.OfType<GuestHardDiskDrive>())
                {
                    disksUploaded.Add(BlobUpload.UploadDiskToContainer(controller.Name, disk.Connection, container, worker));
                }
            }
            // If neither controller kind held a hard disk, the import stops here before any
            // network or VM resource is created.
            if (!disksUploaded.Any())
            {
                throw new Exception("There are no disk to import");
            }

            // The profile points at the uploaded blobs through the container's absolute URI.
            StorageProfile storageProfile = VirtualMachineHelper.CreateStorageProfile(
                disksUploaded,
                container.Uri.AbsoluteUri,
                config.AzureTargetPlatform);

            List<NetworkInterface> nics = new List<NetworkInterface>();
            // The worker is optional; progress is reported only when one is supplied.
            if (worker != null)
            {
                worker.ReportProgress(0, "Creating network interface...");
            }

            // A NIC is attached only when a name is configured. Without one, nics stays empty and
            // the VM is requested with no NIC names.
            if (!string.IsNullOrWhiteSpace(config.AzureNICName))
            {
                // An existing NIC with that name in the resource group is reused; otherwise one is
                // created in the configured subnet and virtual network at _location.
                var nic = GetNetworkInterface(config.AzureNICName);
                if (nic == null)
                {
                    nic = VirtualMachineHelper.CreateNetworkInterface(
                        ActualToken,
                        _resourceGroupName, 
                        _subscriptionId, 
                        _location, 
                        config.AzureSubnet,
                        config.AzureVirtualNetwork,
                        config.AzureNICName);
                }
                nics.Add(nic);
            }

            if (worker != null)
            {
                worker.ReportProgress(0, "Creating virtual machine...");
            }

            // Only AggregateException is handled here; any other exception from VM creation
            // propagates unchanged.
            try
            {
                VirtualMachineHelper.CreateVirtualMachine(
                    ActualToken,
                    _resourceGroupName,
                    _subscriptionId,
                    _location,
                    _accountName,
                    config.Name,
                    config.AzureVMSize,
                    nics.Select(p => p.Name).ToList(),
                    storageProfile);
            }
            catch (AggregateException ex)
            {
                // The outer exception and each inner one are traced, because the rethrown
                // exception carries only a message.
                Tracer.TraceError("AzureProvider.Import exception: " + ex.ToString());
                foreach (var item in ex.InnerExceptions)
                {
                    Tracer.TraceError("AzureProvider.Import inner exception: " + item.ToString());
                }
                // Only the first inner exception's message is passed on to the caller.
                throw new Exception(ex.InnerExceptions[0].Message);
            }
        }

        /// <summary>
        /// Interactive sign-in for a named user: PromptBehavior.Auto may show a sign-in prompt, and
        /// the UserIdentifier requires that displayable ID.
        /// </summary>
        private static async Task<AuthenticationResult> GetToken(string userId, string tenantId, string resource, string clientId, string redirectUri)
        {
            var userIdentifier = new UserIdentifier(userId, UserIdentifierType.RequiredDisplayableId);
            var authEndpoint = string.Format("https://login.microsoftonline.com/{0}", tenantId);
            var authContext = new AuthenticationContext(authEndpoint);

            return await authContext.AcquireTokenAsync(
                resource,
                clientId,
                new Uri(redirectUri),
                new PlatformParameters(PromptBehavior.Auto),
                userIdentifier);
        }

        /// <summary>
        /// Maps each subscription ID to its display name; a repeated ID would keep the last name
        /// seen.
        /// </summary>
        private Dictionary<string, string> GetSubscriptions()
        {
            var results = new Dictionary<string, string>();
            using (SubscriptionClient client = new SubscriptionClient(ActualToken))
            {
                var subscriptions = client.Subscriptions.List();
                foreach (var subscription in subscriptions)
                {
                    results[subscription.SubscriptionId] = subscription.DisplayName;
                }
            }
            return results;
        }

        /// <summary>
        /// Only stores the ID; it is not checked until a later client call uses it.
        /// </summary>
        private void SetSubscription(string subscriptionId)
        {
            _subscriptionId = subscriptionId;
        }

        /// <summary>
        /// Lists account names in the selected resource group only, not across the whole
        /// subscription.
        /// </summary>
        private List<string> GetStorageAccounts()
        {
            var results = new List<string>();
            using (var client = new StorageManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;
                var accounts = client.StorageAccounts.ListByResourceGroup(_resourceGroupName);
                foreach (var account in accounts)
                {
                    results.Add(account.Name);
                }
            }
            return results;
        }

        public void SetResourceGroup(string resourceGroupName)
        {
            _resourceGroupName = resourceGroupName;
        }

        /// <summary>
        /// The fields are set before the location lookup because GetLocationFromAccount reads
        /// _subscriptionId and needs the account and group that were just chosen.
        /// </summary>
        private void SetStorageAccount(string accountName, string accountKey, string resourceGroupName)
        {
            _accountName = accountName;
            _accountKey = accountKey;
            _resourceGroupName = resourceGroupName;
            _location = GetLocationFromAccount(_resourceGroupName, _accountName);
        }

        /// <summary>
        /// Reads the account's properties through Resource Manager and returns only its region.
        /// </summary>
        private string GetLocationFromAccount(string resourceGroupName, string accountName)
        {
            using (var client = new StorageManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;
                var account = client.StorageAccounts.GetProperties(resourceGroupName, accountName);
                return account.Location;

            }
        }

        /// <summary>
        /// Lists every resource group name in the selected subscription.
        /// </summary>
        private List<string> GetResourceGroups()
        {
            var results = new List<string>();
            using (var client = new ResourceManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;
                var resourceGroups = client.ResourceGroups.List();
                foreach (var rs in resourceGroups)
                {
                    results.Add(rs.Name);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns key name to key value for the account; the caller picks which key to pass back
        /// as the account key.
        /// </summary>
        private Dictionary<string, string> GetStorageKeys(string resourceGroupName, string accountName)
        {
            var results = new Dictionary<string, string>();
            using (var client = new StorageManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;
                var keys = client.StorageAccounts.ListKeys(resourceGroupName, accountName);
                foreach (var key in keys.Keys)
                {
                    results[key.KeyName] = key.Value;
                }
            }
            return results;
        }

        /// <summary>
        /// Uses the account name and shared key, not the bearer token, so only
        /// SelectedStorageAccount has to come first.
        /// </summary>
        private List<string> GetContainers()
        {
            var results = new List<string>();
            var credentials = new StorageCredentials(_accountName, _accountKey);
            var client = new CloudBlobClient(new Uri(String.Format(_baseUriTemplate, _accountName)), credentials);
            var containers = client.ListContainers();
            foreach (var c in containers)
            {
                results.Add(c.Name);
            }
            return results;
        }

        /// <summary>
        /// Lists sizes offered in _location, which is known only after a storage account has been
        /// selected.
        /// </summary>
        private List<string> GetVMSizes()
        {
            var results = new List<string>();
            using (var client = new ComputeManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;

                var sizes = client.VirtualMachineSizes.List(_location);
                foreach (var size in sizes)
                {
                    results.Add(size.Name);
                }
            }
            return results;
        }

        /// <summary>
        /// Only networks whose Location string equals _location exactly are returned, so the NIC
        /// and VM can share the storage account's region.
        /// </summary>
        private List<string> GetVirtualNetworks()
        {
            var results = new List<string>();
            using (var client = new NetworkManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;

                IEnumerable<VirtualNetwork> networks = client.VirtualNetworks.List(_resourceGroupName);
                foreach (VirtualNetwork network in networks)
                {
                    if(network.Location == _location)
                        results.Add(network.Name);
                }
            }
            return results;
        }

        /// <summary>
        /// Keyed by subnet resource ID with the name as value; that ID is what the
        /// NetworkInterfaces query expects.
        /// </summary>
        private Dictionary<string, string> GetSubnets(string virtualNetworkName)
        {
            var results = new Dictionary<string, string>();
            using (var client = new NetworkManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;
                IEnumerable<Subnet> subnets = client.Subnets.List(_resourceGroupName, virtualNetworkName);
                foreach (Subnet subnet in subnets)
                {
                    results[subnet.Id] = subnet.Name;
                }
            }
            return results;
        }

        /// <summary>
        /// Keeps a NIC if any of its IP configurations sits in the subnet with this resource ID.
        /// </summary>
        private List<string> GetNetworkInterfaces(string subnetId)
        {
            var results = new List<string>();
            using (var client = new NetworkManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;

                IEnumerable<NetworkInterface> interfaces = client.NetworkInterfaces.List(_resourceGroupName);
                foreach (NetworkInterface inf in interfaces)
                {
                    if(inf.IpConfigurations.Any(p => p.Subnet.Id == subnetId))
                        results.Add(inf.Name);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the first NIC in the resource group whose name matches exactly (case-sensitive),
        /// or null when none does.
        /// </summary>
        private NetworkInterface GetNetworkInterface(string nicName)
        {
            using (var client = new NetworkManagementClient(ActualToken))
            {
                client.SubscriptionId = _subscriptionId;

                IEnumerable<NetworkInterface> interfaces = client.NetworkInterfaces.List(_resourceGroupName);
                foreach (NetworkInterface inf in interfaces)
                {
                    if (nicName == inf.Name)
                        return inf;
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches UI queries. List cases return collections, while Selected* setter cases
        /// return null. Positional arguments are cast to string, and too few of them raise
        /// InvalidEnumArgumentException. Properties that are not handled raise
        /// NotSupportedException.
        /// </summary>
        public object GetPropertyValue(PlatformProperties property, params object[] parameters)
        {
            switch (property)
            {
                case PlatformProperties.Subscriptions:
                    return GetSubscriptions();
                case PlatformProperties.SelectedSubscription:
                    if (parameters.Length < 1)
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                    }
                    var subscriptionId = (string)parameters[0];
                    SetSubscription(subscriptionId);
                    return null;
                case PlatformProperties.StorageAccounts:
                    return GetStorageAccounts();
                case PlatformProperties.SelectedStorageAccount:
                    // Order is account name, account key, resource group; the setter also calls
                    // Azure to find the account's location.
                    if (parameters.Length < 3)
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                    }
                    var accountName = (string)parameters[0];
                    var accountKey = (string)parameters[1];
                    var resourceGroupName = (string)parameters[2];
                    SetStorageAccount(accountName, accountKey, resourceGroupName);
                    return null;
                case PlatformProperties.ResourceGroups:
                    return GetResourceGroups();
                // This case stores nothing. It returns the storage keys of account parameters[0]
                // in resource group parameters[1], swapping the two when it passes them to
                // GetStorageKeys.
                case PlatformProperties.SelectedResourceGroup:
                    if (parameters.Length < 2)
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                    }
                    var storageName = (string)parameters[0];
                    var resourceGroup = (string)parameters[1];
                    return GetStorageKeys(resourceGroup, storageName);
                case PlatformProperties.Containers:
                    return GetContainers();
                case PlatformProperties.VMSizes:
                    return GetVMSizes();
                case PlatformProperties.VirtualNetworks:
                    return GetVirtualNetworks();
                case PlatformProperties.Subnets:
                    if (parameters.Length < 1)
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                    }
                    var virtualNetworkName = (string)parameters[0];
                    return GetSubnets(virtualNetworkName);
                // The argument is a subnet resource ID, such as a key from the Subnets result, not
                // a subnet name.
                case PlatformProperties.NetworkInterfaces:
                    if (parameters.Length < 1)
                    {
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                    }
                    var subnetId = (string)parameters[0];
                    return GetNetworkInterfaces(subnetId);
                default:
                    throw new System.NotSupportedException();
            }
        }

        public ManagedEntity GetHostConfiguration()
        {
            throw new System.NotImplementedException();
        }

        public ManagementScope GetManagementScope()
        {
            throw new System.NotImplementedException();
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<ManagedEntity> EnumManagementContainers()
        {
            throw new System.NotImplementedException();
        }

        public string FindGuest(string managementPath, string name)
        {
            throw new System.NotImplementedException();
        }

        public GuestConfiguration GetGuestConfiguration(string id)
        {
            throw new System.NotImplementedException();
        }

        public bool GetGuestHardDisks(GuestConfiguration configuration, string targetPath, BackgroundWorker worker)
        {
            throw new System.NotImplementedException();
        }

        public bool CleanupGuestVolume(string physicalPath)
        {
            throw new System.NotImplementedException();
        }

        public bool CleanupGuestConfiguration(GuestConfiguration config)
        {
            throw new System.NotImplementedException();
        }

        public bool FixupGuestConfiguration(GuestConfiguration config)
        {
            throw new System.NotImplementedException();
        }

        public bool DeployGuest(GuestConfiguration config)
        {
            throw new System.NotImplementedException();
        }

        public bool SetGuestState(string guestId, GuestState state)
        {
            throw new System.NotImplementedException();
        }

        public PlatformDefaults GetDefaultSettings()
        {
            throw new System.NotImplementedException();
        }

        public ImpersonationContext Impersonate()
        {
            throw new System.NotImplementedException();
        }

        public void RevertImpersonation(ImpersonationContext context)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region Dispose pattern

        public void Dispose()
        {
            Dispose(true);
        }

        ~AzureProvider()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            //nothing managed to dispose
        }

        #endregion
    }

    /// <summary>
    /// Describes one uploaded disk: UploadDiskToContainer returns it and CreateStorageProfile
    /// consumes the list of them.
    /// </summary>
    public class VirtualDiskBlob
    {
        public string DiskName;
        public string BlobName;
        public long SizeInGB;
    }
}
