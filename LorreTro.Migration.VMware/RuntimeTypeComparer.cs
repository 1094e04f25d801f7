/*
 * Decides whether two type names match, letting a base name match every name in its family.
 * AreEqual first tries a case-insensitive exact match; only when the first argument is
 * ManagedEntity, ComputeResource or HistoryCollector does it look the second name up in that
 * family's array. The check runs one way: the first argument is the broader name and the second
 * the concrete one.
 */
using System.Linq;

namespace LorreTro.Migration.VMware
{
    internal static class RuntimeTypeComparer
    {
        /// <summary>
        /// The family includes ManagedEntity itself, though the exact-match check in AreEqual
        /// already covers that case.
        /// </summary>
        private static string[] meTree = new[] { 
                                                Constants.ManagedEntityType,
                                                Constants.ComputeResourceType, 
                                                Constants.ClusterComputeResourceType, 
                                                Constants.DatacenterType, 
                                                Constants.FolderType, 
                                                Constants.HostSystemType, 
                                                Constants.ResourcePoolType, 
                                                Constants.VirtualMachineType
                                                };

        /// <summary>
        /// ClusterComputeResource matches a request for ComputeResource, but not the reverse.
        /// </summary>
        private static string[] crTree = new[] { Constants.ComputeResourceType, Constants.ClusterComputeResourceType};

        private static string[] hcTree = new[] { Constants.HistoryCollectorType, 
                                                Constants.EventHistoryCollectorType, 
                                                Constants.TaskHistoryCollectorType
                                                };


        public static bool AreEqual(string typeName1, string typeName2)
        {
            // string.Equals returns true for two nulls, so AreEqual(null, null) is true, while
            // AreEqual(null, "") reaches the next check and returns false.
            if (string.Equals(typeName1, typeName2, System.StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrEmpty(typeName1) || string.IsNullOrEmpty(typeName2))
                return false;

            // AreEqual("ComputeResource", "ClusterComputeResource") is true, but with the
            // arguments swapped no family branch is entered and the result is false.
            if (typeName1.Equals(Constants.ManagedEntityType, System.StringComparison.OrdinalIgnoreCase))
            {
                return meTree.Where(me => string.Equals(me, typeName2, System.StringComparison.OrdinalIgnoreCase)).Count() > 0;
            }
            if (typeName1.Equals(Constants.ComputeResourceType, System.StringComparison.OrdinalIgnoreCase))
            {
                return crTree.Where(cr => string.Equals(cr, typeName2, System.StringComparison.OrdinalIgnoreCase)).Count() > 0;
            }
            if (typeName1.Equals(Constants.HistoryCollectorType, System.StringComparison.OrdinalIgnoreCase))
            {
                return hcTree.Where(hc => string.Equals(hc, typeName2, System.StringComparison.OrdinalIgnoreCase)).Count() > 0;
            }

            // Any other first name matches only itself, ignoring case; for example "Folder"
            // against "Datacenter" gives false.
            return false;
        }
    }
}
