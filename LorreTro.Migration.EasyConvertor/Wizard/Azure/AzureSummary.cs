/*
 * Builds a new dictionary on every read of the overridden Items property, pairing fixed labels
 * with the Azure storage container, target platform, VM size and network interface from
 * CurrentConfiguration.
 */
using System.Collections.Generic;


using LorreTro.Migration.EasyConvertor.Wizard.Common;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    internal sealed class AzureSummary : Summary
    {
        public AzureSummary()
        {
        }

        protected override Dictionary<string, string> Items
        {
            get
            {
                var items = new Dictionary<string, string>();

                // When there is no configuration, the property returns an empty dictionary rather
                // than null.
                if (null != CurrentConfiguration)
                {
                    // The four labels are distinct, so Add never throws for a duplicate key, and
                    // null values are stored as they are.
                    items.Add("Storage Container:", CurrentConfiguration.AzureStorageContainerName);
                    items.Add("Operating System:", CurrentConfiguration.AzureTargetPlatform);
                    items.Add("VM Size:", CurrentConfiguration.AzureVMSize);
                    items.Add("Network Interface:", CurrentConfiguration.AzureNICName);
                }

                return items;
            }
        }
    }
}
