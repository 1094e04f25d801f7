/*
 * Defines named string keys for machine properties and conversion settings, so other code can use
 * them without repeating literals; it holds no state or logic. Each value equals its member name
 * with any trailing "Property" suffix removed, so CPUProperty is "CPU" and MakeSnapshot is
 * "MakeSnapshot". Every value in the class is distinct, so no two constants name the same key.
 */
using System;
using System.Linq;

namespace LorreTro.Migration.ManagementModelV2
{
    /// <summary>
    /// The members are const, so their values are copied into calling code when that code is
    /// compiled, and a changed value here only takes effect once those callers are rebuilt.
    /// </summary>
    public static class Constants
    {
        public const string NameProperty = "Name";
        public const string OldNameProperty = "OldName";
        public const string LocationProperty = "Location";
        public const string NotesProperty = "Notes";
        /// <summary>
        /// State, HealthState and Status are three separate keys; a new entry must not reuse one of
        /// these values, or two names would refer to the same key.
        /// </summary>
        public const string StateProperty = "State";
        public const string HealthStateProperty = "HealthState";
        public const string StatusProperty = "Status";
        public const string StatusDescriptionProperty = "StatusDescription";
        public const string AutomaticShutdownActionProperty = "AutomaticShutdownAction";
        public const string AutomaticStartupActionProperty = "AutomaticStartupAction";
        public const string StartupDelayProperty = "StartupDelay";
        public const string OfferedServicesProperty = "OfferedServices";
        public const string SnapshotDataRootProperty = "SnapshotDataRoot";
        public const string CreationTimeProperty = "CreationTime";
        public const string MediumThumbnailImageProperty = "MediumThumbnailImage";
        public const string ProcessorLoadHistoryProperty = "ProcessorLoadHistory";
        public const string MemoryUsageProperty = "MemoryUsage";
        public const string MemoryAvailableProperty = "MemoryAvailable";
        public const string HeartbeatProperty = "Heartbeat";
        public const string UpTimeProperty = "UpTime";
        public const string GuestOperatingSystemProperty = "GuestOperatingSystem";
        public const string HasAsyncTasksProperty = "HasAsyncTasks";
        public const string InstalledServicesProperty = "InstalledServices";
        public const string BiosProperty = "Bios";
        public const string CPUProperty = "CPU";
        public const string MemoryProperty = "Memory";
        public const string FloppyDiskProperty = "FloppyDisk";
        public const string SerialPortsProperty = "SerialPorts";
        public const string IDEControllersProperty = "IDEControllers";
        public const string SCSIControllersProperty = "SCSIControllers";
        public const string NetworkAdaptersProperty = "NetworkAdapters";
        /// <summary>
        /// AwsNetworkAdapters is a key of its own beside NetworkAdapters; the shared ending does
        /// not tie the two values together.
        /// </summary>
        public const string AwsNetworkAdaptersProperty = "AwsNetworkAdapters";
        public const string SnapshotTreesProperty = "SnapshotTrees";

        //from http://msdn.microsoft.com/en-us/library/hh850271.aspx Msvm_ComputerSystem Properties
        public const string UseNetworkProperty = "UseNetwork";


        //All those settings are settings that User could specify before Conversion
        public const string GenerationProperty = "Generation";
        public const string S3BucketProperty = "S3Bucket";
        public const string EC2InstanceTypeProperty = "EC2InstanceType";
        public const string EC2KeyPairProperty = "EC2KeyPair";
        public const string EC2SubnetProperty = "EC2Subnet";
        /// <summary>
        /// This member and the Azure ones below drop the Property suffix from the member name, but
        /// each value still equals the name as written.
        /// </summary>
        public const string MakeSnapshot = "MakeSnapshot";

        //Azure specific
        public const string AzureStorageContainerName = "AzureStorageContainerName";
        public const string AzureVMSize = "AzureVMSize";
        public const string AzureVirtualNetwork = "AzureVirtualNetwork";
        /// <summary>
        /// Subnet keys carry a platform prefix, which keeps AzureSubnet and EC2Subnet distinct.
        /// </summary>
        public const string AzureSubnet = "AzureSubnet";
        public const string AzureNICName = "AzureNICName";
        public const string AzureTargetPlatform = "AzureTargetPlatform";


    }
}
