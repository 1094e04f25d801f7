/*
 * Runs a per-machine conversion callback for every target machine of the wizard's migration
 * context, one modal background dialog at a time, and then shows all collected outcome messages in
 * a single message box. Each dialog gets a fresh ConverterContext and the machine index, and the
 * dialog result decides which line is added to the context's MessageAfterMigration list. The other
 * static helpers serve the callbacks: removing disks not flagged for conversion, checking the
 * context object, and, for a VMware source, cloning or shutting down a running machine and later
 * deleting the clone whose name the first step returned. ConverterContext carries shared state
 * into a callback and passes a cancel request to both the job flag and the worker.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using BackgroundJob = LorreTro.Migration.HyperV.BackgroundJob;

namespace LorreTro.Migration.EasyConvertor.Wizard.Common
{
    static class Converter
    {
        /// <summary>
        /// Call specified performer for all vms specified in the migration context
        /// </summary>
        /// <param name="wizardObtained">Wizard instance obtained</param>
        /// <param name="performer">performer that performs conversion</param>
        /// <param name="result">Boolean value, indicating if conversion succeeded</param>
        /// <returns>Returns true when every machine converted</returns>
        public static bool ConvertFromWizard(Wizard wizardObtained, HyperVMultipleActionDelegate performer, out object result)
        {
            // The out parameter must be set on every path, so it starts as null.
            result = null;
            V2VWizard wizard = wizardObtained as V2VWizard;
            // A wizard that is not a V2VWizard and a missing Definition both lead to a null
            // context, which is reported through the exception policy below.
            MigrationContext context = wizard == null || wizard.Definition == null ? null : wizard.Definition.Context as MigrationContext;
            if (context == null || context.TargetVmsConfiguration == null)
            {
                ExceptionPolicy.RaiseException(new
                    InvalidOperationException("Invalid Wizard definition."));
            }

            // Cleared first so the final box shows only this run's outcomes and none from an
            // earlier attempt.
            context.MessageAfterMigration.Clear();
            // With no target machines the loop never runs: result stays null, the box is empty and
            // true is returned.
            bool allConverted = true;
            // Machines are handled in list order, and the same index reaches the performer through
            // SetAction.
            for (int i = 0; i < context.TargetVmsConfiguration.Count; i++)
            {
                try
                {
                    // A new dialog and a new context are made for each machine, so nothing from
                    // the previous machine's run is reused.
                    BackgroundHyperVMultipleActionDlg backgroundTask = new BackgroundHyperVMultipleActionDlg();
                    ConverterContext converterContext = new ConverterContext { MigrationContext = context, CanCancel = true };
                    backgroundTask.SetAction(performer, converterContext, i, AssemblyResources.MultipleResource.BackgroundStatusConverting);
                    // The Location only decides where the dialog opens because StartPosition is
                    // set to Manual.
                    backgroundTask.Location = wizard.GetBackgroundMessageLocation(backgroundTask);
                    backgroundTask.StartPosition = FormStartPosition.Manual;
                    // ShowDialog blocks until the dialog closes, so the next machine starts only
                    // after this one has finished.
                    DialogResult dialogResult = backgroundTask.ShowDialog(wizard);
                    // OK adds a success line, No adds a failure line with the dialog's Errors
                    // text, and Cancel adds the cancel message.
                    if (dialogResult == DialogResult.OK)
                    {
                        context.MessageAfterMigration.Add(string.Format(AssemblyResources.MultipleResource.ConversionSuccessFormat, context.TargetVmsConfiguration[i].Name));
                        result = true;
                    }
                    else if (dialogResult == DialogResult.No)
                    {
                        context.MessageAfterMigration.Add(string.Format(AssemblyResources.MultipleResource.ErrorConversionFailedFormat, context.TargetVmsConfiguration[i].Name, backgroundTask.Errors));
                        result = false;
                    }
                    else if (dialogResult == DialogResult.Cancel)
                    {
                        context.MessageAfterMigration.Add(AssemblyResources.MultipleResource.ConvertWizardProgressCanceled);
                        result = false;
                    }
                }
                catch (Exception exc)
                {
                    // An exception here goes to the policy and the machine counts as failed, but
                    // the loop still goes on with the next machine.
                    ExceptionPolicy.HandleException(exc);
                    result = false;
                }
                // Only a boxed true keeps the flag set; false or null clears it for good, so
                // results OK then No give false.
                allConverted &= result as bool? == true;
            }
            // Each message is followed by "\n", so messages a and b become "a\nb\n".
            string messageAfterMigration = string.Empty;
            foreach (string message in context.MessageAfterMigration)
            {
                messageAfterMigration += message + "\n";
            }
            // Shown once, after all machines have been processed.
            wizard.ShowMessage(messageAfterMigration, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            // A failed or cancelled machine keeps the wizard open for another try.
            return allConverted;
        }
        /// <summary>
        /// Remove disks not marked for conversion from specified config
        /// </summary>
        /// <param name="config">Configuration that must changed</param>
        public static void RemoveUnnecessaryDisks(ref GuestConfiguration config)
        {
            // Each controller's disk list is copied before the loop so that RemoveDisk can change
            // the original without disturbing the iteration; IDE and SCSI controllers are treated
            // the same way.
            foreach (Controller c in config.IDEControllers)
            {
                foreach (DiskDrive disk in new List<DiskDrive>(c.Disks))
                {
                    if (!disk.Convert)
                        c.RemoveDisk(disk);
                }
            }
            foreach (Controller c in config.SCSIControllers)
            {
                foreach (DiskDrive disk in new List<DiskDrive>(c.Disks))
                {
                    if (!disk.Convert)
                        c.RemoveDisk(disk);
                }
            }
        }

        /// <summary>
        /// Casts the callback's context object and checks that it carries a migration context with
        /// a target list, raising an ArgumentException through the exception policy otherwise;
        /// callers then index TargetVmsConfiguration through the returned object.
        /// </summary>
        public static ConverterContext CheckContext(object context)
        {
            ConverterContext converterContext = context as ConverterContext;
            if (converterContext == null || converterContext.MigrationContext == null || converterContext.MigrationContext.TargetVmsConfiguration == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }
            return converterContext;
        }

        /// <summary>
        /// Prepares machine i for conversion from a VMware source. A machine that is already off is
        /// left alone and null is returned. A running machine is cloned when the provider is
        /// connected to vCenter, and the clone's name is returned; otherwise it is shut down and
        /// null is returned. DeleteCloneThroughESXi later takes the returned name.
        /// </summary>
        public static string CloneVMThroughESXi(ConverterContext converterContext, IBackgroundJobTracker jobTracker, int i) 
        {
            string clone_name = null;
            ConversionEngine conversionEngine = converterContext.MigrationContext.Engine;
            ProviderSession sessionToSource = converterContext.MigrationContext.SourceSession;
            GuestConfiguration convert_vm_configuration = converterContext.MigrationContext.TargetVmsConfiguration[i];
            // The cast throws InvalidCastException when the source session's provider is not a
            // VMwareProvider.
            VMware.VMwareProvider provider = (VMware.VMwareProvider)converterContext.MigrationContext.SourceSession.provider;

            if (convert_vm_configuration.State != GuestState.Off)
            {
                if (provider.connectedTovCenter())
                {
                    jobTracker.Worker.ReportProgress(20, string.Format("Cloning VM '{0}'", convert_vm_configuration.Name));
                    // A non-null string from CloneVM means the clone failed, and that text is
                    // added to the raised message.
                    String exception_information = provider.CloneVM(convert_vm_configuration, jobTracker.Worker, out clone_name);
                    if (exception_information != null)
                    {
                        ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format(
                            "Failed to clone VM '{0}'. {1}", convert_vm_configuration.Name, exception_information)));
                    }
                }
                else
                {
                    jobTracker.Worker.ReportProgress(20, string.Format(AssemblyResources.MultipleResource.ConvertWizardProgress20, 
                        convert_vm_configuration.Name));
                    // A false return from SetGuestState becomes an InvalidOperationException
                    // raised through the policy.
                    if (!conversionEngine.SetGuestState(sessionToSource,
                                                       convert_vm_configuration.Id,
                                                       GuestState.Off))
                    {
                        ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format(
                            "Failed to shutdown of VM '{0}'", convert_vm_configuration.Name)));
                    }
                }
            }
            return clone_name;
        }

        /// <summary>
        /// Cleanup step that matches CloneVMThroughESXi. With a clone name it reports 90, deletes
        /// the clone and then reports 95 with the finishing text. With null, meaning no clone was
        /// made, it only reports 90 with that text.
        /// </summary>
        public static void DeleteCloneThroughESXi(string clone_name, VMware.VMwareProvider provider, IBackgroundJobTracker jobTracker)
        {
            if (clone_name != null)
            {
                jobTracker.Worker.ReportProgress(90, "Deleting cloned VM");
                provider.DeleteClone(clone_name);
                jobTracker.Worker.ReportProgress(95, AssemblyResources.MultipleResource.ConvertWizardProgress90);
            }
            else
            {
                jobTracker.Worker.ReportProgress(90, AssemblyResources.MultipleResource.ConvertWizardProgress90);
            }
        }

    }

    /// <summary>
    /// Instances of the class are passed into the conversion performers
    /// </summary>
    class ConverterContext : IBackgroundJobTracker
    {
        /// <summary>
        /// Context object
        /// </summary>
        public MigrationContext MigrationContext
        {
            get;
            set;
        }
        /// <summary>
        /// Indicates if the action described in
        /// <seealso cref="BackgroundHyperVMultipleActionDlg.SetAction"/> can be cancelled
        /// </summary>
        public bool CanCancel
        {
            get;
            set;
        }
        /// <summary>
        /// Default background worker instance
        /// </summary>
        public BackgroundWorker Worker
        {
            get;
            set;
        }
        /// <summary>
        /// Default job instance
        /// </summary>
        public BackgroundJob BackgroundJob
        {
            get;
            set;
        }
        /// <summary>
        /// Cancel asynch action
        /// </summary>
        public void CancelAsynch()
        {
            // Sets the job's cancel flag, which PerformConversion checks after the engine returns,
            // and asks the worker to cancel; a null job or worker is skipped.
            if (BackgroundJob != null)
            {
                BackgroundJob.WasCancelRequested = true;
            }
            if (Worker != null)
            {
                Worker.CancelAsync();
            }
        }
    }
}
