using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
	/// <summary>
	/// The first page: the user picks a migration, and the same window goes on with that
	/// migration's pages behind this one.
	/// </summary>
	internal sealed class SelectPlatform : WizardPage
	{
		private static readonly WizardType[] migrations = {
			WizardType.MigrateFromESXToHyperVSimple, WizardType.MigrateFromESXToHyperVMultiple,
			WizardType.MigrateFromESXToAws, WizardType.MigrateFromHyperVToAws,
			WizardType.MigrateFromESXToAzure, WizardType.MigrateFromHyperVToAzure };

		private static readonly string[] migrationNames = {
			"VMware ESX(i) to Hyper-V: one virtual machine", "VMware ESX(i) to Hyper-V: several virtual machines",
			"VMware ESX(i) to Amazon Web Services", "Hyper-V to Amazon Web Services",
			"VMware ESX(i) to " + MultipleResource.ConvertWizardAzureHeader, "Hyper-V to " + MultipleResource.ConvertWizardAzureHeader };

		private Label lPrompt;
		private RadioButton[] rbMigrations;

		// The migration whose pages follow this one; SelectPlatform while none.
		private WizardType current = WizardType.SelectPlatform;

		public SelectPlatform()
		{
			InitializeComponent();

			StepName = MultipleResource.ConvertWizardSelectePlatformHeader;
			lPrompt.Text = MultipleResource.ConvertWizardSelectePlatformPrompt;
		}

		/// <summary>
		/// The chosen migration, or SelectPlatform while none is chosen.
		/// </summary>
		public WizardType Selected
		{
			get
			{
				for (int i = 0; i < rbMigrations.Length; i++)
					if (rbMigrations[i].Checked)
						return migrations[i];
				return WizardType.SelectPlatform;
			}
			set
			{
				for (int i = 0; i < rbMigrations.Length; i++)
					rbMigrations[i].Checked = migrations[i] == value;
			}
		}

		protected override void OnPageActivated()
		{
			base.OnPageActivated();
			OnSelectionChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Next comes here first: a new choice puts that migration's pages behind this one, so Next
		/// goes on into them.
		/// </summary>
		protected override void OnPagePrepared()
		{
			base.OnPagePrepared();

			WizardType selected = Selected;
			if (Wizard == null || selected == WizardType.SelectPlatform || selected == current)
				return;

			WizardDefinition previous = Wizard.Definition;
			WizardDefinition definition = WizardFactory.GetWizardDefinition(selected, previous.Context);
			WizardPage[] steps = new WizardPage[definition.Steps.Length + 1];
			steps[0] = this;
			definition.Steps.CopyTo(steps, 1);
			definition.Steps = steps;

			current = selected;
			Wizard.ChangeDefinition(definition);

			foreach (WizardPage page in previous.Steps)
				if (page != null && page != this)
					page.Dispose();
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			base.OnNextPage(isCancelable, e);
			if (Selected == WizardType.SelectPlatform)
				e.Cancel = isCancelable;
		}

		private void OnSelectionChanged(object sender, EventArgs e)
		{
			if (Wizard == null)
				return;

			// The wizard turns Next off on its last page; this page has pages behind it once chosen.
			Wizard.SetCanContinue(Selected != WizardType.SelectPlatform, false);
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			lPrompt = new Label();
			lPrompt.Font = new Font("Microsoft Sans Serif", 10.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			lPrompt.ForeColor = SystemColors.HotTrack;
			lPrompt.Location = new Point(20, 20);
			lPrompt.Name = "lPrompt";
			lPrompt.Size = new Size(503, 60);
			lPrompt.TabIndex = 0;
			Controls.Add(lPrompt);

			rbMigrations = new RadioButton[migrations.Length];
			for (int i = 0; i < migrations.Length; i++)
			{
				RadioButton rb = new RadioButton();
				rb.AutoSize = true;
				rb.Location = new Point(40, 95 + i * 38);
				rb.Name = "rb" + migrations[i];
				rb.TabIndex = i + 1;
				rb.Text = migrationNames[i];
				rb.UseVisualStyleBackColor = true;
				rb.CheckedChanged += OnSelectionChanged;
				rbMigrations[i] = rb;
				Controls.Add(rb);
			}

			AutoScaleDimensions = new SizeF(120F, 120F);
			AutoScaleMode = AutoScaleMode.Dpi;
			Margin = new Padding(0);
			Name = "SelectPlatform";
			Size = new Size(578, 423);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
