/*
 * Builds the last page of the multi-VM conversion wizard, a read-only review of each VM's settings
 * before the user finishes. When the page is activated it resets StartVmsAfterMigration to one
 * false per source VM, fills each target configuration's UseNetwork, and binds the source VM names
 * to the review combo box. Choosing an entry in the combo box rebuilds the Setting/Value list for
 * that index. Both the activation and the selection handler return early unless the wizard context
 * has target configurations, a target session and an engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    internal sealed partial class Summary : WizardPage
    {
        public Summary()
            : base()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardSummaryHeader;

            lPrompt.Text = MultipleResource.ConvertWizardSummaryPrompt;
            lSelectedSettingsSummary.Text = MultipleResource.ConvertWizardSummarySettings;
            lNote.Text = MultipleResource.ConvertWizardSummaryNote;

            // Created after InitializeComponent so that lvSettings already exists when the header
            // helper attaches to it.
            header = new ListViewHeader(lvSettings, new int[] { 2, 3 },
                 new string[] { MultipleResource.SettingHeader, MultipleResource.ValueHeader });
            header.InitializeListViewHeader();

            cbxSelectForReview.SelectedIndexChanged += new EventHandler(cbxSelectForReview_SelectedIndexChanged);
        }

        public V2VWizard Wizard { get { return base.Wizard as V2VWizard; } }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // InitializeComponent sets Size before the constructor assigns header, so this can run
            // while header is still null.
            if (header != null)
            {
                header.AdjustColumnWidths();
            }
        }

        protected override void OnPageActivated()
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            if (context == null || context.TargetVmsConfiguration == null ||
                context.TargetSession == null || context.Engine == null)
            {
                return;
            }

            // Paints the wizard before the wait cursor is set and the per-VM loop runs.
            Wizard.Update();

            Cursor savedCursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // Clearing first and then adding one false per VM keeps this list index-aligned
                // with SourceVms, even when the page is activated again after going back.
                if (context.StartVmsAfterMigration.Count > 0)
                    context.StartVmsAfterMigration.Clear();

                string[] sourceVmNameArray = new string[context.SourceVms.Count];

                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    sourceVmNameArray[i] = context.SourceVms[i].Name;

                    context.StartVmsAfterMigration.Add(false);

                    // Relies on TargetVmsConfiguration having an entry at every SourceVms index.
                    context.TargetVmsConfiguration[i].UseNetwork = GetVirtualNetworks(context, i);
                }

                cbxSelectForReview.DataSource = sourceVmNameArray;
            }
            finally
            {
                // Restored in finally so the wait cursor does not remain if the loop throws.
                Wizard.Cursor = savedCursor;
            }

            Wizard.SetCanFinish(true);
        }

        protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void cbxSelectForReview_SelectedIndexChanged(object sender, EventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            if (context == null || context.TargetVmsConfiguration == null ||
                context.TargetSession == null || context.Engine == null)
            {
                return;
            }

            int selected = cbxSelectForReview.SelectedIndex;

            // BeginUpdate/EndUpdate keep the list from redrawing after each of the four rows.
            lvSettings.BeginUpdate();
            try
            {
                lvSettings.Items.Clear();
                AddSetting(MultipleResource.SourceSettingName, GetSourceVmName(context, selected));
                AddSetting(MultipleResource.NewVmSettingName, context.TargetVmsConfiguration[selected].Name);
                AddSetting(MultipleResource.S3BucketSettingName, context.TargetVmsConfiguration[selected].S3Bucket);
                AddSetting(MultipleResource.EC2InstanceTypeSettingName, context.TargetVmsConfiguration[selected].EC2InstanceType.ToString());
            }
            finally
            {
                lvSettings.EndUpdate();
                // Column widths are recomputed after the rows change, because they depend on the
                // new content.
                header.AdjustColumnWidths();
            }
        }

        private void AddSetting(string settingName, string value)
        {
            // Rows with an empty setting name are skipped; a null value is shown as an empty cell.
            if (string.IsNullOrEmpty(settingName))
                return;

            lvSettings.Items.Add(new ListViewItem(
                new ListViewItem.ListViewSubItem[]
                {
                    new ListViewItem.ListViewSubItem(null, settingName), 
                    new ListViewItem.ListViewSubItem(null, value ?? String.Empty),
                }, 0));
        }

        private static string GetSourceVmName(MigrationContext context, int selected)
        {
            // Returning null here makes the Source row show an empty value.
            if (context == null || context.SourceVms == null || context.ESXSourceHost == null)
                return null;

            return string.Format(MultipleResource.SourceVmFormat, context.SourceVms[selected].Name, context.ESXSourceHost);
        }

        private static string GetVirtualNetworks(MigrationContext context, int selected)
        {
            if (context == null || context.TargetVirtualNetworks == null)
                return null;

            // The Amazon pages choose no target networks: the machine keeps the "True" or "False"
            // that AmazonConfiguration stored and reads back.
            if (selected >= context.TargetVirtualNetworks.Count)
                return context.TargetVmsConfiguration[selected].UseNetwork;

            string strTargetVirtualNetworks = string.Empty;
            // With networks named A and B this builds "A,B,"; the trailing comma is removed below.
            foreach (VirtualNetwork network in context.TargetVirtualNetworks[selected])
                strTargetVirtualNetworks += network.Name + ",";

            // No comma means the list for this VM was empty, which is shown as "any".
            if (!strTargetVirtualNetworks.Contains(","))
            {
                return "any";
            }

            // Remove cuts everything from the last comma to the end, so "A,B," becomes "A,B".
            return strTargetVirtualNetworks.Remove(strTargetVirtualNetworks.LastIndexOf(","));
        }
    }
}
