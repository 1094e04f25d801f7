/*
 * Converts Hyper-V virtual machines to Azure one at a time: the shared Common.Converter runs the
 * wizard and calls PerformConversion for each VM index. Each call reports progress through the
 * background worker and shuts the source VM down unless a snapshot is used. It then trims disks,
 * runs the engine conversion and may start the target VM. Failures are raised through
 * ExceptionPolicy, and a completed run registers one conversion with LicenseInstaller.
 */
using System;

using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard.Common;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Contains methods used to convert disks using data from Wizard text boxes.
    /// </summary>
    internal static class HyperVConverter
    {
        /// <summary>
        /// Converts disks using data in Hyper-V(R) converter Wizard forms.
        /// </summary>
        /// <param name="wizardObtained">Wizard object to convert disks from.</param>
        /// <param name="result">On successful convert returns ReadyPageDescription which is displayed then in summary box.</param>
        /// <returns>Boolean value that shows if disks are successfully converted.</returns>
        public static bool ConvertFromWizard(Wizard wizardObtained, out object result)
        {
            // PerformConversion is passed as the per-VM delegate, and the shared converter
            // supplies its context object and VM index.
            return Common.Converter.ConvertFromWizard(wizardObtained, new HyperVMultipleActionDelegate(PerformConversion), out result);
        }

        /// <summary>
        /// Converts disks using data in Hyper-V(R) converter Wizard forms.
        /// </summary>
        /// <param name="i">VM index</param>
        private static bool PerformConversion(object context, int i)
        {
            IBackgroundJobTracker currentJob = context as IBackgroundJobTracker;
            currentJob.Worker.ReportProgress(10, MultipleResource.ConvertWizardProgress10);
            var ctx = Common.Converter.CheckContext(context);
            ConversionEngine engine = ctx.MigrationContext.Engine;
            ProviderSession source = ctx.MigrationContext.SourceSession;
            GuestConfiguration configuration = ctx.MigrationContext.TargetVmsConfiguration[i];

            currentJob.Worker.ReportProgress(20, string.Format(MultipleResource.ConvertWizardProgress20, configuration.Name));

            bool result = false;
            // A shutdown happens only when no snapshot is taken and the VM is not already off. The
            // && chain short-circuits, so SetGuestState runs only in that case, and if it returns
            // false an error is raised.
            if (!configuration.MakeSnapshot && configuration.State != GuestState.Off && !engine.SetGuestState(source, configuration.Id, GuestState.Off))
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format("Failed to shutdown of VM '{0}'", configuration.Name)));
            }

            currentJob.Worker.ReportProgress(30, string.Format(MultipleResource.ConvertWizardProgress30, ctx.MigrationContext.TargetVmsConfiguration[i].Name));

            Common.Converter.RemoveUnnecessaryDisks(ref configuration);

            var error = "Conversion failed.";
            // The out parameter overwrites the initial error text. If the engine returns an empty
            // error, the check below falls back to the same default message.
            result = ctx.MigrationContext.Engine.ConvertFromHyperVToAzure(ctx.MigrationContext.TargetVmsConfiguration[i], ctx.MigrationContext.SourceSession, ctx.MigrationContext.TargetSession, ctx.MigrationContext.TempPath, currentJob.Worker, out error);

            currentJob.Worker.ReportProgress(90, MultipleResource.ConvertWizardProgress90);

            // A cancelled job returns false before the result is checked, so cancellation raises
            // no error and skips the start-up step and license registration.
            if (ctx.BackgroundJob != null && ctx.BackgroundJob.WasCancelRequested)
            {
                return false;
            }

            if (!result)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException(string.IsNullOrEmpty(error) ? "Conversion failed." : error));
            }

            if (ctx.MigrationContext.StartVmsAfterMigration[i])
            {
                try
                {
                    ctx.MigrationContext.Engine.SetGuestState(ctx.MigrationContext.TargetSession, ctx.MigrationContext.TargetVmsConfiguration[i].Id, GuestState.Running); // running
                }
                catch (Exception exception)
                {
                    // A failure to start the target VM is rethrown only when the policy asks for
                    // it. Otherwise the conversion still reports progress 100 and counts as done.
                    if (ExceptionPolicy.HandleException(exception))
                        throw;
                }
            }

            currentJob.Worker.ReportProgress(100, MultipleResource.ConvertWizardProgress100);

            LicenseInstaller.RegisterNewConversion();
            return true;
        }
    }
}
