/*
 * Modal prompt for a Hyper-V administrator's credentials: the caller sets Host, shows the dialog
 * and on OK reads User and Password from the text boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// Asks for the user name and password of a Hyper-V host that refused the current identity.
	/// </summary>
	public class GetHyperVCredentialsDlg : Form
	{
		private Label lPrompt;
		private TextBox txtUser;
		private TextBox txtPassword;

		public GetHyperVCredentialsDlg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The host named in the prompt.
		/// </summary>
		public string Host
		{
			get { return host; }
			set
			{
				host = value;
				// Each assignment rewrites the prompt, so set Host before showing the dialog.
				lPrompt.Text = String.Format("Access to the Hyper-V host '{0}' was denied. Enter the credentials of an administrator of that host.", value);
			}
		}
		private string host;

		public string User { get { return txtUser.Text; } }

		public string Password { get { return txtPassword.Text; } }

		private void InitializeComponent()
		{
			lPrompt = new Label { Location = new Point(12, 12), Size = new Size(376, 40) };
			txtUser = new TextBox { Location = new Point(120, 60), Size = new Size(268, 22), Name = "txtUser" };
			txtPassword = new TextBox { Location = new Point(120, 90), Size = new Size(268, 22), Name = "txtPassword", UseSystemPasswordChar = true };
			Button butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(232, 126), Size = new Size(75, 26) };
			Button butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(313, 126), Size = new Size(75, 26) };
			Controls.AddRange(new Control[] { lPrompt, new Label { Text = "User name:", Location = new Point(12, 63), AutoSize = true }, txtUser,
				new Label { Text = "Password:", Location = new Point(12, 93), AutoSize = true }, txtPassword, butOK, butCancel });
			AcceptButton = butOK;
			CancelButton = butCancel;
			ClientSize = new Size(400, 164);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			Text = "Hyper-V host credentials";
		}
	}
}
