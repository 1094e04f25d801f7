/*
 * Mirrors the field names of Constants, so code can move between the two classes by changing only
 * the class name. The define, destroy, modify, add and remove operations take the names
 * DefineSystem, DestroySystem, ModifySystemSettings and the ResourceSettings methods.
 */
namespace LorreTro.Migration.HyperV
{
    internal static class ConstantsV2
    {
        public const string DefaultExternalDataRootProperty = "DefaultExternalDataRoot";
        public const string DefaultVirtualHardDiskPathProperty = "DefaultVirtualHardDiskPath";
        
        public const string JobStateProperty = "JobState";
        public const string ErrorDescription = "ErrorDescription";

        public const string GetSummaryInformationMethod = "GetSummaryInformation";
        public const string DefineVirtualSystemMethod = "DefineSystem";
        public const string DestroyVirtualSystemMethod = "DestroySystem";
        
        public const string RequestStateChangeMethod = "RequestStateChange";

        public const string ModifyVirtualSystemResourcesMethod = "ModifyResourceSettings";
        public const string RemoveVirtualSystemResourcesMethod = "RemoveResourceSettings";
        public const string AddVirtualSystemResourcesMethod = "AddResourceSettings";

        public const string ModifyVirtualSystemMethod = "ModifySystemSettings";

        /// <summary>
        /// Switch ports have no methods of their own here: creating and deleting a port map to the
        /// same strings as adding and removing resource settings.
        /// </summary>
        public const string CreateSwitchPortMethod = "AddResourceSettings";
        public const string DeleteSwitchPortMethod = "RemoveResourceSettings";
        public const string ReturnValueParam = "ReturnValue";                
    }
}
