/*
 * Holds the string names the VMware code uses for managed object types, for the properties it
 * reads from them, and for the guest and power state values it compares against. Keeping them in
 * one place means every caller spells each name the same way; RuntimeTypeComparer builds its type
 * families from the type names here.
 */
namespace LorreTro.Migration.VMware
{
    internal static class Constants
    {
        /// <summary>
        /// A new type meant to match ManagedEntity, ComputeResource or HistoryCollector must also
        /// be added to the matching array in RuntimeTypeComparer, or AreEqual returns false for it.
        /// </summary>
        public const string ServiceInstanceType = "ServiceInstance";
        public const string VirtualMachineType = "VirtualMachine";
        public const string ManagedEntityType = "ManagedEntity";
        public const string ComputeResourceType = "ComputeResource";
        public const string ClusterComputeResourceType = "ClusterComputeResource";
        public const string DatacenterType = "Datacenter";
        public const string FolderType = "Folder";
        public const string HostSystemType = "HostSystem";
        public const string ResourcePoolType = "ResourcePool";
        public const string HistoryCollectorType = "HistoryCollector";
        public const string EventHistoryCollectorType = "EventHistoryCollector";
        public const string TaskHistoryCollectorType = "TaskHistoryCollector";


        /// <summary>
        /// Top-level property names, each a single segment with no dots.
        /// </summary>
        public const string ConfigProperty = "config";
        public const string GuestProperty = "guest";
        public const string RuntimeProperty = "runtime";
        public const string ParentProperty = "parent";
        public const string NameProperty = "name";
        public const string ChildEntityProperty = "childEntity";
        public const string VmProperty = "vm";
        public const string HostProperty = "host";
        public const string SummaryProperty = "summary";
        public const string StorageProperty = "storage";

        /// <summary>
        /// A dotted path to the firmware field nested under config, used where only that field is
        /// wanted rather than the whole object that ConfigProperty names.
        /// </summary>
        public const string ConfigFirmwareProperty = "config.firmware";
        
        /// <summary>
        /// Guest states are camelCase, matching the values the API reports for a guest's state.
        /// </summary>
        public const string GuestStateRunning = "running";
        public const string GuestStateShuttingDown = "shuttingDown";
        public const string GuestStateResetting = "resetting";
        public const string GuestStateStandby = "standby";
        public const string GuestStateNotRunning = "notRunning";
        public const string GuestStateUnknown = "unknown";

        /// <summary>
        /// Power states are camelCase, like the guest states, so case-sensitive comparisons
        /// against them must keep that case.
        /// </summary>
        public const string PowerStateOff = "poweredOff";
        public const string PowerStateOn = "poweredOn";
        /// <summary>
        /// Unlike the other two power states this value has no "powered" prefix, so it cannot be
        /// derived from a shared prefix.
        /// </summary>
        public const string PowerStateSuspended = "suspended";
    }
}
