/*
 * Lets the user review and edit the source virtual machine's guest configuration (name,
 * processors, memory, automatic start and stop actions, startup delay) before conversion. On
 * activation the configuration is read from the engine once and cached in the source VM's property
 * bag under "GuestConfiguration", and the controls are filled from it. On Next the edited values
 * are written into that same cached object, which then becomes the context's target configuration,
 * so the page must have loaded it or Next is cancelled. TextChanged handlers keep the Continue
 * button and the delay error icon in step with the inputs.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using Resource = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	sealed partial class VirtualMachineConfiguration : WizardPage
	{
		/// <summary>
		/// Position in this array is the value cast to and from StartupAction through
		/// SelectedIndex, so the order must match that enum; stopActionNames relates to
		/// ShutdownAction the same way.
		/// </summary>
		static readonly string[] startActionNames = new string[]
		{
			"None",
			"Automatically restart previously running",
			"Always start this virtual machine automatically",
		};

		static readonly string[] stopActionNames = new string[]
		{
			"Turn Off virtual machine",
			"Save the virtual machine state",
			"Shut down the guest operating system"
		};

		public VirtualMachineConfiguration()
		{
			InitializeComponent();

			StepName = Resource.ConvertWizardVMConfigurationHeader;

			lPrompt.Text = Resource.ConvertWizardVMConfigurationPrompt;
			lNameGroup.Text = Resource.ConvertWizardVMConfigurationNameGroup;
			lName.Text = Resource.ConvertWizardVMConfigurationName;

			lHardwareResourcesGroup.Text = Resource.ConvertWizardVMConfigurationHardwareResourceGroup;
			lNumberOfProcessors.Text = Resource.ConvertWizardVMConfigurationNumberOfProcessors;

			lMemory.Text = Resource.ConvertWizardVMConfigurationMemory;
			lMB.Text = Resource.ConvertWizardVMConfigurationMemoryMB;

			lAutomaticStartActionGroup.Text = Resource.ConvertWizardVMConfigurationStartupActionGroup;
			lStartAction.Text = Resource.ConvertWizardVMConfigurationStartupAction;
			lStartupDelay.Text = Resource.ConvertWizardVMConfigurationStartupDelay;
			lDelaySeconds.Text = Resource.ConvertWizardVMConfigurationStartupDelaySeconds;

			lAutomaticStopActionGroup.Text = Resource.ConvertWizardVMConfigurationStopActionGroup;
			lAutomaticStopAction.Text = Resource.ConvertWizardVMConfigurationStopAction;

			cbxStartAction.DataSource = startActionNames;
			cbxShutdownAction.DataSource = stopActionNames;

			// handle subscriptions
			txtName.TextChanged += OnNameChanged;
			txtStartupDelay.TextChanged += OnDelayChanged;
		}

		public ESXToHyperVSimpleWizard Wizard { get { return base.Wizard as ESXToHyperVSimpleWizard; } }

		protected override void OnPageActivated()
		{
			if (Wizard != null)
			{
				// Continue stays disabled unless the configuration loads, because every early
				// return and any exception below skip the final enable.
				Wizard.SetCanContinue(false, false);
			}

			var context = Wizard == null ? null : Wizard.Context;
			if (context == null || context.Engine == null || context.SourceSession == null || context.SourceVm == null)
			{
				return;
			}

			Wizard.Update();

			var promptCursor = Wizard.Cursor;
			// The previous cursor is restored in finally even if the engine query throws.
			Wizard.Cursor = Cursors.WaitCursor;
			try
			{
				object value;
				GuestConfiguration configuration;
				// A configuration cached by an earlier visit is reused, so edits already written
				// on Next are shown again instead of being refetched.
				if (!context.SourceVm.Properties.TryGetValue("GuestConfiguration", out value) || (configuration = value as GuestConfiguration) == null)
				{
					configuration = context.Engine.GetGuestConfiguration(context.SourceSession, context.SourceVm.Id);
					context.SourceVm.Properties["GuestConfiguration"] = configuration;
				}
				if (configuration == null)
				{
					return;
				}

				// Setting these texts raises OnNameChanged and OnDelayChanged, which re-evaluate
				// Continue and the delay error before the final enable below.
				txtName.Text = configuration.Name;

				txtStartupDelay.Text = configuration.StartupDelay.ToString();

				// NumericUpDown throws if the value falls outside Minimum and Maximum (1 to 32768
				// for memory, 1 to 4 for processors), so the value is brought within them.
				nupMemory.Value = Math.Max(nupMemory.Minimum, Math.Min(nupMemory.Maximum, configuration.Memory));
				// The clamped values are also what Next writes back: a source with 8 logical
				// processors is shown and saved as 4, and 0 MB of memory becomes 1.
				nupProcessors.Value = Math.Max(nupProcessors.Minimum, Math.Min(nupProcessors.Maximum, configuration.CPU.LogicalProcessors));

				// Values outside the list leave the combo on its current selection rather than
				// throwing.
				if ((int)configuration.AutomaticStartupAction >= 0 && (int)configuration.AutomaticStartupAction < cbxStartAction.Items.Count)
				{
					cbxStartAction.SelectedIndex = (int)configuration.AutomaticStartupAction;
				}

				if ((int)configuration.AutomaticShutdownAction >= 0 && (int)configuration.AutomaticShutdownAction < cbxShutdownAction.Items.Count)
				{
					cbxShutdownAction.SelectedIndex = (int)configuration.AutomaticShutdownAction;
				}

			}
			finally
			{
				Wizard.Cursor = promptCursor;
			}

			Wizard.SetCanContinue(true, false);
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			var context = Wizard == null ? null : Wizard.Context;

			object value;
			GuestConfiguration configuration;
			// Next is refused when the page never cached a configuration or the delay is not a
			// non-negative integer; ValidateDelay also shows the error icon for the latter.
			if (context == null || context.SourceVm == null || !context.SourceVm.Properties.TryGetValue("GuestConfiguration", out value) || (configuration = value as GuestConfiguration) == null || !ValidateDelay())
			{
				e.Cancel = isCancelable;
				return;
			}

			configuration.Name = txtName.Text;

			int delay = -1;
			if (Int32.TryParse(txtStartupDelay.Text, out delay) && delay >= 0)
			{
				configuration.StartupDelay = delay;
			}

			configuration.Memory = (long)nupMemory.Value;
			configuration.CPU.LogicalProcessors = (long)nupProcessors.Value;

			configuration.AutomaticStartupAction = (StartupAction)cbxStartAction.SelectedIndex;
			configuration.AutomaticShutdownAction = (ShutdownAction)cbxShutdownAction.SelectedIndex;

			context.TargetVmConfiguration = configuration;
		}

		private void UpdateCanContinue()
		{
			int delay;
			// For example, delay "15" with name "VM1" enables Continue, while "-1", "1.5" or an
			// empty name disables it.
			bool enabled = Int32.TryParse(txtStartupDelay.Text, out delay) && delay >= 0 && txtName.TextLength > 0;
			Wizard.SetCanContinue(enabled, false);
		}

		private bool ValidateDelay()
		{
			bool isValid;

			int delay;
			if (!Int32.TryParse(txtStartupDelay.Text, out delay) || delay < 0)
			{
				errorProvider.SetError(txtStartupDelay, Resource.InvalidNonNegativeInterger);
				isValid = false;
			}
			else
			{
				errorProvider.SetError(txtStartupDelay, null);
				isValid = true;
			}

			UpdateCanContinue();
			return isValid;
		}

		private void OnNameChanged(object sender, EventArgs e)
		{
			// UpdateCanContinue calls into Wizard, so name changes are ignored until the page
			// belongs to a wizard.
			if (Wizard == null || sender != txtName)
			{
				return;
			}

			UpdateCanContinue();
		}

		private void OnDelayChanged(object sender, EventArgs e)
		{
			ValidateDelay();
		}
	}
}
