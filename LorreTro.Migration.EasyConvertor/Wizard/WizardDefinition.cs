/*
 * Builds the wizard for a chosen migration type. WizardFactory fills a WizardDefinition with a
 * shared title and icon, the ordered page list for that type and the callback run on completion,
 * and it passes the caller's context through untouched. Page lists mix pages from several wizard
 * namespaces, so one page class can appear in flows for different platforms. A type with no case
 * gets null pages and a null callback, and SelectPlatform gets a page but no callback.
 */
using System;
using System.Windows.Forms;

using System.Drawing;
using LorreTro.Migration.EasyConvertor.AssemblyResources;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
    /// <summary>
    /// Plain holder of wizard settings; InitializeCallback and SelectionContextId are not set by
    /// the factory and keep their default values unless a caller assigns them.
    /// </summary>
    public sealed class WizardDefinition: IContextSelector
    {
        public WizardDefinition()
        { }

        public string Title { get; set; }

        public Icon WizardIcon { get; set; }

        public Initializer InitializeCallback { get; set; }

        public Completer CompletionCallback { get; set; }

        public WizardPage[] Steps { get; set; }

        public object Context { get; set; }

        public Guid SelectionContextId { get; set; }
    }

    internal static class WizardFactory
    {
        /// <summary>
        /// Every wizard type gets the same title and icon; only the pages and the completion
        /// callback depend on the type.
        /// </summary>
        public static WizardDefinition GetWizardDefinition(WizardType wizard, object context)
        {
            WizardDefinition toReturn = new WizardDefinition();
            toReturn.Title = Resource.ConvertVirtualMachine;
            toReturn.WizardIcon = Resource.WindowIcon;
            // Steps and the callback are looked up in two separate switches, so a type added to
            // one but not the other yields pages with no completion callback, or a callback with
            // no pages.
            toReturn.Steps = GetWizardSteps(wizard);
            toReturn.CompletionCallback = GetWizardCompletionCallback(wizard);
            toReturn.Context = context;
            return toReturn;
        }

        /// <summary>
        /// Each call builds a fresh array of new page instances, so no page object is shared
        /// between two wizard runs.
        /// </summary>
        public static WizardPage[] GetWizardSteps(WizardType wizard)
        {
            switch (wizard)
            {
                case WizardType.SelectPlatform:
                    return new WizardPage[] { new SelectPlatform() };

                #region EsxToHyperV
                case WizardType.MigrateFromESXToHyperVSimple:
                    return new WizardPage[] {
                        new MigrateFromESXToHyperVSimple.SelectSource(), 
                        new MigrateFromESXToHyperVSimple.SelectVirtualMachine(), 
                        new MigrateFromESXToHyperVSimple.VirtualMachineConfiguration(),
                        new MigrateFromESXToHyperVSimple.SelectHost(),
                        new MigrateFromESXToHyperVSimple.HostResources(),
                        new MigrateFromESXToHyperVSimple.SelectTempPath()
                        ,new MigrateFromESXToHyperVSimple.Summary()
                    };

                // Same flow as the simple ESX wizard, with the shared drive selection page
                // inserted after the VM configuration.
                case WizardType.MigrateFromESXToHyperVMultiple:
                    return new WizardPage[] { 
                        new MigrateFromESXToHyperVMultiple.SelectSource(),
                        new MigrateFromESXToHyperVMultiple.SelectVirtualMachine(),
                        new MigrateFromESXToHyperVMultiple.VirtualMachineConfiguration(),
						new Common.SelectDrives(),
                        new MigrateFromESXToHyperVMultiple.SelectHost(),
                        new MigrateFromESXToHyperVMultiple.HostResources(),
                        new MigrateFromESXToHyperVMultiple.SelectTempPath()
                        , new MigrateFromESXToHyperVMultiple.Summary() 
                    };
                #endregion


                #region HyperVToAws
                // Hyper-V to AWS borrows the temp path page from the ESX to Hyper-V namespace and
                // adds export options before the Amazon pages.
                case WizardType.MigrateFromHyperVToAws:
                    return new WizardPage[] { 
                        new MigrateFromHyperVToAwsMultiple.SelectSource(),
                        new MigrateFromHyperVToAwsMultiple.SelectVirtualMachine(),
                        new MigrateFromHyperVToAwsMultiple.ExportOptions(),
                        new MigrateFromHyperVToAwsMultiple.AmazonCredentials(),
                        new MigrateFromHyperVToAwsMultiple.AmazonConfiguration(),
                        new Common.SelectDrives(),
                        new MigrateFromESXToHyperVMultiple.SelectTempPath(), 
                        new MigrateFromHyperVToAwsMultiple.Summary() 
                    };

                // ESX to AWS reuses the ESX source and VM pages, passes a description text to
                // SelectSource, and has no export options page.
                case WizardType.MigrateFromESXToAws:
                    return new WizardPage[] { 
                        new MigrateFromESXToHyperVMultiple.SelectSource(MultipleResource.ConvertEstToAwsWizardSelectSourceDescription),
                        new MigrateFromESXToHyperVMultiple.SelectVirtualMachine(),
                        new MigrateFromHyperVToAwsMultiple.AmazonCredentials(),
                        new MigrateFromHyperVToAwsMultiple.AmazonConfiguration(),
                        new Common.SelectDrives(),
                        new MigrateFromESXToHyperVMultiple.SelectTempPath(), 
                        new MigrateFromHyperVToAwsMultiple.Summary() 
                    };

                // Hyper-V to Azure passes false to SelectSource and, unlike the ESX to Azure flow,
                // has no temp path page.
                case WizardType.MigrateFromHyperVToAzure:
                    return new WizardPage[] { 
                        new MigrateFromHyperVToAwsMultiple.SelectSource(false),
                        new MigrateFromHyperVToAwsMultiple.SelectVirtualMachine(),
                        new MigrateFromHyperVToAwsMultiple.ExportOptions(),
                        new Azure.AzureConnection(),
                        new Azure.AzureSubscription(),
                        new Azure.AzureConfiguration(),
                        new Azure.AzureResources(),
                        new Common.SelectDrives(),
                        new Azure.AzureSummary() 
                    };

                case WizardType.MigrateFromESXToAzure:
                    return new WizardPage[] { 
                        new MigrateFromESXToHyperVMultiple.SelectSource(MultipleResource.ConvertEsxToAzureWizardSelectSourceDescription),
                        new MigrateFromESXToHyperVMultiple.SelectVirtualMachine(),
                        new Azure.AzureConnection(),
                        new Azure.AzureSubscription(),
                        new Azure.AzureConfiguration(),
                        new Azure.AzureResources(),
                        new Common.SelectDrives(),
                       new MigrateFromESXToHyperVMultiple.SelectTempPath(), 
                        new Azure.AzureSummary() 
                    };
                #endregion
            }
            // Reached for any type without a case, so callers receive null instead of a page list.
            return null;
        }

        /// <summary>
        /// Maps each migration type to the static ConvertFromWizard of its converter;
        /// MigrateFromHyperVToAws maps to the converter in the MigrateFromHyperVToAwsMultiple
        /// namespace.
        /// </summary>
        public static Completer GetWizardCompletionCallback(WizardType wizard)
        {
            switch (wizard)
            {
                case WizardType.MigrateFromESXToHyperVSimple: return MigrateFromESXToHyperVSimple.Convertor.ConvertFromWizard;
                case WizardType.MigrateFromESXToHyperVMultiple: return MigrateFromESXToHyperVMultiple.Convertor.ConvertFromWizard;
                case WizardType.MigrateFromHyperVToAws: return MigrateFromHyperVToAwsMultiple.Converter.ConvertFromWizard;
                case WizardType.MigrateFromESXToAws: return MigrateFromEsxToAws.Converter.ConvertFromWizard;

                case WizardType.MigrateFromHyperVToAzure: return Azure.HyperVConverter.ConvertFromWizard;
                case WizardType.MigrateFromESXToAzure: return Azure.EsxConverter.ConvertFromWizard;
            }
            // SelectPlatform and any unlisted type end up here, so their definition has no
            // completion callback.
            return null;
        }
    }
}
