/*
 * Builds Azure networking and compute resources through the management SDK: a public IP, a virtual
 * network with one subnet, a network interface, an availability set and a virtual machine. Each
 * resource has an async method that builds a fresh client for the given subscription and calls
 * CreateOrUpdate. Each also has a synchronous wrapper that blocks on that task. The interface step
 * looks up its subnet by name, so the virtual network must exist first. The VM step looks up each
 * interface by name, so interfaces must exist before it. CreateStorageProfile turns an ordered
 * blob list into disks that attach existing VHDs, and CreateVirtualMachineModel joins it with the
 * interface ids into the VM request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Rest;

namespace LorreTro.Migration.Azure
{
    /// <summary>
    /// All members are static and share no state, because each call builds its own client from the
    /// credential and subscription id.
    /// </summary>
    internal class VirtualMachineHelper
    {
        public static async Task<PublicIPAddress> CreatePublicIPAddressAsync(TokenCredentials credential, string groupName, string subscriptionId, string location, string ipName)
        {
            NetworkManagementClient networkManagementClient = new NetworkManagementClient(credential) { SubscriptionId = subscriptionId };
            Console.WriteLine("Creating the public ip...");
            return await networkManagementClient.PublicIPAddresses.CreateOrUpdateAsync(groupName, ipName,
                new PublicIPAddress()
                {
                    Location = location,
                    PublicIPAllocationMethod = IPAllocationMethod.Dynamic
                });
        }

        public static PublicIPAddress CreatePublicIPAddress(TokenCredentials credential, string groupName, string subscriptionId, string location, string ipName)
        {
            Task<PublicIPAddress> t = CreatePublicIPAddressAsync(credential, groupName, subscriptionId, location, ipName);
            // Wait blocks the calling thread until the service replies. A service failure surfaces
            // here as an AggregateException wrapping the original error.
            t.Wait();
            return t.Result;
        }

        public static async Task<VirtualNetwork> CreateVirtualNetworkAsync(TokenCredentials credential, string groupName, string subscriptionId, string location, string vnetName, string subnetName)
        {
            NetworkManagementClient networkManagementClient = new NetworkManagementClient(credential) { SubscriptionId = subscriptionId };
            Subnet subnet = new Subnet()
            {
                Name = subnetName,
                AddressPrefix = "10.0.0.0/24"
            };
            AddressSpace addressSpace = new AddressSpace()
            {
                AddressPrefixes = new List<string>()
                {
                    "10.0.0.0/16"
                }
            };
            Console.WriteLine("Creating the virtual network...");
            return await networkManagementClient.VirtualNetworks.CreateOrUpdateAsync(groupName, vnetName,
                new VirtualNetwork()
                {
                    Location = location,
                    AddressSpace = addressSpace,
                    Subnets = new List<Subnet>() { subnet }
                });
        }

        public static VirtualNetwork CreateVirtualNetwork(TokenCredentials credential, string groupName, string subscriptionId, string location, string vnetName, string subnetName)
        {
            Task<VirtualNetwork> t = CreateVirtualNetworkAsync(credential, groupName, subscriptionId, location, vnetName, subnetName);
            t.Wait();
            return t.Result;
        }

        public static async Task<NetworkInterface> CreateNetworkInterfaceAsync(TokenCredentials credential, string groupName, string subscriptionId, string location, string subnetName, string vnetName, string nicName)
        {
            NetworkManagementClient networkManagementClient = new NetworkManagementClient(credential) { SubscriptionId = subscriptionId };
            // The subnet is fetched first so the IP configuration can refer to the existing subnet
            // object. If the network or subnet does not exist yet, this call fails and no
            // interface is created.
            Subnet sub = await networkManagementClient.Subnets.GetAsync(groupName, vnetName, subnetName);
            Console.WriteLine("Creating the network interface...");
            return await networkManagementClient.NetworkInterfaces.CreateOrUpdateAsync(groupName, nicName,
               new NetworkInterface()
               {
                   Location = location,
                   IpConfigurations = new List<NetworkInterfaceIPConfiguration>()
                    {
                        new NetworkInterfaceIPConfiguration()
                        {
                            // The single IP configuration reuses the interface name as its own
                            // name and is given no public IP.
                            Name = nicName,
                            Subnet = sub
                        }
                    }
               });
        }

        public static NetworkInterface CreateNetworkInterface(TokenCredentials credential, string groupName, string subscriptionId, string location, string subnetName, string vnetName, string nicName)
        {
            Task<NetworkInterface> t = CreateNetworkInterfaceAsync(credential, groupName, subscriptionId, location, subnetName, vnetName, nicName);
            t.Wait();
            return t.Result;
        }

        public static async Task<AvailabilitySet> CreateAvailabilitySetAsync(TokenCredentials credential, string groupName, string subscriptionId, string location, string avsetName)
        {
            ComputeManagementClient computeManagementClient = new ComputeManagementClient(credential) { SubscriptionId = subscriptionId };
            Console.WriteLine("Creating the availability set...");
            return await computeManagementClient.AvailabilitySets.CreateOrUpdateAsync(groupName, avsetName,
                new AvailabilitySet()
                {
                    Location = location
                });
        }

        public static AvailabilitySet CreateAvailabilitySet(TokenCredentials credential, string groupName, string subscriptionId, string location, string avsetName)
        {
            Task<AvailabilitySet> t = CreateAvailabilitySetAsync(credential, groupName, subscriptionId, location, avsetName);
            t.Wait();
            return t.Result;
        }

        public static async Task<VirtualMachine> CreateVirtualMachineAsync(TokenCredentials credential, string groupName, string subscriptionId, string location, string storageName, string vmName, string vmSize, List<string> nicNames, StorageProfile storageProfile)
        {
            using NetworkManagementClient networkManagementClient = new NetworkManagementClient(credential) { SubscriptionId = subscriptionId };
            using ComputeManagementClient computeManagementClient = new ComputeManagementClient(credential) { SubscriptionId = subscriptionId };

            // Interfaces are fetched one at a time in list order. That order is kept, so the first
            // name becomes the primary interface in CreateVirtualMachineModel.
            List<NetworkInterface> nics = new List<NetworkInterface>();
            foreach (string nicName in nicNames)
            {
                NetworkInterface nic = await networkManagementClient.NetworkInterfaces.GetAsync(groupName, nicName);
                nics.Add(nic);
            }
            
            Console.WriteLine("Creating the virtual machine...");
            VirtualMachine vm = CreateVirtualMachineModel(location, vmSize, storageName, nics.Select(p => p.Id).ToList(), storageProfile);
            // The request is sent as a whole. Its disks and interfaces must already exist, because
            // the model only refers to them by id and VHD uri.
            return await computeManagementClient.VirtualMachines.CreateOrUpdateAsync(groupName, vmName,vm);
        }

        public static VirtualMachine CreateVirtualMachine(TokenCredentials credential, string groupName, string subscriptionId, string location, string storageName, string vmName, string vmSize, List<string> nicNames, StorageProfile storageProfile)
        {
            Task<VirtualMachine> t = CreateVirtualMachineAsync(credential, groupName, subscriptionId, location, storageName, vmName, vmSize, nicNames, storageProfile);
            t.Wait();
            return t.Result;
        }

        public static VirtualMachine CreateVirtualMachineModel(string location, string vmSize, string storageName, List<string> nicIds, StorageProfile storageProfile)
        {
            // Only builds the request object and sends nothing. For ids [a, b], a is marked
            // primary and b is not.
            return new VirtualMachine()
            {
                Location = location,
                HardwareProfile = new HardwareProfile()
                {
                    VmSize = vmSize
                },
                NetworkProfile = new NetworkProfile()
                {
                    // The first interface is the primary one, which the service requires of a VM with several.
                    NetworkInterfaces = nicIds.Select((p, i) => new NetworkInterfaceReference(p, i == 0)).ToList()
                },
                StorageProfile = storageProfile
            };
        }

        private static OSDisk CreateOSDisk(string name, string uri, string platform)
        {
            // Any platform value other than "linux" in any casing gives Windows, including null.
            // For example, "LINUX" gives Linux and "ubuntu" gives Windows.
            OperatingSystemTypes osType = string.Equals(platform, "linux", StringComparison.InvariantCultureIgnoreCase) ? OperatingSystemTypes.Linux : OperatingSystemTypes.Windows;
            return new OSDisk()
            {
                Name = name,
                CreateOption = DiskCreateOptionTypes.Attach,
                Vhd = new VirtualHardDisk() { Uri = uri },
                OsType = osType
            };
        }

        private static DataDisk CreateDataDisk(int lun, string name, string uri)
        {
            return new DataDisk()
            {
                Lun = lun,
                Name = name,
                CreateOption = DiskCreateOptionTypes.Attach,
                Vhd = new VirtualHardDisk() { Uri = uri }
            };
        }

        public static StorageProfile CreateStorageProfile(List<VirtualDiskBlob> blobs, string containerUri, string targetPlatform)
        {
            StorageProfile profile = new StorageProfile();

            // blobs must hold at least one entry, since First throws InvalidOperationException on
            // an empty list. The first blob is always treated as the OS disk.
            VirtualDiskBlob osBlob = blobs.First();
            // The VHD uri is the container uri and blob name joined by a slash: container "x" and
            // blob "os.vhd" give "x/os.vhd".
            OSDisk osDisk = CreateOSDisk(osBlob.DiskName, $"{containerUri}/{osBlob.BlobName}", targetPlatform);
            profile.OsDisk = osDisk;

            IEnumerable<VirtualDiskBlob> dataBlobs = blobs.Skip(1);
            // LUNs count from 0 over the data blobs only. For blobs [os, d1, d2], d1 gets LUN 0
            // and d2 gets LUN 1.
            int i = 0;
            foreach (VirtualDiskBlob dataBlob in dataBlobs)
            {
                // The list is created lazily, so DataDisks stays null when only the OS blob is
                // given.
                if (profile.DataDisks == null)
                {
                    profile.DataDisks = new List<DataDisk>();
                }

                DataDisk dataDisk = CreateDataDisk(i++, dataBlob.DiskName, $"{containerUri}/{dataBlob.BlobName}");
                profile.DataDisks.Add(dataDisk);
            }
            return profile;
        }

        private static int GetGbFromBytes(long bytes)
        {
            const int oneGbInBytes = 1024 * 1024 * 1024;
            // Integer division truncates toward zero. 1610612736 bytes (1.5 GiB) gives 1, and
            // anything under 1073741824 bytes gives 0.
            return (int)(bytes / oneGbInBytes);
        }
    }
}
