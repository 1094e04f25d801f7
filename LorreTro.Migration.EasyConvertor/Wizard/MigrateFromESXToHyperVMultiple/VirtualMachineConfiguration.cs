/*
 * Shows each source virtual machine's guest configuration one at a time and lets the user edit its
 * name, processors, memory, start and stop actions and startup delay. OnPageActivated fills
 * context.TargetVmsConfiguration in SourceVms order, reusing configurations cached on each VM, and
 * then binds the VM names to the review combo box. Selecting a VM runs updateControls, which
 * copies that entry into the controls. Each control's change handler writes its value back to the
 * entry at cbxSelectForReview.SelectedIndex, so the list, SourceVms and the review combo box must
 * stay index-aligned. Continue is recomputed from the name and delay text.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Wizard page for Virtual Machine Configuration.
	/// </summary>
	internal sealed class VirtualMachineConfiguration : WizardPage
	{
        /// <summary>
        /// Order matters: the selected index of this list is cast straight to StartupAction, so
        /// entry 0 must match enum value 0, and so on.
        /// </summary>
        private static readonly string[] startActionNames = new string[]
            {
                "None",
                "Automatically restart previously running",
                "Always start this virtual machine automatically"
            };

        /// <summary>
        /// Order matters: the selected index is cast straight to ShutdownAction, so entries must
        /// follow that enum's numeric order.
        /// </summary>
        private static readonly string[] stopActionNames = new string[]
            {
                "Turn Off virtual machine",
                "Save the virtual machine state",
                "Shut down the guest operating system"
            };
        
        /// <summary>
        /// Designer-created controls: InitializeComponent builds and lays them out, and the
        /// constructor then replaces most label texts with resource strings.
        /// </summary>
        private Label lNameGroup;
		private Label lName;
        private TextBox txtName;
		private Label lHardwareResourcesGroup;
		private Label lNumberOfProcessors;
		private NumericUpDown nupProcessors;
		private NumericUpDown nupMemory;
		private Label lMemory;
		private Label lStartAction;
		private Label lAutomaticStartActionGroup;
		private ComboBox cbxStartAction;
		private Label lStartupDelay;
		private TextBox txtStartupDelay;
		private ComboBox cbxShutdownAction;
		private Label lAutomaticStopAction;
		private Label lAutomaticStopActionGroup;
		/// <summary>
		/// Marks txtStartupDelay with an error icon; ValidateDelay is the only method that sets or
		/// clears it.
		/// </summary>
		private ErrorProvider errorProvider;
		private System.ComponentModel.IContainer components;

		private Label lPrompt;
		private ComboBox cbxSelectForReview;
		private Label lSelectForReview;
		/// <summary>
		/// Both generation buttons are disabled in InitializeComponent, so the user cannot change
		/// them and only updateControls sets them.
		/// </summary>
		private RadioButton rbGen2;
		private RadioButton rbGen1;
		private Label label1;
		private Label lGen;

        /// <summary>
        /// Initializes a new instance of the VirtualMachineConfiguration class.
        /// </summary>
        public VirtualMachineConfiguration()
        {
            // Must run first, because every following line touches controls that
            // InitializeComponent creates.
            this.InitializeComponent();
            this.StepName = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationHeader;
            this.lPrompt.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationPrompt;
            this.lNameGroup.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationNameGroup;
            this.lName.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationName;
            this.lHardwareResourcesGroup.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationHardwareResourceGroup;
            this.lNumberOfProcessors.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationNumberOfProcessors;
            this.lMemory.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationMemory;
            this.lAutomaticStartActionGroup.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationStartupActionGroup;
            this.lStartAction.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationStartupAction;
            this.lStartupDelay.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationStartupDelay;
            this.lAutomaticStopActionGroup.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationStopActionGroup;
            this.lAutomaticStopAction.Text = AssemblyResources.MultipleResource.ConvertWizardVMConfigurationStopAction;

            // The action lists are bound before the handlers below are attached, so the selection
            // change caused by binding reaches no handler.
            this.cbxStartAction.DataSource = startActionNames;
            this.cbxShutdownAction.DataSource = stopActionNames;

            // Every handler attached here writes into the TargetVmsConfiguration entry selected in
            // the review combo box and does nothing while the wizard context is absent.
            this.txtName.TextChanged += this.OnNameChanged;
            this.txtStartupDelay.TextChanged += this.OnDelayChanged;

            this.cbxSelectForReview.SelectedIndexChanged += cbxSelectForReview_SelectedIndexChanged;
            this.cbxStartAction.SelectedIndexChanged += cbxStartAction_SelectedIndexChanged;
            this.cbxShutdownAction.SelectedIndexChanged += cbxShutdownAction_SelectedIndexChanged;
            this.nupProcessors.ValueChanged += nupProcessors_ValueChanged;
            this.nupMemory.ValueChanged += nupMemory_ValueChanged;
            this.rbGen1.CheckedChanged += rbGen1_CheckedChanged;
            this.rbGen2.CheckedChanged += rbGen2_CheckedChanged;
            
        }

		/// <summary>
		/// Gets the current wizard.
		/// </summary>
		public V2VWizard Wizard
		{
			get
			{
				// Null when the page has no hosting wizard or the wizard is not a V2VWizard.
				return base.Wizard as V2VWizard;
			}
		}

		#region WizardPage Members

		/// <inheritdoc />
		protected override void OnPageActivated()
		{
            // Next is disabled while configurations load. If the context is incomplete, the early
            // return leaves it disabled.
            if (this.Wizard != null)
            {
                this.Wizard.SetCanContinue(false, false);
            }

            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.Engine == null || context.SourceSession == null
                || context.SourceVms == null)
            {
                return;
            }

            this.Wizard.Update();

            // The previous cursor is restored in the finally block, which also runs when the loop
            // returns early or an exception escapes.
            var cursor = this.Wizard.Cursor;
            this.Wizard.Cursor = Cursors.WaitCursor;
            try
            {

                // Rebuilt on every activation so TargetVmsConfiguration stays index-aligned with
                // SourceVms and the review combo box. Entries are the cached source objects, so
                // edits made on this page persist across re-entry.
                if (context.TargetVmsConfiguration.Count > 0)
                {
                    context.TargetVmsConfiguration.Clear();
                }

                // Filled in step with TargetVmsConfiguration, so that name i and configuration i
                // describe the same VM.
                var virtualMachinesNameList = new string[context.SourceVms.Count];

                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    virtualMachinesNameList[i] = context.SourceVms[i].Name;
                    
                    // The handlers and later pages index TargetVmsConfiguration by the VM's
                    // position, so a VM without a configuration stops the page here: skipping it
                    // would misalign every VM after it. Next stays disabled.
                    var targetVmConfig = createTargetVmConfiguration(i);
                    if (targetVmConfig == null)
                        return;
                    context.TargetVmsConfiguration.Add(targetVmConfig);
                }

                // Setting DataSource raises SelectedIndexChanged, which calls updateControls for
                // the first VM; TargetVmsConfiguration must therefore be filled before this line.
                cbxSelectForReview.DataSource = virtualMachinesNameList;

            }
            finally
            {
                // Runs even after the early return inside the loop, so the wait cursor never stays
                // on.
                this.Wizard.Cursor = cursor;
            }

            // Next follows the name and delay shown for the first VM.
            this.UpdateCanContinue();
		}

        /// <inheritdoc />
        protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
        {
        }

	    /// <summary>
	    /// Continue requires a non-negative integer delay and a non-empty name. For example, "5"
	    /// passes, while "-1", "" or "5s" fail.
	    /// </summary>
	    private void UpdateCanContinue()
		{
			int delay;
			// TextLength counts every character, so a name of only spaces, such as "  ", still
			// enables Continue.
			bool canContinue = int.TryParse(this.txtStartupDelay.Text, out delay) && delay >= 0
                && (this.txtName.TextLength > 0);

            this.Wizard.SetCanContinue(canContinue, false);
		}

		/// <summary>
		/// Shows or clears the error icon on the delay box, then refreshes the Continue state.
		/// Returns whether the text is a non-negative integer.
		/// </summary>
		private bool ValidateDelay()
		{
			// int.TryParse uses its default integer style, which allows surrounding white space
			// and a leading sign: " 12 " and "+3" are accepted, while "99999999999" overflows and
			// fails.
			bool valid;
			int delay;
			if (!int.TryParse(this.txtStartupDelay.Text, out delay) || delay < 0)
			{
				// A non-empty message shows the icon with that text as its tooltip.
				this.errorProvider.SetError(this.txtStartupDelay, AssemblyResources.MultipleResource.InvalidNonNegativeInterger);
				valid = false;
			}
			else
			{
				// A null message removes the icon.
				this.errorProvider.SetError(this.txtStartupDelay, null);
				valid = true;
			}

			// Continue also depends on the name, so it is recomputed here whether or not the delay
			// is valid.
			this.UpdateCanContinue();
			return valid;
		}

        /// <summary>
        /// Returns the source guest configuration for SourceVms[selected], or null when the wizard
        /// context is incomplete or the engine returns none. The object is cached in the VM's
        /// Properties under "GuestConfiguration", so later activations reuse it instead of querying
        /// the engine again.
        /// </summary>
        private LorreTro.Migration.ManagementModelV2.GuestConfiguration createTargetVmConfiguration(int selected)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;
            if (context == null || context.Engine == null || context.SourceSession == null
                || context.SourceVms == null)
            {
                return null;
            }
            LorreTro.Migration.ManagementModelV2.GuestConfiguration sourceVmConfiguration;
            object srcConfigObject;
            // Load guest configuration from source engine.
            if (context.SourceVms[selected].Properties.TryGetValue("GuestConfiguration", out srcConfigObject)
                && (sourceVmConfiguration = srcConfigObject as LorreTro.Migration.ManagementModelV2.GuestConfiguration) != null)
            {
            }
            else
            {
                // A null result is stored in the cache too, so the next call finds the key, fails
                // the type test and queries the engine again.
                sourceVmConfiguration = context.Engine.GetGuestConfiguration(context.SourceSession, context.SourceVms[selected].Id);
                context.SourceVms[selected].Properties["GuestConfiguration"] = sourceVmConfiguration;
            }
             
            return sourceVmConfiguration;
        }

        /// <summary>
        /// Copies one target configuration into the controls. Each assignment raises that control's
        /// change handler, which writes the value back to the same entry.
        /// </summary>
        private void updateControls(int selected)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;
            if (context == null  || context.TargetVmsConfiguration == null)
            {
                return;
            }

            // selected comes from the review combo box, whose items have the same length and order
            // as this list.
            var selectedConfig = context.TargetVmsConfiguration[selected];
            if (selectedConfig == null)
            {
                return;
            }
            // Assigning the name raises OnNameChanged, which stores the same text back and
            // recomputes Continue; the delay assignment likewise runs OnDelayChanged and
            // ValidateDelay.
            txtName.Text = selectedConfig.Name;
            txtStartupDelay.Text = selectedConfig.StartupDelay.ToString();
            // Values outside the controls' ranges (memory 1..32768, processors 1..4, as set in
            // InitializeComponent) are first brought to the nearest limit, so the VM gets what
            // the page shows.
            selectedConfig.Memory = (long)Math.Min(Math.Max(selectedConfig.Memory, nupMemory.Minimum), nupMemory.Maximum);
            // For example, a source with 8 logical processors is stored as 4 and one with 0 is
            // stored as 1; memory of 65536 becomes 32768.
            selectedConfig.CPU.LogicalProcessors = (long)Math.Min(Math.Max(selectedConfig.CPU.LogicalProcessors, nupProcessors.Minimum), nupProcessors.Maximum);
            // NumericUpDown raises ValueChanged only when the value actually changes, so when two
            // VMs share a value nothing is written back; the entry already holds the clamped
            // value.
            nupMemory.Value = selectedConfig.Memory;
            nupProcessors.Value = selectedConfig.CPU.LogicalProcessors;            
            // Out-of-range action values leave the combo box on its previous choice, which that VM
            // does not share.
            if ((int)selectedConfig.AutomaticStartupAction >= 0
                && (int)selectedConfig.AutomaticStartupAction < cbxStartAction.Items.Count)
            {
                // Each valid action value maps to the combo box item at the same position, as the
                // name arrays require.
                cbxStartAction.SelectedIndex = (int)selectedConfig.AutomaticStartupAction;
            }
            if ((int)selectedConfig.AutomaticShutdownAction >= 0
                && (int)selectedConfig.AutomaticShutdownAction < cbxShutdownAction.Items.Count)
            {
                cbxShutdownAction.SelectedIndex = (int)selectedConfig.AutomaticShutdownAction;
            }

            // Any generation other than 2 is shown as generation 1; writing the radio buttons then
            // stores 1 back through rbGen1_CheckedChanged.
            if (selectedConfig.Generation == 2)
            {
                // Both radio buttons are set explicitly because they are disabled, and each
                // CheckedChanged handler recomputes Generation from its own button.
                rbGen1.Checked = false;
                rbGen2.Checked = true;
            }
            else
            {
                // Checking rbGen1 also unchecks rbGen2 through automatic radio grouping, so the
                // following line usually causes no further event.
                rbGen1.Checked = true;
                rbGen2.Checked = false;
            }
        }

        private void cbxSelectForReview_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Edits are already stored per VM by the other handlers, so switching VMs only reloads
            // the controls from the newly selected entry and saves nothing.
            updateControls(cbxSelectForReview.SelectedIndex);
        }

		private void OnNameChanged(object sender, EventArgs e)
		{
            var context = this.Wizard == null ? null : this.Wizard.Context;

            // The handlers below return when the context or configuration list is not ready, which
            // covers events raised while the page is being set up.
            if (context == null || context.TargetVmsConfiguration == null || sender != this.txtName)
            {
                return;
            }

            // SelectedIndex is -1 before the review list is bound; once the list exists, an event
            // from that state throws.
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].Name = txtName.Text;

            // Clearing the name disables Continue immediately, and typing any character enables it
            // again if the delay is valid.
            this.UpdateCanContinue();
		}

		private void cbxStartAction_SelectedIndexChanged(object sender, EventArgs e)
		{
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.cbxStartAction)
            {
                return;
            }

			// The fixed list has three items, so the stored value is 0, 1 or 2; for example,
			// choosing "Always start this virtual machine automatically" stores StartupAction
			// value 2.
			context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].AutomaticStartupAction =
                (LorreTro.Migration.ManagementModelV2.StartupAction)this.cbxStartAction.SelectedIndex;
		}

		private void cbxShutdownAction_SelectedIndexChanged(object sender, EventArgs e)
		{
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.cbxShutdownAction)
            {
                return;
            }

			// For example, choosing "Save the virtual machine state" stores ShutdownAction value
			// 1.
			context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].AutomaticShutdownAction =
                (LorreTro.Migration.ManagementModelV2.ShutdownAction)this.cbxShutdownAction.SelectedIndex;
		}

		private void OnDelayChanged(object sender, EventArgs e)
		{
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.txtStartupDelay)
            {
                return;
            }

            var targetConfiguration = context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex];
			// An invalid delay keeps the last valid stored value, and ValidateDelay then marks the
			// field.
			int delay = -1;
			if (int.TryParse(this.txtStartupDelay.Text, out delay) && delay >= 0)
			{
				targetConfiguration.StartupDelay = delay;
			}

			// ValidateDelay recomputes Continue as well, so this handler does not call
			// UpdateCanContinue itself.
			this.ValidateDelay();
		}

        private void nupProcessors_ValueChanged(object sender, EventArgs e)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.nupProcessors)
            {
                return;
            }

            // The decimal-to-long cast is exact because both up-down controls use whole-number
            // ranges with no decimal places.
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].CPU.LogicalProcessors = (long)this.nupProcessors.Value;
        }

        private void nupMemory_ValueChanged(object sender, EventArgs e)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.nupMemory)
            {
                return;
            }

            // updateControls also raises this handler when it writes Value, which stores the
            // already clamped number again.
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].Memory = (long)this.nupMemory.Value;
        }

        private void rbGen1_CheckedChanged(object sender, EventArgs e)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.rbGen1)
            {
                return;
            }

            // When updateControls selects generation 2, unchecking rbGen1 stores 2 here and the
            // rbGen2 event that follows stores 2 again, so the two handlers never leave opposite
            // values.
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].Generation = rbGen1.Checked ? 1 : 2;
        }

        private void rbGen2_CheckedChanged(object sender, EventArgs e)
        {
            var context = this.Wizard == null ? null : this.Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || sender != this.rbGen2)
            {
                return;
            }

            // Unchecking rbGen2 while generation 1 is being shown stores 1, which matches what
            // rbGen1_CheckedChanged stored.
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].Generation = rbGen2.Checked ? 2 : 1;
        }

		#endregion

		#region Component Designer generated code
		/// <summary> 
        /// Designer supported initialization.
        /// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.lName = new System.Windows.Forms.Label();
			this.lPrompt = new System.Windows.Forms.Label();
			this.lNameGroup = new System.Windows.Forms.Label();
			this.txtName = new System.Windows.Forms.TextBox();
			this.lHardwareResourcesGroup = new System.Windows.Forms.Label();
			this.lNumberOfProcessors = new System.Windows.Forms.Label();
			this.nupProcessors = new System.Windows.Forms.NumericUpDown();
			this.nupMemory = new System.Windows.Forms.NumericUpDown();
			this.lMemory = new System.Windows.Forms.Label();
			this.lStartAction = new System.Windows.Forms.Label();
			this.lAutomaticStartActionGroup = new System.Windows.Forms.Label();
			this.cbxStartAction = new System.Windows.Forms.ComboBox();
			this.lStartupDelay = new System.Windows.Forms.Label();
			this.txtStartupDelay = new System.Windows.Forms.TextBox();
			this.cbxShutdownAction = new System.Windows.Forms.ComboBox();
			this.lAutomaticStopAction = new System.Windows.Forms.Label();
			this.lAutomaticStopActionGroup = new System.Windows.Forms.Label();
			this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
			this.cbxSelectForReview = new System.Windows.Forms.ComboBox();
			this.lSelectForReview = new System.Windows.Forms.Label();
			this.lGen = new System.Windows.Forms.Label();
			this.rbGen1 = new System.Windows.Forms.RadioButton();
			this.rbGen2 = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.nupProcessors)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nupMemory)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
			this.SuspendLayout();
			// 
			// lName
			// 
			this.lName.AutoSize = true;
			this.lName.Location = new System.Drawing.Point(94, 81);
			this.lName.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lName.Name = "lName";
			this.lName.Size = new System.Drawing.Size(148, 17);
			this.lName.TabIndex = 2;
			this.lName.Text = "Virtual machine name:";
			// 
			// lPrompt
			// 
			this.lPrompt.AutoSize = true;
			this.lPrompt.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lPrompt.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.lPrompt.Location = new System.Drawing.Point(-3, 65);
			this.lPrompt.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lPrompt.Name = "lPrompt";
			this.lPrompt.Size = new System.Drawing.Size(301, 20);
			this.lPrompt.TabIndex = 0;
			this.lPrompt.Text = "Review new virtual machine(s) configuration";
			// 
			// lNameGroup
			// 
			this.lNameGroup.AutoSize = true;
			this.lNameGroup.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lNameGroup.Location = new System.Drawing.Point(-2, 160);
			this.lNameGroup.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lNameGroup.Name = "lNameGroup";
			this.lNameGroup.Size = new System.Drawing.Size(44, 17);
			this.lNameGroup.TabIndex = 1;
			this.lNameGroup.Text = "Name";
			// 
			// txtName
			// 
			this.txtName.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.txtName.Location = new System.Drawing.Point(115, 155);
			this.txtName.Margin = new System.Windows.Forms.Padding(2);
			this.txtName.Name = "txtName";
			this.txtName.Size = new System.Drawing.Size(365, 27);
			this.txtName.TabIndex = 3;
			this.txtName.MaxLength = 100;
			// 
			// lHardwareResourcesGroup
			// 
			this.lHardwareResourcesGroup.AutoSize = true;
			this.lHardwareResourcesGroup.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lHardwareResourcesGroup.Location = new System.Drawing.Point(-2, 240);
			this.lHardwareResourcesGroup.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lHardwareResourcesGroup.Name = "lHardwareResourcesGroup";
			this.lHardwareResourcesGroup.Size = new System.Drawing.Size(132, 17);
			this.lHardwareResourcesGroup.TabIndex = 4;
			this.lHardwareResourcesGroup.Text = "Hardware Resources";
			// 
			// lNumberOfProcessors
			// 
			this.lNumberOfProcessors.AutoSize = true;
			this.lNumberOfProcessors.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lNumberOfProcessors.Location = new System.Drawing.Point(19, 264);
			this.lNumberOfProcessors.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lNumberOfProcessors.Name = "lNumberOfProcessors";
			this.lNumberOfProcessors.Size = new System.Drawing.Size(141, 17);
			this.lNumberOfProcessors.TabIndex = 5;
			this.lNumberOfProcessors.Text = "Number of processors";
			// 
			// nupProcessors
			// 
			this.nupProcessors.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.nupProcessors.Location = new System.Drawing.Point(170, 260);
			this.nupProcessors.Margin = new System.Windows.Forms.Padding(2);
			this.nupProcessors.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.nupProcessors.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.nupProcessors.Name = "nupProcessors";
			this.nupProcessors.Size = new System.Drawing.Size(80, 27);
			this.nupProcessors.TabIndex = 6;
			this.nupProcessors.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// nupMemory
			// 
			this.nupMemory.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.nupMemory.Location = new System.Drawing.Point(387, 260);
			this.nupMemory.Margin = new System.Windows.Forms.Padding(2);
			this.nupMemory.Maximum = new decimal(new int[] {
            32768,
            0,
            0,
            0});
			this.nupMemory.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.nupMemory.Name = "nupMemory";
			this.nupMemory.Size = new System.Drawing.Size(80, 27);
			this.nupMemory.TabIndex = 8;
			this.nupMemory.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// lMemory
			// 
			this.lMemory.AutoSize = true;
			this.lMemory.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lMemory.Location = new System.Drawing.Point(285, 264);
			this.lMemory.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lMemory.Name = "lMemory";
			this.lMemory.Size = new System.Drawing.Size(94, 17);
			this.lMemory.TabIndex = 7;
			this.lMemory.Text = "Static memory:";
			// 
			// lStartAction
			// 
			this.lStartAction.AutoSize = true;
			this.lStartAction.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lStartAction.Location = new System.Drawing.Point(22, 323);
			this.lStartAction.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lStartAction.Name = "lStartAction";
			this.lStartAction.Size = new System.Drawing.Size(271, 17);
			this.lStartAction.TabIndex = 11;
			this.lStartAction.Text = "The action to be taken when the host started:";
			// 
			// lAutomaticStartActionGroup
			// 
			this.lAutomaticStartActionGroup.AutoSize = true;
			this.lAutomaticStartActionGroup.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lAutomaticStartActionGroup.Location = new System.Drawing.Point(-2, 300);
			this.lAutomaticStartActionGroup.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lAutomaticStartActionGroup.Name = "lAutomaticStartActionGroup";
			this.lAutomaticStartActionGroup.Size = new System.Drawing.Size(149, 17);
			this.lAutomaticStartActionGroup.TabIndex = 10;
			this.lAutomaticStartActionGroup.Text = "Automatic Start Action";
			// 
			// cbxStartAction
			// 
			this.cbxStartAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxStartAction.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.cbxStartAction.FormattingEnabled = true;
			this.cbxStartAction.Location = new System.Drawing.Point(25, 345);
			this.cbxStartAction.Margin = new System.Windows.Forms.Padding(2);
			this.cbxStartAction.Name = "cbxStartAction";
			this.cbxStartAction.Size = new System.Drawing.Size(320, 28);
			this.cbxStartAction.TabIndex = 12;
			// 
			// lStartupDelay
			// 
			this.lStartupDelay.AutoSize = true;
			this.lStartupDelay.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lStartupDelay.Location = new System.Drawing.Point(367, 323);
			this.lStartupDelay.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lStartupDelay.Name = "lStartupDelay";
			this.lStartupDelay.Size = new System.Drawing.Size(85, 17);
			this.lStartupDelay.TabIndex = 13;
			this.lStartupDelay.Text = "Startup delay";
			// 
			// txtStartupDelay
			// 
			this.txtStartupDelay.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.txtStartupDelay.Location = new System.Drawing.Point(370, 345);
			this.txtStartupDelay.Margin = new System.Windows.Forms.Padding(2);
			this.txtStartupDelay.Name = "txtStartupDelay";
			this.txtStartupDelay.Size = new System.Drawing.Size(90, 27);
			this.txtStartupDelay.TabIndex = 14;
			// 
			// cbxShutdownAction
			// 
			this.cbxShutdownAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxShutdownAction.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.cbxShutdownAction.FormattingEnabled = true;
			this.cbxShutdownAction.Location = new System.Drawing.Point(25, 425);
			this.cbxShutdownAction.Margin = new System.Windows.Forms.Padding(2);
			this.cbxShutdownAction.Name = "cbxShutdownAction";
			this.cbxShutdownAction.Size = new System.Drawing.Size(320, 28);
			this.cbxShutdownAction.TabIndex = 18;
			// 
			// lAutomaticStopAction
			// 
			this.lAutomaticStopAction.AutoSize = true;
			this.lAutomaticStopAction.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lAutomaticStopAction.Location = new System.Drawing.Point(22, 403);
			this.lAutomaticStopAction.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lAutomaticStopAction.Name = "lAutomaticStopAction";
			this.lAutomaticStopAction.Size = new System.Drawing.Size(299, 17);
			this.lAutomaticStopAction.TabIndex = 17;
			this.lAutomaticStopAction.Text = "The action to be taken when the host is shutdown:";
			// 
			// lAutomaticStopActionGroup
			// 
			this.lAutomaticStopActionGroup.AutoSize = true;
			this.lAutomaticStopActionGroup.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lAutomaticStopActionGroup.Location = new System.Drawing.Point(-2, 380);
			this.lAutomaticStopActionGroup.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lAutomaticStopActionGroup.Name = "lAutomaticStopActionGroup";
			this.lAutomaticStopActionGroup.Size = new System.Drawing.Size(148, 17);
			this.lAutomaticStopActionGroup.TabIndex = 16;
			this.lAutomaticStopActionGroup.Text = "Automatic Stop Action";
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// cbxSelectForReview
			// 
			this.cbxSelectForReview.BackColor = System.Drawing.SystemColors.Window;
			this.cbxSelectForReview.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxSelectForReview.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.cbxSelectForReview.FormattingEnabled = true;
			this.cbxSelectForReview.Location = new System.Drawing.Point(115, 115);
			this.cbxSelectForReview.Margin = new System.Windows.Forms.Padding(2);
			this.cbxSelectForReview.Name = "cbxSelectForReview";
			this.cbxSelectForReview.Size = new System.Drawing.Size(365, 28);
			this.cbxSelectForReview.TabIndex = 19;
			// 
			// lSelectForReview
			// 
			this.lSelectForReview.AutoSize = true;
			this.lSelectForReview.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lSelectForReview.Location = new System.Drawing.Point(-2, 120);
			this.lSelectForReview.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lSelectForReview.Name = "lSelectForReview";
			this.lSelectForReview.Size = new System.Drawing.Size(110, 17);
			this.lSelectForReview.TabIndex = 20;
			this.lSelectForReview.Text = "Select for review";
			// 
			// lGen
			// 
			this.lGen.AutoSize = true;
			this.lGen.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lGen.Location = new System.Drawing.Point(-2, 200);
			this.lGen.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lGen.Name = "lGen";
			this.lGen.Size = new System.Drawing.Size(80, 17);
			this.lGen.TabIndex = 21;
			this.lGen.Text = "Generation:";
			// 
			// rbGen1
			// 
			this.rbGen1.AutoSize = true;
			this.rbGen1.Checked = true;
            this.rbGen1.Enabled = false;
			this.rbGen1.Location = new System.Drawing.Point(115, 200);
			this.rbGen1.Name = "rbGen1";
			this.rbGen1.Size = new System.Drawing.Size(31, 17);
			this.rbGen1.TabIndex = 22;
			this.rbGen1.TabStop = true;
			this.rbGen1.Text = "1";
			this.rbGen1.UseVisualStyleBackColor = true;
			// 
			// rbGen2
			// 
			this.rbGen2.AutoSize = true;
            this.rbGen2.Enabled = false;
			this.rbGen2.Location = new System.Drawing.Point(188, 200);
			this.rbGen2.Name = "rbGen2";
			this.rbGen2.Size = new System.Drawing.Size(31, 17);
			this.rbGen2.TabIndex = 23;
			this.rbGen2.Text = "2";
			this.rbGen2.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.label1.Location = new System.Drawing.Point(-6, 29);
			this.label1.Margin = new System.Windows.Forms.Padding(0);
			this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(413, 37);
			this.label1.TabIndex = 24;
			this.label1.Text = "Virtual Machine(s) Configuration";
			// 
			// VirtualMachineConfiguration
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.rbGen2);
			this.Controls.Add(this.rbGen1);
			this.Controls.Add(this.lGen);
			this.Controls.Add(this.lSelectForReview);
			this.Controls.Add(this.cbxSelectForReview);
			this.Controls.Add(this.cbxShutdownAction);
			this.Controls.Add(this.lAutomaticStopAction);
			this.Controls.Add(this.lAutomaticStopActionGroup);
			this.Controls.Add(this.txtStartupDelay);
			this.Controls.Add(this.lStartupDelay);
			this.Controls.Add(this.cbxStartAction);
			this.Controls.Add(this.lStartAction);
			this.Controls.Add(this.lAutomaticStartActionGroup);
			this.Controls.Add(this.nupMemory);
			this.Controls.Add(this.lMemory);
			this.Controls.Add(this.nupProcessors);
			this.Controls.Add(this.lNumberOfProcessors);
			this.Controls.Add(this.lHardwareResourcesGroup);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.lNameGroup);
			this.Controls.Add(this.lPrompt);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "VirtualMachineConfiguration";
			this.Size = new System.Drawing.Size(480, 456);
			((System.ComponentModel.ISupportInitialize)(this.nupProcessors)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nupMemory)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
