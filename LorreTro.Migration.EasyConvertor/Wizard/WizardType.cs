using System;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
	/// <summary>
	/// The wizards WizardFactory builds: the platform choice and the six migrations.
	/// </summary>
	public enum WizardType
	{
		SelectPlatform,
		MigrateFromESXToHyperVSimple,
		MigrateFromESXToHyperVMultiple,
		MigrateFromHyperVToAws,
		MigrateFromESXToAws,
		MigrateFromHyperVToAzure,
		MigrateFromESXToAzure
	}

	/// <summary>
	/// Runs once the steps of a definition are shown.
	/// </summary>
	public delegate void Initializer(Wizard wizard);

	/// <summary>
	/// Runs on Finish; true closes the wizard, result becomes Wizard.Result.
	/// </summary>
	public delegate bool Completer(Wizard wizard, out object result);

	public interface IContextSelector
	{
		Guid SelectionContextId { get; }
	}
}
