/*
 * Modal prompt for a vCenter address and account; the caller reads Address, UserName and Password
 * after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// Asks for the address and credentials of the vCenter server that clones running machines.
	/// </summary>
	public class GetVCenterCredentialsDlg : Form
	{
		private TextBox txtAddress;
		private TextBox txtUserName;
		private TextBox txtPassword;
		private Button butOK;

		public GetVCenterCredentialsDlg()
		{
			InitializeComponent();
			// OK starts disabled and is enabled only while the address box holds text; user name
			// and password may stay empty.
			txtAddress.TextChanged += (sender, e) => butOK.Enabled = txtAddress.TextLength > 0;
		}

		public string Address { get { return txtAddress.Text; } }

		public string UserName { get { return txtUserName.Text; } }

		public string Password { get { return txtPassword.Text; } }

		private void InitializeComponent()
		{
			txtAddress = new TextBox { Location = new Point(120, 60), Size = new Size(268, 22), Name = "txtAddress" };
			txtUserName = new TextBox { Location = new Point(120, 90), Size = new Size(268, 22), Name = "txtUserName" };
			txtPassword = new TextBox { Location = new Point(120, 120), Size = new Size(268, 22), Name = "txtPassword", UseSystemPasswordChar = true };
			butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(232, 156), Size = new Size(75, 26), Enabled = false };
			Button butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(313, 156), Size = new Size(75, 26) };
			Controls.AddRange(new Control[] {
				new Label { Text = "Enter the address of the vCenter Server that manages the host and an account with rights to clone virtual machines.", Location = new Point(12, 12), Size = new Size(376, 40) },
				new Label { Text = "vCenter address:", Location = new Point(12, 63), AutoSize = true }, txtAddress,
				new Label { Text = "User name:", Location = new Point(12, 93), AutoSize = true }, txtUserName,
				new Label { Text = "Password:", Location = new Point(12, 123), AutoSize = true }, txtPassword, butOK, butCancel });
			AcceptButton = butOK;
			CancelButton = butCancel;
			ClientSize = new Size(400, 194);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			Text = "vCenter Server credentials";
		}
	}
}
