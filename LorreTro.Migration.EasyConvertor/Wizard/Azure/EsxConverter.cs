using System;

using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard.Common;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.VMware;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Contains methods used to convert disks using data from Wizard text boxes.
    /// </summary>
    internal static class EsxConverter
    {
        /// <summary>
        /// Converts disks using data in ESX converter Wizard forms.
        /// </summary>
        /// <param name="wizardObtained">Wizard object to convert disks from.</param>
        /// <param name="result">On successful convert returns ReadyPageDescription which is displayed then in summary box.</param>
        /// <returns>Boolean value that shows if disks are successfully converted.</returns>
        public static bool ConvertFromWizard(Wizard wizardObtained, out object result)
        {
            return Common.Converter.ConvertFromWizard(wizardObtained, new HyperVMultipleActionDelegate(PerformConversion), out result);
        }

        /// <summary>
        /// Converts disks using data in ESX converter Wizard forms.
        /// </summary>
        /// <param name="i">VM index</param>
        private static bool PerformConversion(object context, int i)
        {
            // The context must implement IBackgroundJobTracker, because it is used for progress
            // before CheckContext runs.
            IBackgroundJobTracker currentJob = context as IBackgroundJobTracker;
            currentJob.Worker.ReportProgress(10, MultipleResource.ConvertWizardProgress10);
            var ctx = Common.Converter.CheckContext(context);
            GuestConfiguration configuration = ctx.MigrationContext.TargetVmsConfiguration[i];
            VMwareProvider providerSrc = (VMwareProvider)ctx.MigrationContext.SourceSession.provider;
            // The clone is made before conversion so the engine reads from it, and it is deleted
            // in the finally block below.
            string cloneInESXi = Common.Converter.CloneVMThroughESXi(ctx, currentJob, i);
            currentJob.Worker.ReportProgress(30, string.Format(MultipleResource.ConvertWizardProgress30, configuration.Name));
            Common.Converter.RemoveUnnecessaryDisks(ref configuration);
            bool result = false;
            string error = "Conversion failed.";
            try
            {
                // The conversion sits inside try so the clone is removed even when the engine
                // throws.
                result = ctx.MigrationContext.Engine.ConvertFromEsxToAzure(ctx.MigrationContext.TargetVmsConfiguration[i], ctx.MigrationContext.SourceSession, ctx.MigrationContext.TargetSession, ctx.MigrationContext.TempPath, currentJob.Worker, out error);
            }
            finally
            {
                // This runs whether the conversion succeeded, failed or threw.
                Common.Converter.DeleteCloneThroughESXi(cloneInESXi, providerSrc, currentJob);
            }

            // A cancelled job returns false before the failure check, so cancellation is not
            // raised as an error and is not counted as a conversion.
            if (ctx.BackgroundJob != null && ctx.BackgroundJob.WasCancelRequested)
            {
                return false;
            }

            if (!result)
            {
                // A generic message is used when the engine gives no error text.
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
                    // A failure to start the migrated VM is rethrown only when the policy asks for
                    // it; otherwise the conversion still counts as done.
                    if (ExceptionPolicy.HandleException(exception))
                        throw;
                }
            }

            currentJob.Worker.ReportProgress(100, MultipleResource.ConvertWizardProgress100);
            // A conversion is counted only after it succeeds and is not cancelled, including when
            // an ignored start failure occurred.
            LicenseInstaller.RegisterNewConversion();
            return true;
        }
    }
}
