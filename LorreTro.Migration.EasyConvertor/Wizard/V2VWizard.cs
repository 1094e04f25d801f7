using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
	/// <summary>
	/// The migration wizard: a <see cref="Wizard"/> whose definition carries a <see cref="MigrationContext"/>.
	/// </summary>
	public class V2VWizard : Wizard
	{
		public V2VWizard(WizardDefinition definition)
			: base(definition)
		{
			// The pages are larger than the designer's page area: it takes the room up to the banner
			// and the buttons.
			pWizardPage.Size = new Size(pb.Left - pWizardPage.Left, pNavigation.Top - pWizardPage.Top);
		}

		/// <summary>
		/// Read from the definition, because the first page is activated inside the base constructor.
		/// </summary>
		public MigrationContext Context
		{
			get { return Definition == null ? null : Definition.Context as MigrationContext; }
		}

		/// <summary>
		/// Shows a status text over the page area and paints it at once, for work done on the UI thread.
		/// </summary>
		public Control ShowBackgroundMessage(string message)
		{
			Label label = new Label();
			label.Text = message;
			label.Image = MultipleResource.large_loading;
			label.ImageAlign = ContentAlignment.MiddleLeft;
			label.TextAlign = ContentAlignment.MiddleCenter;
			label.BorderStyle = BorderStyle.FixedSingle;
			label.BackColor = SystemColors.Window;
			label.Size = new Size(260, 60);
			label.Location = new Point(pWizardPage.Left + (pWizardPage.Width - label.Width) / 2,
				pWizardPage.Top + (pWizardPage.Height - label.Height) / 2);

			Controls.Add(label);
			label.BringToFront();
			label.Update();
			return label;
		}

		public void HideBackgroundMessage(Control message)
		{
			if (message == null)
				return;

			Controls.Remove(message);
			message.Dispose();
		}
	}

	/// <summary>
	/// The window the program opens: it hosts the ESX to Hyper-V pages for one machine and, as a
	/// <see cref="V2VWizard"/>, every other flow.
	/// </summary>
	public class ESXToHyperVSimpleWizard : V2VWizard
	{
		public ESXToHyperVSimpleWizard(WizardDefinition definition)
			: base(definition)
		{
		}

		/// <summary>
		/// Centres the dialog over the page area, in screen coordinates.
		/// </summary>
		public Point GetBackgroundMessageLocation(BackgroundHyperVActionDlg background)
		{
			return PointToScreen(new Point(
				pWizardPage.Left + (pWizardPage.Width - background.Width) / 2,
				pWizardPage.Top + (pWizardPage.Height - background.Height) / 2));
		}
	}
}
