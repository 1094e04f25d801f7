using System;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Dialogs;
using Resource = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	/// <summary>
	/// Represents the inside page on <see cref="ESXToHyperVSimpleWizard"/> for selecting source VMware host.
	/// </summary>
	internal sealed class SelectSource : WizardPage
	{
		private Label lPrompt;
		private Label lAddress;
		private TextBox txtAddress;
		private TextBox txtUserName;
		private Label lUserName;
		private TextBox txtPassword;
		private Label lPassword;
		private CheckBox cbxUseWindowsCredentials;
		private Label lDescription;

		/// <summary>
		/// Initializes SelectSource class instance.
		/// </summary>
		public SelectSource()
		{

			// Initialize components
			InitializeComponent();

			// Set Step name
			StepName = Resource.ConvertWizardSelectSourceHeader;

			// Localized page etxt
			lDescription.Text = Resource.ConvertWizardSelectSourceDescription;
			lPrompt.Text = Resource.ConvertWizardSelectSourcePrompt;
			lAddress.Text = Resource.ConvertWizardSelectSourceAddress;
			lUserName.Text = Resource.ConvertWizardSelectSourceUserName;
			lPassword.Text = Resource.ConvertWizardSelectSourcePassword;
			cbxUseWindowsCredentials.Text = Resource.ConvertWizardSelectSourceUseWindowsSessionCredentials;

			// Events
			txtAddress.TextChanged += new EventHandler(OnAddressChanged);
		}

		/// <summary>
		/// Gets the current <see cref="ESXToHyperVSimpleWizard"/>.
		/// </summary>
		public ESXToHyperVSimpleWizard Wizard
		{
			get
			{
				return base.Wizard as ESXToHyperVSimpleWizard;
			}
		}

		#region Overrides
		/// <summary>
		/// Performs additional actions when the page is activated.
		/// </summary>
		protected override void OnPageActivated()
		{
			base.OnPageActivated();

			// Update wizard navigation
			OnAddressChanged(txtAddress, EventArgs.Empty);
		}

		/// <summary>
		/// Performs additional actions before leaving the current page, gives an ability to stop the operation.
		/// </summary>
		/// <param name="isCancelable">
		/// <see langword="true"/>, operation can be canceled; otherwise, operation can't be canceled.
		/// </param>
		/// <param name="e">
		/// A <see cref="System.ComponentModel.CancelEventArgs"/> that specifies whether the wizard should move to the next page.
		/// </param>
		protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
		{
			// Without a context no connection can be attempted, so Next is blocked when the move
			// is cancelable.
			MigrationContext context = Wizard == null ? null : Wizard.Context;

			
			// Handle migration context
			if (context == null)
			{
				e.Cancel = isCancelable;
				return;
			}
			// Show wait cursor
			Cursor wc = Wizard.Cursor;
			
			// Trey to connect to ESX host
			Wizard.Cursor = Cursors.WaitCursor; // waiting cursors
			bool is_session_created = false;
			// Starts true so a failure before the dialog reports its own value shows the generic
			// connect error, not the configuration error.
			Boolean is_esxi_configured = true; 

			try
			{
				using (BackgroundHyperVActionDlg dlg = new BackgroundHyperVActionDlg())
				{
					// Field values are captured here on the UI thread; StartSession runs from the
					// background dialog and only sees this object.
					ESXConnectionContext connectionContext = new ESXConnectionContext { MigrationContext = context, Host = txtAddress.Text, User = txtUserName.Text, Password = txtPassword.Text };

					// Run background action
					dlg.SetAction(StartSession, connectionContext, Resource.BackgroundStatusConnectingVMWareHost);
					dlg.Location = Wizard.GetBackgroundMessageLocation(dlg);
					dlg.StartPosition = FormStartPosition.Manual;
					// Any result other than OK counts as a failed connection, including the user
					// closing the dialog.
					if (dlg.ShowDialog(Wizard) != DialogResult.OK)
					{
						is_session_created = false;	
					}
					else
					{
						is_session_created = true;
					}

					// Read even on failure, since it picks which error message is shown.
					is_esxi_configured = dlg.is_esxi_configured;
				}
			}
			catch (Exception exc)
			{
				// Exceptions are routed to the handling policy and turned into the same
				// failed-connection path instead of escaping the wizard.
				ExceptionPolicy.HandleException(exc);
				is_session_created = false;
			}
			finally
			{
				Wizard.Cursor = wc;
			}

			// Error connecting to host
			if (!is_session_created)
			{
                //Logic to check if esxi is configured or not
				if (is_esxi_configured) 
				{
					// Show error message
					ShowMessage(Resource.ConvertWizardSelectSourceError);
				}
				else
				{
					// Show error message
					ShowMessage(Resource.WrongConfiguredESXIError);
				}

				// Can't connect
				e.Cancel = isCancelable;
				// Next is blocked only when the move is cancelable; otherwise the wizard leaves
				// the page after the error message.
				return;
			}
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Reports failure by raising through ExceptionPolicy, not by returning false, so the
		/// dialog must treat the exception as the failure signal; true is the only value returned.
		/// </summary>
		private static bool StartSession(object context)
		{
			ESXConnectionContext converterContext = context as ESXConnectionContext;

			// Try to create a session with a VMware host
			var result = converterContext != null && converterContext.MigrationContext != null &&
				converterContext.MigrationContext.StartVMWareSession(converterContext.Host, converterContext.User, converterContext.Password);

			// Raise exception
			if (!result) ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to connect to host"));
			return true;
		}
		#endregion

		#region Event handlers
		private void OnAddressChanged(object sender, EventArgs e)
		{
			// Check if wizard has been initialized
			if (Wizard == null) return;

			// Enable Next button if we have host address
			Wizard.SetCanContinue(txtAddress.TextLength > 0, false);
		}
		#endregion

		#region Component initialization
		private void InitializeComponent()
		{
			lDescription = new Label();
			lPrompt = new Label();
			lAddress = new Label();
			txtAddress = new TextBox();
			txtUserName = new TextBox();
			lUserName = new Label();
			txtPassword = new TextBox();
			lPassword = new Label();
			cbxUseWindowsCredentials = new CheckBox();
			SuspendLayout();
			// 
			// lDescription
			// 
			lDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lDescription.ForeColor = System.Drawing.SystemColors.HotTrack;
			lDescription.Location = new System.Drawing.Point(20, 20);
			lDescription.Name = "lDescription";
			lDescription.Size = new System.Drawing.Size(503, 101);
			lDescription.TabIndex = 0;
			lDescription.Text = "This wizard will automatically convert virtual machine hosted on VMware infrastructure to virtual machine that is compatible with Microsoft virtualization and deploy it to Hyper-V host.";
			// 
			// lPrompt
			// 
			lPrompt.Location = new System.Drawing.Point(20, 134);
			lPrompt.Name = "lPrompt";
			lPrompt.Size = new System.Drawing.Size(503, 72);
			lPrompt.TabIndex = 1;
			lPrompt.Text = "To select virtual machine directly from VMware host, enter IP address or host name. To browse multiple hosts and select virtual machine, enter the IP address or name of vCenter Server.";
			// 
			// lAddress
			// 
			lAddress.AutoSize = true;
			lAddress.Location = new System.Drawing.Point(63, 221);
			lAddress.Name = "lAddress";
			lAddress.Size = new System.Drawing.Size(120, 17);
			lAddress.TabIndex = 2;
			lAddress.Text = "IP address/Name:";
			// 
			// txtAddress
			// 
			txtAddress.Location = new System.Drawing.Point(204, 218);
			txtAddress.Name = "txtAddress";
			txtAddress.Size = new System.Drawing.Size(281, 22);
			txtAddress.TabIndex = 3;
			// 
			// txtUserName
			// 
			txtUserName.Location = new System.Drawing.Point(204, 246);
			txtUserName.Name = "txtUserName";
			txtUserName.Size = new System.Drawing.Size(281, 22);
			txtUserName.TabIndex = 5;
			// 
			// lUserName
			// 
			lUserName.AutoSize = true;
			lUserName.Location = new System.Drawing.Point(63, 249);
			lUserName.Name = "lUserName";
			lUserName.Size = new System.Drawing.Size(83, 17);
			lUserName.TabIndex = 4;
			lUserName.Text = "User Name:";
			// 
			// txtPassword
			// 
			txtPassword.Location = new System.Drawing.Point(204, 274);
			txtPassword.Name = "txtPassword";
			txtPassword.Size = new System.Drawing.Size(281, 22);
			txtPassword.TabIndex = 7;
			txtPassword.UseSystemPasswordChar = true;
			// 
			// lPassword
			// 
			lPassword.AutoSize = true;
			lPassword.Location = new System.Drawing.Point(63, 277);
			lPassword.Name = "lPassword";
			lPassword.Size = new System.Drawing.Size(73, 17);
			lPassword.TabIndex = 6;
			lPassword.Text = "Password:";
			// 
			// cbxUseWindowsCredentials
			// 
			cbxUseWindowsCredentials.AutoSize = true;
			cbxUseWindowsCredentials.Enabled = false;
			cbxUseWindowsCredentials.Location = new System.Drawing.Point(204, 312);
			cbxUseWindowsCredentials.Name = "cbxUseWindowsCredentials";
			cbxUseWindowsCredentials.Size = new System.Drawing.Size(240, 21);
			cbxUseWindowsCredentials.TabIndex = 8;
			cbxUseWindowsCredentials.Text = "Use Windows session credentials";
			cbxUseWindowsCredentials.UseVisualStyleBackColor = true;
			// 
			// SelectSource
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
			AutoScaleMode = AutoScaleMode.Dpi;
			Controls.Add(cbxUseWindowsCredentials);
			Controls.Add(txtPassword);
			Controls.Add(lPassword);
			Controls.Add(txtUserName);
			Controls.Add(lUserName);
			Controls.Add(txtAddress);
			Controls.Add(lAddress);
			Controls.Add(lPrompt);
			Controls.Add(lDescription);
			Margin = new Padding(0);
			Name = "SelectSource";
			Size = new System.Drawing.Size(578, 423);
			ResumeLayout(false);
			PerformLayout();
		}
		#endregion
	}
}
