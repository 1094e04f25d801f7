/*
 * Converts one VMware ESX virtual machine, chosen by index, to Hyper-V for the multiple-VM wizard.
 * ConvertFromWizard hands PerformConversion to the shared Converter flow as a delegate that
 * receives a context and a VM index. PerformConversion clones the source VM through ESXi, converts
 * the clone with the migration engine, deletes the clone, optionally starts the new guest, and
 * then records the conversion. Progress is reported to the background worker at 10, 30 and 100
 * percent.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
    using System;
    using LorreTro.Migration.EasyConvertor.Dialogs;
    using LorreTro.Migration.EasyConvertor.Wizard.Common;
    using LorreTro.Migration.EasyConvertor.AssemblyResources;
    using LorreTro.Migration.ManagementModelV2;
    using LorreTro.Migration.VMware;
    using LorreTro.Migration.Diagnostic.ExceptionHandling;

    internal static class Convertor
    {
        public static bool ConvertFromWizard(Wizard wizardObtained, out object result)
        {
            return Converter.ConvertFromWizard(wizardObtained, new HyperVMultipleActionDelegate(PerformConversion), 
                                               out result);
        }

        /// <summary>
        /// The index i selects one entry from each of the per-VM lists in MigrationContext, so
        /// every list must hold an entry at i. The method returns false on cancellation and true on
        /// success; a failed conversion is raised through ExceptionPolicy.
        /// </summary>
        private static bool PerformConversion(object context, int i)
        {
            // The context must implement IBackgroundJobTracker, because its worker is used on the
            // next line.
            IBackgroundJobTracker jobTracker = context as IBackgroundJobTracker;
            jobTracker.Worker.ReportProgress(10, MultipleResource.ConvertWizardProgress10);
            ConverterContext ctx = Converter.CheckContext(context);

            GuestConfiguration guestCfg = ctx.MigrationContext.TargetVmsConfiguration[i];

            VMwareProvider sourceProvider = (VMwareProvider)ctx.MigrationContext.SourceSession.provider;

            // create clone VM through ESX
            string cloneVM = Converter.CloneVMThroughESXi(ctx, jobTracker, i);
            jobTracker.Worker.ReportProgress(30, string.Format(MultipleResource.ConvertWizardProgress30, guestCfg.Name));

            Converter.RemoveUnnecessaryDisks(ref guestCfg);

            string vhdPath = null;
            // A target VHD path is passed only when it is empty, the guest location is empty, or
            // the path does not begin with the location; otherwise vhdPath stays null. For
            // example, with location "D:\VMs\Web", the path "d:\vms\web\disks" gives null because
            // the match ignores case, while "E:\Disks" is passed on.
            if (string.IsNullOrEmpty(ctx.MigrationContext.TargetVHDPaths[i]) ||
                string.IsNullOrEmpty(guestCfg.Location) ||
                ctx.MigrationContext.TargetVHDPaths[i]
                       .StartsWith(guestCfg.Location, StringComparison.OrdinalIgnoreCase) == false)
            {
                vhdPath = ctx.MigrationContext.TargetVHDPaths[i];
            }

            string resultError;
            bool isSuccess = false;

            // convert created clone VM to HyperV
            try
            {
                isSuccess = ctx.MigrationContext.Engine.ConvertFromEsxToHyperV(
                                                ctx.MigrationContext.TargetVmsConfiguration[i],
                                                vhdPath,
                                                ctx.MigrationContext.SourceSession,
                                                ctx.MigrationContext.TargetSession,
                                                ctx.MigrationContext.TempPath,
                                                jobTracker.Worker,
                                                ctx.MigrationContext.TargetVHDX[i],
                                                ctx.MigrationContext.TargetVHDX[i],
                                                out resultError);
            }
            finally
            {
                // The finally block deletes the clone whether the conversion succeeds, fails or
                // throws.
                Converter.DeleteCloneThroughESXi(cloneVM, sourceProvider, jobTracker);
            }

            // check for user cancel
            if ( ( ctx.BackgroundJob != null ) &&
                ctx.BackgroundJob.WasCancelRequested )
            {
                return false;
            }

            if ( isSuccess == false )
            {
                // An empty engine message falls back to a generic text.
                ExceptionPolicy.RaiseException(
                    new InvalidOperationException(
                        (string.IsNullOrEmpty(resultError) ? "Conversion failed." : resultError)
                    )
                );
            }

            if ( ctx.MigrationContext.StartVmsAfterMigration[i])
            {
                try
                {
                    ctx.MigrationContext.Engine.SetGuestState(ctx.MigrationContext.TargetSession,
                                                              ctx.MigrationContext.TargetVmsConfiguration[i].Id,
                                                              GuestState.Running);
                }
                catch ( Exception ex )
                {
                    // A failure to start the VM is rethrown only when HandleException returns
                    // true; otherwise the conversion still counts as successful.
                    if ( ExceptionPolicy.HandleException(ex) )
                    {
                        throw;
                    }
                }
            }
            jobTracker.Worker.ReportProgress(100, MultipleResource.ConvertWizardProgress100);

            // The conversion is registered and counted only on the success path.
            LicenseInstaller.RegisterNewConversion();

            Tools.ConverterdVMCounter.IncreaseCounter();

            return true;
        }
    }
}
