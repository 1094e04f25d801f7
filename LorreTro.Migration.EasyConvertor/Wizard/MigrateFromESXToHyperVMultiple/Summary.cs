/*
 * Builds a per-VM review screen from the shared migration context when the page is activated. On
 * activation it gives each source VM one start-after-migration flag set to false, fills each
 * target configuration's network list, and binds the source VM names to a drop-down. Picking an
 * entry refills a two-column settings list for that VM and sets the checkbox from its flag.
 * Toggling the checkbox writes back into the same flag list. SourceVms, TargetVmsConfiguration,
 * TargetVHDPaths, TargetVirtualNetworks and StartVmsAfterMigration are all read at the same index,
 * so their entries have to line up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
    internal sealed class Summary : WizardPage
    {
        private Label lSelectedSettingsSummary;
        private ListView lvSettings;
        private CheckBox cbxStartAfterDeploying;
        private Label lNote;
        private Label lPrompt;
        private ListViewHeader header;
        private Label lSelectForReview;
        private Label label1;
        private ComboBox cbxSelectForReview;

        public Summary()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardSummaryHeader;

            lPrompt.Text = MultipleResource.ConvertWizardSummaryPrompt;
            lSelectedSettingsSummary.Text = MultipleResource.ConvertWizardSummarySettings;
            cbxStartAfterDeploying.Text = MultipleResource.ConvertWizardSummaryStartAfterDeploying;
            lNote.Text = MultipleResource.ConvertWizardSummaryNote;
            // The header wraps lvSettings, so it can only be built after InitializeComponent has
            // created the list view.
            header = new ListViewHeader(lvSettings, new[] { 2, 3 }, new[] { MultipleResource.SettingHeader, MultipleResource.ValueHeader });
            header.InitializeListViewHeader();

            cbxSelectForReview.SelectedIndexChanged += cbxSelectForReview_SelectedIndexChanged;
            cbxStartAfterDeploying.CheckedChanged += cbxStartAfterDeploying_CheckedChanged;
        }

        public V2VWizard Wizard
        {
            // Yields null when the hosting wizard is not a V2VWizard, which is why every handler
            // checks for null first.
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // InitializeComponent sets Size, which raises this before the constructor has assigned
            // header, so the null check is needed.
            if (header != null)
                header.AdjustColumnWidths();
        }

        protected override void OnPageActivated()
        {
            var context = Wizard == null ? null : Wizard.Context;

            // If any part of the context is missing, the page returns without enabling Finish.
            if (context == null || context.TargetVmsConfiguration == null || context.TargetSession == null || context.Engine == null)
                return;

            Wizard.Update();

            Cursor cs = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // Re-activating the page discards earlier choices, so the flag list ends with
                // exactly one false entry per source VM.
                if (context.StartVmsAfterMigration.Count > 0)
                    context.StartVmsAfterMigration.Clear();
                var vmNames = new string[context.SourceVms.Count];
                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    vmNames[i] = context.SourceVms[i].Name;
                    context.StartVmsAfterMigration.Add(false);
                    // Stores the comma-joined network names, or "any", into the target
                    // configuration for that VM.
                    context.TargetVmsConfiguration[i].UseNetwork = GetVirtualNetworks(context, i);
                }
                // Binding a non-empty array selects index 0 and raises SelectedIndexChanged, which
                // reads StartVmsAfterMigration, so the flags must be added before this line.
                cbxSelectForReview.DataSource = vmNames;
            }
            finally
            {
                Wizard.Cursor = cs;
            }

            Wizard.SetCanFinish(true);
        }


        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
           
        }

        #region Event handlers

        private void cbxStartAfterDeploying_CheckedChanged(object sender, EventArgs e)
        {
            var context = Wizard == null ? null : Wizard.Context;

            if (context == null)
                return;

            // The combo's SelectedIndex is used directly as the position in the flag list.
            context.StartVmsAfterMigration[cbxSelectForReview.SelectedIndex] = cbxStartAfterDeploying.Checked;
        }

        
        private void cbxSelectForReview_SelectedIndexChanged(object sender, EventArgs e)
        {
            var context = Wizard == null ? null : Wizard.Context;

            if (context == null || context.TargetVmsConfiguration == null || context.TargetSession == null || context.Engine == null)
                return;

            int selected = cbxSelectForReview.SelectedIndex;
            // Setting Checked raises CheckedChanged, which writes the same value back to the same
            // index.
            cbxStartAfterDeploying.Checked = context.StartVmsAfterMigration[selected];

            lvSettings.BeginUpdate();
            try
            {
                lvSettings.Items.Clear();

                // The host is fetched again on every selection change; if it is null the list
                // stays empty, and the finally block still ends the update.
                ManagedEntity targetHost = context.Engine.GetHostConfiguration(context.TargetSession);

                if (targetHost == null)
                    return;

                AddSetting(MultipleResource.SourceSettingName, GetSourceVmName(context, selected));
                AddSetting(MultipleResource.NewVmSettingName,
                    context.TargetVmsConfiguration[selected].Name);
                AddSetting(MultipleResource.TargetHostSettingName, targetHost.Name);
                AddSetting(MultipleResource.TargetVmPathSettingName,
                    context.TargetVmsConfiguration[selected].Location);
                AddSetting(MultipleResource.TargetVhdPathSettingName, context.TargetVHDPaths[selected]);
                // The network string is recomputed here rather than read back from UseNetwork.
                AddSetting("Use Network(s)", GetVirtualNetworks(context, selected));
                AddSetting(MultipleResource.LocalTempPath, context.TempPath);
            }
            finally
            {
                lvSettings.EndUpdate();
                header.AdjustColumnWidths();
            }
        }
        #endregion

        private void AddSetting(string settingName, string value)
        {
            // Rows with an empty name are skipped, and a null value is shown as an empty cell.
            if (string.IsNullOrEmpty(settingName))
                return;

            lvSettings.Items.Add(new ListViewItem(new[]
                                                      {
                                                          new ListViewItem.ListViewSubItem(null, settingName),
                                                          new ListViewItem.ListViewSubItem(null, value ?? string.Empty)
                                                          
                                                      }, 0));
        }

        private static string GetSourceVmName(MigrationContext context, int selected )
        {
            if (context == null || context.SourceVms == null || context.ESXSourceHost == null)
                return null;

            // The resource format receives the VM name first and the ESX source host second.
            return string.Format(MultipleResource.SourceVmFormat, context.SourceVms[selected].Name,
                context.ESXSourceHost);
        }

        private static string GetVirtualNetworks(MigrationContext context, int selected )
        {
            if (context == null || context.TargetVirtualNetworks == null)
                return null;
            // With networks A and B the loop builds "A,B,", and the trailing comma is removed to
            // give "A,B".
            string vns=""; 
            foreach (VirtualNetwork v in context.TargetVirtualNetworks[selected])
            { vns= vns + v.Name + ","; }
            // No comma means the loop added no names, so an empty network set is reported as
            // "any".
            if (!vns.Contains(","))
                return "any";
            else return vns.Remove(vns.LastIndexOf(","));


        }

        /// <summary>
        /// The constructor replaces these hard-coded texts with resource strings, except for label1
        /// and lSelectForReview, which keep the texts set here.
        /// </summary>
        private void InitializeComponent()
        {
            lSelectedSettingsSummary = new Label();
            lvSettings = new ListView();
            lPrompt = new Label();
            cbxStartAfterDeploying = new CheckBox();
            lNote = new Label();
            lSelectForReview = new Label();
            cbxSelectForReview = new ComboBox();
            label1 = new Label();
            SuspendLayout();

            lSelectedSettingsSummary.AutoSize = true;
            lSelectedSettingsSummary.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel, 0);
            lSelectedSettingsSummary.Location = new Point(-2, 160);
            lSelectedSettingsSummary.Margin = new Padding(2, 0, 2, 0);
            lSelectedSettingsSummary.Name = "lSelectedSettingsSummary";
            lSelectedSettingsSummary.Size = new Size(174, 17);
            lSelectedSettingsSummary.TabIndex = 1;
            lSelectedSettingsSummary.Text = "Selected settings summary";

            lvSettings.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            lvSettings.FullRowSelect = true;
            lvSettings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvSettings.HideSelection = false;
            lvSettings.Location = new Point(0, 185);
            lvSettings.Margin = new Padding(2);
            lvSettings.Name = "lvSettings";
            lvSettings.Size = new Size(480, 180);
            lvSettings.TabIndex = 2;
            lvSettings.UseCompatibleStateImageBehavior = false;
            lvSettings.View = View.Details;

            lPrompt.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            lPrompt.ForeColor = Color.FromArgb(37, 37, 37);
            lPrompt.Location = new Point(-3, 65);
            lPrompt.Margin = new Padding(2, 0, 2, 0);
            lPrompt.Name = "lPrompt";
            lPrompt.Size = new Size(413, 45);
            lPrompt.TabIndex = 0;
            lPrompt.Text = "Please review and confirm settings and actions for the virtual machine conversion";

            cbxStartAfterDeploying.AutoSize = true;
            cbxStartAfterDeploying.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            cbxStartAfterDeploying.Location = new Point(0, 385);
            cbxStartAfterDeploying.Margin = new Padding(2);
            cbxStartAfterDeploying.Name = "cbxStartAfterDeploying";
            cbxStartAfterDeploying.Size = new Size(409, 21);
            cbxStartAfterDeploying.TabIndex = 3;
            cbxStartAfterDeploying.Text = "Start the virtual machine after deploying it on the destination host";
            cbxStartAfterDeploying.UseVisualStyleBackColor = true;

            lNote.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            lNote.Location = new Point(-2, 420);
            lNote.Margin = new Padding(2, 0, 2, 0);
            lNote.Name = "lNote";
            lNote.Size = new Size(460, 30);
            lNote.TabIndex = 4;
            lNote.Text = "Note: virtual machine will be shutdown on source host before the conversion.";

            lSelectForReview.AutoSize = true;
            lSelectForReview.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel, 0);
            lSelectForReview.Location = new Point(-2, 125);
            lSelectForReview.Margin = new Padding(2, 0, 2, 0);
            lSelectForReview.Name = "lSelectForReview";
            lSelectForReview.Size = new Size(114, 17);
            lSelectForReview.TabIndex = 24;
            lSelectForReview.Text = "Select for review:";

            cbxSelectForReview.BackColor = SystemColors.Window;
            cbxSelectForReview.DropDownStyle = ComboBoxStyle.DropDownList;
            cbxSelectForReview.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, 204);
            cbxSelectForReview.FormattingEnabled = true;
            cbxSelectForReview.Location = new Point(115, 120);
            cbxSelectForReview.Margin = new Padding(2);
            cbxSelectForReview.Name = "cbxSelectForReview";
            cbxSelectForReview.Size = new Size(365, 28);
            cbxSelectForReview.TabIndex = 23;

            label1.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, 0);
            label1.ForeColor = Color.FromArgb(37, 37, 37);
            label1.Location = new Point(-6, 30);
            label1.Margin = new Padding(0);
            label1.Name = "label1";
            label1.Size = new Size(413, 37);
            label1.TabIndex = 25;
            label1.Text = "Summary";

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            Controls.Add(label1);
            Controls.Add(lSelectForReview);
            Controls.Add(cbxSelectForReview);
            Controls.Add(lNote);
            Controls.Add(cbxStartAfterDeploying);
            Controls.Add(lSelectedSettingsSummary);
            Controls.Add(lvSettings);
            Controls.Add(lPrompt);
            Margin = new Padding(0);
            Name = "Summary";
            Size = new Size(480, 456);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
