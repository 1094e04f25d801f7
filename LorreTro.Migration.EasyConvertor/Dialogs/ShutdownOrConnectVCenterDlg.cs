using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// Asks how running source machines are converted: shut down first, or cloned through a
	/// vCenter Server while they keep running.
	/// </summary>
	public class ShutdownOrConnectVCenterDlg : Form
	{
		public enum ResultEnum
		{
			ConnectvCenter,
			Shutdown,
			Cancel
		}

		public ShutdownOrConnectVCenterDlg()
		{
			Result = ResultEnum.Cancel;
			Button butShutdown = new Button { Text = "Shut down", Name = "butShutdown", Location = new Point(12, 76), Size = new Size(120, 28) };
			Button butConnect = new Button { Text = "Connect vCenter", Name = "butConnect", Location = new Point(138, 76), Size = new Size(130, 28) };
			Button butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(313, 76), Size = new Size(75, 28) };
			butShutdown.Click += (sender, e) => Close(ResultEnum.Shutdown);
			butConnect.Click += (sender, e) => Close(ResultEnum.ConnectvCenter);
			Controls.AddRange(new Control[] {
				new Label { Text = "Some selected virtual machines are running. Shut them down before conversion, or connect to the vCenter Server to convert clones of them while they keep running.", Location = new Point(12, 12), Size = new Size(376, 56) },
				butShutdown, butConnect, butCancel });
			CancelButton = butCancel;
			ClientSize = new Size(400, 116);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			Text = "Running virtual machines";
		}

		/// <summary>
		/// The user's choice; Cancel when the dialog was closed without one.
		/// </summary>
		public ResultEnum Result { get; private set; }

		private void Close(ResultEnum result)
		{
			Result = result;
			DialogResult = DialogResult.OK;
		}
	}
}
