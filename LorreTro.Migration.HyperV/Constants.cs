/*
 * Holds WMI property names, WMI method names and the output-parameter name as string constants.
 * Callers can then refer to a field rather than repeat a literal. ConstantsV2 keeps the same field
 * names but gives several of them different method names.
 */
namespace LorreTro.Migration.HyperV
{
    internal static class Constants
    {
        public const string DefaultExternalDataRootProperty = "DefaultExternalDataRoot";
        public const string DefaultVirtualHardDiskPathProperty = "DefaultVirtualHardDiskPath";

        public const string JobStateProperty = "JobState";
        public const string ErrorDescription = "ErrorDescription";

        /// <summary>
        /// Each value must match a WMI method name exactly, because WMI looks methods up by string
        /// at run time, so a misspelling fails only when the call is made.
        /// </summary>
        public const string GetSummaryInformationMethod = "GetSummaryInformation";
        public const string DefineVirtualSystemMethod = "DefineVirtualSystem";
        public const string RequestStateChangeMethod = "RequestStateChange";
        public const string ModifyVirtualSystemResourcesMethod = "ModifyVirtualSystemResources";
        public const string RemoveVirtualSystemResourcesMethod = "RemoveVirtualSystemResources";
        public const string AddVirtualSystemResourcesMethod = "AddVirtualSystemResources";
        public const string DestroyVirtualSystemMethod = "DestroyVirtualSystem";
        public const string ModifyVirtualSystemMethod = "ModifyVirtualSystem";
        public const string DeleteSwitchPortMethod = "DeleteSwitchPort";
        public const string CreateSwitchPortMethod = "CreateSwitchPort";
        public const string ReturnValueParam = "ReturnValue";                
    }
}
