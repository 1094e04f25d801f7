/*
 * Collects the address and credentials of the VMware host that the several-machine flows read
 * from, and opens a session on it when Next is pressed. Only the address box decides whether Next
 * is enabled, and that is rechecked on each edit and each time the page is shown. The entered
 * values go in an ESXConnectionContext to a background dialog that runs StartSession. Any result
 * other than OK shows an error and blocks the move when the wizard allows it.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using LorreTro.Migration.Diagnostic.ExceptionHandling;
	using LorreTro.Migration.EasyConvertor.AssemblyResources;
	using LorreTro.Migration.EasyConvertor.Dialogs;

	/// <summary>
	/// Page for the source vCenter or ESX(i) host of the flows that convert several machines.
	/// </summary>
	internal sealed class SelectSource : WizardPage
	{
		private Label lDescription;
		private Label lPrompt;
		private TextBox txtAddress;
		private TextBox txtUserName;
		private TextBox txtPassword;
		private CheckBox cbxUseWindowsCredentials;

		public SelectSource()
			: this(MultipleResource.ConvertWizardSelectSourceDescription)
		{
		}

		/// <summary>
		/// The ESX to cloud flows show their own description above the same fields.
		/// </summary>
		public SelectSource(string description)
		{
			InitializeComponent();

			StepName = MultipleResource.ConvertWizardSelectSourceHeader;
			lDescription.Text = description;
			lPrompt.Text = MultipleResource.ConvertWizardSelectSourcePrompt;
			cbxUseWindowsCredentials.Text = MultipleResource.ConvertWizardSelectSourceUseWindowsSessionCredentials;

			txtAddress.TextChanged += OnAddressChanged;
		}

		public V2VWizard Wizard
		{
			get { return base.Wizard as V2VWizard; }
		}

		protected override void OnPageActivated()
		{
			// TextChanged fires only on edits, so the Next state is worked out here again for text
			// kept from an earlier visit.
			OnAddressChanged(txtAddress, EventArgs.Empty);
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null)
			{
				e.Cancel = isCancelable;
				return;
			}

			bool connected;
			// The caller's cursor is restored in finally, even when the dialog throws.
			Cursor cursor = Wizard.Cursor;
			Wizard.Cursor = Cursors.WaitCursor;
			try
			{
				BackgroundHyperVMultipleActionDlg dlg = new BackgroundHyperVMultipleActionDlg();
				ESXConnectionContext connectionContext = new ESXConnectionContext { MigrationContext = context, Host = txtAddress.Text, User = txtUserName.Text, Password = txtPassword.Text };
				dlg.SetAction(new HyperVMultipleActionDelegate(StartSession), connectionContext, 0, MultipleResource.BackgroundStatusConnectingVMWareHost);
				dlg.Location = Wizard.GetBackgroundMessageLocation(dlg);
				dlg.StartPosition = FormStartPosition.Manual;
				connected = dlg.ShowDialog(Wizard) == DialogResult.OK;
			}
			catch (Exception exc)
			{
				// An exception from building or showing the dialog goes to the policy and counts
				// as a failed connection, so it ends in the same message below.
				ExceptionPolicy.HandleException(exc);
				connected = false;
			}
			finally
			{
				Wizard.Cursor = cursor;
			}

			if (!connected)
			{
				ShowMessage(MultipleResource.ConvertWizardSelectSourceError);
				e.Cancel = isCancelable;
			}
		}

		/// <summary>
		/// Runs in the background dialog; a refused connection is raised so the dialog fails.
		/// </summary>
		private static bool StartSession(object context, int i)
		{
			ESXConnectionContext connectionContext = context as ESXConnectionContext;
			if (connectionContext == null || connectionContext.MigrationContext == null ||
				!connectionContext.MigrationContext.StartVMWareSession(connectionContext.Host, connectionContext.User, connectionContext.Password))
			{
				ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to connect to host"));
			}
			return true;
		}

		private void OnAddressChanged(object sender, EventArgs e)
		{
			if (Wizard == null) return;

			// Only a non-empty address is required; user name and password may be left blank.
			Wizard.SetCanContinue(txtAddress.TextLength > 0, false);
		}

		/// <summary>
		/// Controls are placed by hand, with labels at x 0 and fields at x 160 in rows 30 px apart.
		/// The constructor sets the texts of lDescription and lPrompt after this runs.
		/// </summary>
		private void InitializeComponent()
		{
			Font labelFont = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
			lDescription = new Label { Location = new Point(0, 70), Size = new Size(480, 60), Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel) };
			lPrompt = new Label { Location = new Point(0, 140), Size = new Size(480, 60), Font = labelFont };
			txtAddress = new TextBox { Location = new Point(160, 210), Size = new Size(300, 22), Name = "txtAddress" };
			txtUserName = new TextBox { Location = new Point(160, 240), Size = new Size(300, 22), Name = "txtUserName" };
			txtPassword = new TextBox { Location = new Point(160, 270), Size = new Size(300, 22), Name = "txtPassword", UseSystemPasswordChar = true };
			cbxUseWindowsCredentials = new CheckBox { Location = new Point(160, 305), AutoSize = true, Enabled = false, Font = labelFont };
			Controls.AddRange(new Control[] {
				new Label { Text = "Select Source", Location = new Point(-6, 29), Size = new Size(413, 37), Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel) },
				lDescription, lPrompt,
				new Label { Text = MultipleResource.ConvertWizardSelectSourceAddress, Location = new Point(0, 213), AutoSize = true, Font = labelFont }, txtAddress,
				new Label { Text = MultipleResource.ConvertWizardSelectSourceUserName, Location = new Point(0, 243), AutoSize = true, Font = labelFont }, txtUserName,
				new Label { Text = MultipleResource.ConvertWizardSelectSourcePassword, Location = new Point(0, 273), AutoSize = true, Font = labelFont }, txtPassword,
				cbxUseWindowsCredentials });
			BackColor = Color.White;
			Margin = new Padding(0);
			Name = "SelectSource";
			Size = new Size(480, 456);
		}
	}
}
