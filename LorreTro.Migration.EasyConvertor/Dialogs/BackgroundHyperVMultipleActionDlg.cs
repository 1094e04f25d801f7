using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using BackgroundJob = LorreTro.Migration.HyperV.BackgroundJob;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// Runs one action on a background worker while it shows the action's status and progress.
	/// ShowDialog gives OK when the action returned true, No when it returned false or threw
	/// (see <see cref="Errors"/>), Cancel when the user cancelled it.
	/// </summary>
	public class BackgroundHyperVMultipleActionDlg : Form
	{
		private Label lStatus;
		private ProgressBar progress;
		private Button butCancel;
		private BackgroundWorker worker;

		private HyperVMultipleActionDelegate action;
		private object context;
		private int index;
		private bool cancelled;
		private bool running;

		public BackgroundHyperVMultipleActionDlg()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The failure of the last run: the exception's message, empty when the action returned false.
		/// </summary>
		public string Errors { get; private set; }

		public void SetAction(HyperVMultipleActionDelegate action, object context, int index, string statusText)
		{
			if (action == null)
				ExceptionPolicy.RaiseException(new ArgumentNullException("action"));

			this.action = action;
			this.context = context;
			this.index = index;
			lStatus.Text = statusText;
		}

		/// <summary>
		/// Called on the worker thread when the action throws, before the dialog closes.
		/// </summary>
		protected virtual void OnActionFailed(Exception error)
		{
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			Errors = String.Empty;
			IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
			if (tracker != null)
			{
				tracker.Worker = worker;
				tracker.BackgroundJob = new BackgroundJob();
				tracker.BackgroundJob.Worker = worker;
			}
			butCancel.Enabled = tracker != null && tracker.CanCancel;
			running = true;
			worker.RunWorkerAsync();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The dialog stays until the action has ended.
			if (running)
				e.Cancel = true;
			base.OnFormClosing(e);
		}

		private void OnDoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				e.Result = action(context, index);
			}
			catch (Exception exc)
			{
				OnActionFailed(exc);
				throw;
			}
		}

		private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			progress.Style = ProgressBarStyle.Blocks;
			progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, e.ProgressPercentage));
			string status = e.UserState as string;
			if (!String.IsNullOrEmpty(status))
				lStatus.Text = status;
		}

		private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			running = false;
			if (cancelled)
				DialogResult = DialogResult.Cancel;
			else if (e.Error != null)
			{
				Errors = e.Error.Message;
				DialogResult = DialogResult.No;
			}
			else
				DialogResult = (bool)e.Result ? DialogResult.OK : DialogResult.No;
		}

		private void OnCancel(object sender, EventArgs e)
		{
			IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
			if (tracker == null || !tracker.CanCancel)
				return;

			cancelled = true;
			butCancel.Enabled = false;
			tracker.CancelAsynch();
		}

		private void InitializeComponent()
		{
			lStatus = new Label { Location = new Point(12, 12), Size = new Size(336, 36), Name = "lStatus" };
			progress = new ProgressBar { Location = new Point(12, 52), Size = new Size(336, 18), Style = ProgressBarStyle.Marquee, Name = "progress" };
			butCancel = new Button { Text = "Cancel", Location = new Point(273, 80), Size = new Size(75, 26), Name = "butCancel" };
			butCancel.Click += OnCancel;
			Controls.AddRange(new Control[] { lStatus, progress, butCancel });

			worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			worker.DoWork += OnDoWork;
			worker.ProgressChanged += OnProgressChanged;
			worker.RunWorkerCompleted += OnRunWorkerCompleted;

			ClientSize = new Size(360, 116);
			ControlBox = false;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Please wait";
		}
	}
}
