/*
 * Converts one Hyper-V virtual machine, picked by index from the migration context's target list,
 * to AWS. It reports progress on the job tracker's worker at fixed steps of 10, 20, 30, 90 and
 * 100. The same context object is read both as the job tracker and as the converter context. The
 * guest is shut down when needed, converted by the engine, optionally started on the target, and
 * the conversion is then registered with the license installer.
 */
using System;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    static class Converter
    {
        /// <summary>
        /// Common.Converter drives the run and calls PerformConversion with a VM index.
        /// </summary>
        public static bool ConvertFromWizard(Wizard wizardObtained, out Object result)
        {
            return Common.Converter.ConvertFromWizard(wizardObtained, PerformConversion, out result);
        }

        /// <summary>
        /// Returns true when VM i was converted and false when the background job asked to cancel;
        /// other failures are passed to ExceptionPolicy.
        /// </summary>
        private static bool PerformConversion(Object context, int i)
        {
            IBackgroundJobTracker jobTracker = context as IBackgroundJobTracker;
            jobTracker.Worker.ReportProgress(10, MultipleResource.ConvertWizardProgress10);

            Common.ConverterContext converterParams = context as LorreTro.Migration.EasyConvertor.Wizard.Common.ConverterContext;
            if (converterParams == null || converterParams.MigrationContext == null || converterParams.MigrationContext.TargetVmsConfiguration == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }
            jobTracker.Worker.ReportProgress(20, String.Format(MultipleResource.ConvertWizardProgress20,
                converterParams.MigrationContext.TargetVmsConfiguration[i].Name));

            Boolean isShutdownSuccess = false;
            // The shutdown happens only when no snapshot is taken and the guest is not already
            // off. For example, a guest with MakeSnapshot false that is running gets stopped on
            // the source session, while a guest with MakeSnapshot true is left as it is, whatever
            // its state.
            if (!converterParams.MigrationContext.TargetVmsConfiguration[i].MakeSnapshot &&
                converterParams.MigrationContext.TargetVmsConfiguration[i].State != GuestState.Off)
            {
                isShutdownSuccess = converterParams.MigrationContext.Engine.SetGuestState(converterParams.MigrationContext.SourceSession, 
                    converterParams.MigrationContext.TargetVmsConfiguration[i].Id, 
                    GuestState.Off);
                if (!isShutdownSuccess)
                {
                    ExceptionPolicy.RaiseException(new InvalidOperationException(
                        String.Format("Failed to shutdown of VM '{0}'", converterParams.MigrationContext.TargetVmsConfiguration[i])));
                }
            }

            jobTracker.Worker.ReportProgress(30, String.Format(MultipleResource.ConvertWizardProgress30,
                converterParams.MigrationContext.TargetVmsConfiguration[i].Name));

            GuestConfiguration config = converterParams.MigrationContext.TargetVmsConfiguration[i];
            Common.Converter.RemoveUnnecessaryDisks(ref config);
            Boolean isConvertSuccess = false;
            String errorMessage;
            // The engine gets the tracker's worker and the temp path, and it fills errorMessage,
            // which is used below only when the conversion reports failure.
            isConvertSuccess = converterParams.MigrationContext.Engine.ConvertFromHyperVToAws(
                converterParams.MigrationContext.TargetVmsConfiguration[i],
                converterParams.MigrationContext.SourceSession,
                converterParams.MigrationContext.TargetSession,
                converterParams.MigrationContext.TempPath,
                jobTracker.Worker,
                out errorMessage);
            jobTracker.Worker.ReportProgress(90, MultipleResource.ConvertWizardProgress90);

            // Cancellation is checked before the conversion result, so a cancelled job returns
            // false without raising a conversion error, without starting the VM and without
            // registering a conversion.
            if (converterParams.BackgroundJob != null && converterParams.BackgroundJob.WasCancelRequested)
            {
                return false;
            }

            if (!isConvertSuccess)
            {
                // When the engine gives a null or empty message, a generic text is used instead.
                ExceptionPolicy.RaiseException(new InvalidOperationException(
                    String.IsNullOrEmpty(errorMessage) ? "Conversion failed." : errorMessage));
            }

            // StartVmsAfterMigration is indexed in step with TargetVmsConfiguration, so both lists
            // must hold an entry for index i.
            if (converterParams.MigrationContext.StartVmsAfterMigration[i])
            {

                try
                {
                    converterParams.MigrationContext.Engine.SetGuestState(converterParams.MigrationContext.TargetSession,
                    converterParams.MigrationContext.TargetVmsConfiguration[i].Id,
                    GuestState.Running);
                }
                catch (Exception ex)
                {
                    // A failure to start the VM is rethrown only when the policy asks for it;
                    // otherwise it is swallowed and the conversion still counts as done.
                    if (ExceptionPolicy.HandleException(ex))
                    {
                        throw;
                    }
                }
            }

            jobTracker.Worker.ReportProgress(100, MultipleResource.ConvertWizardProgress100);

            // Reached only after a successful, uncancelled conversion, so one conversion is
            // registered per VM that gets this far.
            LicenseInstaller.RegisterNewConversion();

            return true;
        }
    }
}
