using System;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Wizard;

namespace LorreTro.Migration.EasyConvertor
{
	internal static class Program
	{
		/// <summary>
		/// Opens the wizard on the platform choice over a new migration context. The window runs
		/// modeless, so Cancel asks before it closes.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Application.Run(CreateWizard());
		}

		internal static ESXToHyperVSimpleWizard CreateWizard()
		{
			MigrationContext context = new MigrationContext();
			return new ESXToHyperVSimpleWizard(WizardFactory.GetWizardDefinition(WizardType.SelectPlatform, context));
		}
	}
}
