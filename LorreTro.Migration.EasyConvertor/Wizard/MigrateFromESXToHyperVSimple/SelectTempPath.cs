/*
 * Lets the user choose a local folder, defaulting to a "V2V" folder under the system temp path.
 * Next is enabled whenever the path text is non-empty. On activation the page shows the space the
 * target VM configuration needs. On Next it creates the folder and only then stores the path in
 * the migration context.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	/// <summary>
	/// Page for the local folder where the source disks are downloaded before conversion.
	/// </summary>
	internal sealed class SelectTempPath : WizardPage
	{
		private Label lNeededFreeSpace;
		private TextBox txtSelectedPath;
		private Button btnChangePath;
		private FolderBrowserDialog fbdSelectTempFolder;

		public SelectTempPath()
		{
			InitializeComponent();

			StepName = MultipleResource.ConvertWizardSelectTempDiskHeader;
			fbdSelectTempFolder.Description = MultipleResource.ConvertWizardSelectTempDiskSelectFolder;
			txtSelectedPath.Text = Path.Combine(Path.GetTempPath(), "V2V");
			txtSelectedPath.TextChanged += (sender, e) => AdjustCanContinue();
			btnChangePath.Click += OnChangePathClick;
		}

		public ESXToHyperVSimpleWizard Wizard
		{
			get { return base.Wizard as ESXToHyperVSimpleWizard; }
		}

		/// <summary>
		/// Shows how much room the machine's disks take.
		/// </summary>
		protected override void OnPageActivated()
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			// Without a context or target configuration the label and the continue state are left
			// as they were.
			if (context == null || context.TargetVmConfiguration == null)
				return;

			// The total is multiplied by 1024 and shown with thousands separators before the MB
			// label; for example, 2 gives "(2,048 MB)".
			lNeededFreeSpace.Text = String.Format("{0} ({1:n0} MB)", MultipleResource.ConvertWizardSelectTempDiskNeedFreeSpace,
				context.TargetVmConfiguration.GetTotalSize() * 1024);
			AdjustCanContinue();
		}

		/// <summary>
		/// The folder is made if it is missing; a folder that can't be made keeps the user here.
		/// </summary>
		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null || txtSelectedPath.TextLength == 0)
			{
				e.Cancel = isCancelable;
				return;
			}

			try
			{
				// An existing folder is accepted as is, and missing parent folders are created
				// too.
				Directory.CreateDirectory(txtSelectedPath.Text);
			}
			catch (Exception ex)
			{
				ExceptionPolicy.HandleException(ex);
				ShowMessage(ex.Message);
				// The exception text is shown, but the page is kept only when the move is
				// cancelable.
				e.Cancel = isCancelable;
				return;
			}

			// Set only after the folder exists, so later steps get a path that was created.
			context.TempPath = txtSelectedPath.Text;
		}

		private void AdjustCanContinue()
		{
			if (Wizard != null)
				Wizard.SetCanContinue(txtSelectedPath.TextLength > 0, false);
		}

		private void OnChangePathClick(object sender, EventArgs e)
		{
			// The folder browser opens at the path currently typed.
			fbdSelectTempFolder.SelectedPath = txtSelectedPath.Text;
			if (fbdSelectTempFolder.ShowDialog(this) == DialogResult.OK)
				txtSelectedPath.Text = fbdSelectTempFolder.SelectedPath;
		}

		private void InitializeComponent()
		{
			Font font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
			lNeededFreeSpace = new Label { Location = new Point(-3, 115), Size = new Size(443, 70), Font = font };
			txtSelectedPath = new TextBox { Location = new Point(0, 240), Size = new Size(380, 27), Name = "txtSelectedPath" };
			btnChangePath = new Button { Text = "Change...", Location = new Point(386, 239), Size = new Size(94, 29) };
			fbdSelectTempFolder = new FolderBrowserDialog();
			Controls.AddRange(new Control[] {
				new Label { Text = "Temporary Path", Location = new Point(-6, 30), Size = new Size(413, 37), Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel) },
				new Label { Text = MultipleResource.ConvertWizardSelectTempDiskPrompt, Location = new Point(-3, 65), Size = new Size(483, 40), Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel) },
				lNeededFreeSpace,
				new Label { Text = MultipleResource.ConvertWizardSelectTempDiskSelectedPath, Location = new Point(-2, 215), AutoSize = true, Font = font },
				txtSelectedPath, btnChangePath });
			BackColor = Color.White;
			Margin = new Padding(0);
			Name = "SelectTempPath";
			Size = new Size(480, 456);
		}
	}
}
