/*
 * Plugs PerformConversion into the shared per-machine loop as the callback that converts one
 * machine from an ESX source to AWS. For machine i it checks the context, shuts the source machine
 * down unless it is already off, drops disks not flagged for conversion, and hands the
 * configuration, both sessions and the temp path to the engine, reporting progress at 10, 20, 30,
 * 90 and 100. A cancel request, a failed conversion and an optional start of the converted machine
 * are then handled in that order. A license count is registered only when the whole path succeeds.
 */
using System;
using System.ServiceModel;
using System.Management;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard.Common;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using ConverterCommon = LorreTro.Migration.EasyConvertor.Wizard.Common.Converter;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromEsxToAws
{
    static class Converter
    {
        /// <summary>
        /// Converts all virtual machines selected in the wizard
        /// </summary>
        /// <param name="wizardObtained"></param>
        /// <param name="result"></param>
        public static bool ConvertFromWizard(Wizard wizardObtained, out object result)
        {
            return ConverterCommon.ConvertFromWizard(wizardObtained, PerformConversion, out result);
        }

        private static bool PerformConversion(object context, int i)
        {
            // ConverterContext implements IBackgroundJobTracker, so both casts refer to the same
            // object.
            IBackgroundJobTracker jobTracker = context as IBackgroundJobTracker;
            jobTracker.Worker.ReportProgress(10, AssemblyResources.MultipleResource.ConvertWizardProgress10);
            ConverterContext converterContext = context as ConverterContext;
            if (converterContext == null || converterContext.MigrationContext == null || converterContext.MigrationContext.TargetVmsConfiguration == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }
            jobTracker.Worker.ReportProgress(20, string.Format(AssemblyResources.MultipleResource.ConvertWizardProgress20, converterContext.MigrationContext.TargetVmsConfiguration[i].Name));
            bool conversionResult = false;
            // Because of short-circuit evaluation, SetGuestState is called only for a machine that
            // is not already off, and a false return is raised through the policy.
            if (converterContext.MigrationContext.TargetVmsConfiguration[i].State != GuestState.Off &&
                !converterContext.MigrationContext.Engine.SetGuestState(converterContext.MigrationContext.SourceSession, converterContext.MigrationContext.TargetVmsConfiguration[i].Id, GuestState.Off))
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format("Failed to shutdown of VM '{0}'", converterContext.MigrationContext.TargetVmsConfiguration[i])));
            }
            jobTracker.Worker.ReportProgress(30, string.Format(AssemblyResources.MultipleResource.ConvertWizardProgress30, converterContext.MigrationContext.TargetVmsConfiguration[i].Name));
            GuestConfiguration convert_vm_configuration = converterContext.MigrationContext.TargetVmsConfiguration[i];
            // Removes disks whose Convert flag is false from the configuration's controllers
            // before the engine runs.
            ConverterCommon.RemoveUnnecessaryDisks(ref convert_vm_configuration);
            string errorMessage;
            conversionResult = converterContext.MigrationContext.Engine.ConvertFromEsxToAws(
                                 converterContext.MigrationContext.TargetVmsConfiguration[i],
                                 converterContext.MigrationContext.SourceSession,
                                 converterContext.MigrationContext.TargetSession,
                                 converterContext.MigrationContext.TempPath,
                                 jobTracker.Worker, out errorMessage);
            jobTracker.Worker.ReportProgress(90, AssemblyResources.MultipleResource.ConvertWizardProgress90);
            
            // This check comes before the conversion result, so a cancelled run returns false
            // without raising, even if the engine reported failure.
            if (converterContext.BackgroundJob != null && converterContext.BackgroundJob.WasCancelRequested)
            {
                // multiple conversion was skiped by user
                return false;
            }
            if (!conversionResult)
            {
                // Falls back to a generic text when the engine gave no error message.
                ExceptionPolicy.RaiseException(new InvalidOperationException(
                    string.IsNullOrEmpty(errorMessage) ? "Conversion failed." : errorMessage));
            }
            // There is one flag per machine index; the summary page fills the list with false for
            // every source machine.
            if (converterContext.MigrationContext.StartVmsAfterMigration[i])
            {
                // start converted VM
                try
                {
                    converterContext.MigrationContext.Engine.SetGuestState(converterContext.MigrationContext.TargetSession, converterContext.MigrationContext.TargetVmsConfiguration[i].Id, GuestState.Running);
                }
                catch (Exception exc)
                {
                    // A failure to start goes to the policy and is rethrown only when the policy
                    // returns true; otherwise the conversion still counts as done.
                    if (ExceptionPolicy.HandleException(exc))
                    {
                        throw;
                    }
                }
            }
            jobTracker.Worker.ReportProgress(100, AssemblyResources.MultipleResource.ConvertWizardProgress100);
            // Reached once for each machine that converted without a cancel or a failure.
            LicenseInstaller.RegisterNewConversion();
            return true;
        }
    }
}
