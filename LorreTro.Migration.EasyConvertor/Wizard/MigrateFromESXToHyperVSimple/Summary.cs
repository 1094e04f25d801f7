/*
 * Shows the last wizard page, which lists the migration settings held in the shared wizard context
 * as setting/value rows and lets the user choose whether the new virtual machine starts after
 * deployment. Each activation rebuilds the list from the context and the target host's
 * configuration, then enables Finish from the row count. Leaving the page writes the checkbox and
 * the joined network names back into the context, so earlier pages must already have filled the
 * target configuration, session and engine.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using Resource = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	sealed partial class Summary : WizardPage
	{
		private ListViewHeader header;

		public Summary()
		{
			InitializeComponent();

			StepName = Resource.ConvertWizardSummaryHeader;

			lPrompt.Text = Resource.ConvertWizardSummaryPrompt;
			lSelectedSettingsSummary.Text = Resource.ConvertWizardSummarySettings;
			cbxStartAfterDeploying.Text = Resource.ConvertWizardSummaryStartAfterDeploying;
			lNote.Text = Resource.ConvertWizardSummaryNote;

			// The header is built after InitializeComponent because it needs lvSettings, and it is
			// reused on resize and after each rebuild to refit the columns.
			header = new ListViewHeader(lvSettings, new[] { 2, 3 }, new[] { Resource.SettingHeader, Resource.ValueHeader });
			header.InitializeListViewHeader();
		}

		public ESXToHyperVSimpleWizard Wizard { get { return base.Wizard as ESXToHyperVSimpleWizard; } }

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			// InitializeComponent sets Size, which raises this handler before header is assigned,
			// so the null check keeps construction from failing.
			if (header != null)
			{
				header.AdjustColumnWidths();
			}
		}

		protected override void OnPageActivated()
		{
			var context = Wizard == null ? null : Wizard.Context;
			// An incomplete context leaves the list and the Finish state exactly as they were.
			if (context == null || context.TargetVmConfiguration == null || context.TargetSession == null || context.Engine == null)
			{
				return;
			}

			InitializeSettingsList(context);

			// Finish is enabled only once the settings list has been built from a complete
			// context; it stays empty when the target host gives no configuration.
			Wizard.SetCanFinish(lvSettings.Items.Count > 0);
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			var context = Wizard == null ? null : Wizard.Context;
			if (context == null)
			{
				e.Cancel = isCancelable;
				return;
			}

			context.StartVmAfterMigration = cbxStartAfterDeploying.Checked;
			// The network string is recomputed here rather than read from the list, so UseNetwork
			// gets null when the context has no network collection, while the list showed an empty
			// value for it.
			context.TargetVmConfiguration.UseNetwork = GetVirtualNetworks(context);
		}

		private void InitializeSettingsList(MigrationContext context)
		{
			// BeginUpdate and EndUpdate sit in try/finally so drawing resumes and the columns are
			// refitted even on the early return below or when the engine call throws.
			lvSettings.BeginUpdate();
			try
			{
				lvSettings.Items.Clear();

				ManagedEntity hostConfiguration = context.Engine.GetHostConfiguration(context.TargetSession);
				if (hostConfiguration == null)
				{
					return;
				}

				AddSetting(Resource.SourceSettingName, GetSourceVmName(context));
				AddSetting(Resource.NewVmSettingName, context.TargetVmConfiguration.Name);
				AddSetting(Resource.TargetHostSettingName, hostConfiguration.Name);
				AddSetting(Resource.TargetVmPathSettingName, context.TargetVmConfiguration.Location);
				AddSetting(Resource.TargetVhdPathSettingName, context.TargetVHDPath);
				AddSetting("Use Network(s)", GetVirtualNetworks(context));
				AddSetting(Resource.LocalTempPath, context.TempPath);
			}
			finally
			{
				lvSettings.EndUpdate();

				header.AdjustColumnWidths();
			}
		}

		private void AddSetting(string settingName, string value)
		{
			// Rows with an empty name are skipped, and a null value is shown as empty text so
			// every row has both columns.
			if (String.IsNullOrEmpty(settingName))
			{
				return;
			}

			lvSettings.Items.Add(new ListViewItem(new[] {
				new ListViewItem.ListViewSubItem(null, settingName),
				new ListViewItem.ListViewSubItem(null, value ?? String.Empty)
			}, 0));
		}

		private static string GetSourceVmName(MigrationContext context)
		{
			if (context == null || context.SourceVm == null || context.ESXSourceHost == null)
			{
				return null;
			}

			return String.Format(Resource.SourceVmFormat, context.SourceVm.Name, context.ESXSourceHost);
		}

		private static string GetVirtualNetworks(MigrationContext context)
		{
			if(context == null || context.VirtualNetworks == null)
			{
				return null;
			}

			string result = "";
			foreach (var item in context.VirtualNetworks)
			{
				result += item.Name + ",";
			}

			if (!result.Contains(","))
			{
				return "any";
			}

			// Names are joined with a trailing comma that is then cut off: networks "LAN" and
			// "DMZ" give "LAN,DMZ," and then "LAN,DMZ"; an empty collection leaves "" with no
			// comma and is reported as "any".
			return result.Remove(result.LastIndexOf(","));
		}
	}
}
