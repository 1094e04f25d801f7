/*
 * Completes the simple ESX-to-Hyper-V wizard by running the conversion in a modal background
 * dialog, then showing a success, cancel or failure message. ConvertFromWizard wraps the wizard's
 * MigrationContext in a ConverterContext and gives PerformConversion to the dialog as its action.
 * The dialog's result picks both the message and the return value. PerformConversion powers the
 * source off, converts it, optionally starts the new machine, and reports progress along the way.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	using System;
	using System.Windows.Forms;
	using LorreTro.Migration.Diagnostic.ExceptionHandling;
	using LorreTro.Migration.EasyConvertor.AssemblyResources;
	using LorreTro.Migration.EasyConvertor.Dialogs;
	using LorreTro.Migration.EasyConvertor.Wizard.Common;
	using LorreTro.Migration.ManagementModelV2;

	/// <summary>
	/// Completion of the wizard that converts one ESX machine to Hyper-V.
	/// </summary>
	internal static class Convertor
	{
		/// <summary>
		/// Converts the machine in a background dialog and reports the outcome; true (the wizard
		/// closes) only when the conversion succeeded.
		/// </summary>
		public static bool ConvertFromWizard(Wizard wizardObtained, out object result)
		{
			// Starting at false means the out value stays false if the try block throws, so the
			// error icon is shown.
			result = false;
			ESXToHyperVSimpleWizard wizard = wizardObtained as ESXToHyperVSimpleWizard;
			MigrationContext context = wizard == null ? null : wizard.Context;
			if (context == null || context.TargetVmConfiguration == null)
			{
				ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid Wizard definition."));
			}

			string message;
			try
			{
				BackgroundHyperVActionDlg backgroundTask = new BackgroundHyperVActionDlg();
				backgroundTask.SetAction(PerformConversion, new ConverterContext { MigrationContext = context, CanCancel = true }, MultipleResource.BackgroundStatusConverting);
				backgroundTask.Location = wizard.GetBackgroundMessageLocation(backgroundTask);
				backgroundTask.StartPosition = FormStartPosition.Manual;
				DialogResult outcome = backgroundTask.ShowDialog(wizard);
				// Only OK counts as success; Cancel and every other dialog result give false.
				result = outcome == DialogResult.OK;
				message = outcome == DialogResult.OK ? String.Format(MultipleResource.ConversionSuccessFormat, context.TargetVmConfiguration.Name)
					: outcome == DialogResult.Cancel ? MultipleResource.ConvertWizardProgressCanceled
					: String.Format(MultipleResource.ErrorConversionFailedFormat, context.TargetVmConfiguration.Name, backgroundTask.Errors);
			}
			catch (Exception exc)
			{
				ExceptionPolicy.HandleException(exc);
				// result is still false from the start, so the message below uses the error icon
				// and the method returns false.
				message = String.Format(MultipleResource.ErrorConversionFailedFormat, context.TargetVmConfiguration.Name, exc.Message);
			}

			wizard.ShowMessage(message, MessageBoxButtons.OK, (bool)result ? MessageBoxIcon.Asterisk : MessageBoxIcon.Error);
			return (bool)result;
		}

		/// <summary>
		/// Shuts the source down if it runs, converts it and starts the new machine if asked; a
		/// failure is raised.
		/// </summary>
		private static bool PerformConversion(object context)
		{
			ConverterContext ctx = context as ConverterContext;
			MigrationContext migrationContext = ctx.MigrationContext;
			GuestConfiguration config = migrationContext.TargetVmConfiguration;

			ReportProgress(ctx, 20, String.Format(MultipleResource.ConvertWizardProgress20, config.Name));
			// The shutdown is tried only when the source is not already Off; a false return from
			// SetGuestState raises an error.
			if (config.State != GuestState.Off &&
				!migrationContext.Engine.SetGuestState(migrationContext.SourceSession, config.Id, GuestState.Off))
			{
				ExceptionPolicy.RaiseException(new InvalidOperationException(String.Format("Failed to shutdown of VM '{0}'", config.Name)));
			}

			ReportProgress(ctx, 30, String.Format(MultipleResource.ConvertWizardProgress30, config.Name));
			// config is passed by ref, so it may refer to a different object afterwards, and the
			// later calls use that object.
			Converter.RemoveUnnecessaryDisks(ref config);

			// As in the Multiple flow, a disk folder inside the machine's folder is left to the engine.
			string vhdPath = String.IsNullOrEmpty(config.Location) || String.IsNullOrEmpty(migrationContext.TargetVHDPath) ||
				!migrationContext.TargetVHDPath.StartsWith(config.Location, StringComparison.OrdinalIgnoreCase) ? migrationContext.TargetVHDPath : null;

			// vhdPath is null when the disk path starts with the VM location. For example,
			// "D:\VMs" with "D:\VMs\web01" gives null, while "E:\Disks" is passed on unchanged.
			string errors;
			bool isSuccess = migrationContext.Engine.ConvertFromEsxToHyperV(config, vhdPath, migrationContext.SourceSession, migrationContext.TargetSession,
				migrationContext.TempPath, ctx.Worker, false, false, out errors);

			// A cancel request returns false before isSuccess is checked, so a cancelled run is
			// not raised as a failure.
			if (ctx.BackgroundJob != null && ctx.BackgroundJob.WasCancelRequested)
				return false;

			if (!isSuccess)
			{
				// The engine's error text is used when it has any; otherwise a generic message is
				// used.
				ExceptionPolicy.RaiseException(new InvalidOperationException(String.IsNullOrEmpty(errors) ? "Conversion failed." : errors));
			}

			if (migrationContext.StartVmAfterMigration)
			{
				try
				{
					migrationContext.Engine.SetGuestState(migrationContext.TargetSession, config.Id, GuestState.Running);
				}
				catch (Exception ex)
				{
					// If starting the machine fails, the error is rethrown only when
					// HandleException returns true; otherwise the conversion still counts as
					// successful.
					if (ExceptionPolicy.HandleException(ex))
						throw;
				}
			}

			ReportProgress(ctx, 100, MultipleResource.ConvertWizardProgress100);
			// The conversion counters are updated only on the success path, after the 100% report.
			LicenseInstaller.RegisterNewConversion();
			Tools.ConverterdVMCounter.IncreaseCounter();
			return true;
		}

		private static void ReportProgress(ConverterContext ctx, int percent, string status)
		{
			// With no worker, progress reports are skipped without error.
			if (ctx.Worker != null)
				ctx.Worker.ReportProgress(percent, status);
		}
	}
}
