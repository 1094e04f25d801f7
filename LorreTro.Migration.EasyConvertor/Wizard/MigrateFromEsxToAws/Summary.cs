/*
 * A wizard page that, when shown, prepares the migration context for conversion and lists the
 * source machines for review. On activation it rebuilds StartVmsAfterMigration with one false per
 * source machine, which the converter later reads by index. It also sets each target
 * configuration's UseNetwork, fills the review combo box with the source names and enables Finish.
 * Choosing an entry in the combo box clears the settings list, and the two-column header helper
 * resizes its columns whenever the page or the list changes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.EasyConvertor.Controls;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromEsxToAws
{
    internal sealed class Summary : WizardPage
    {
        private Label lSelectedSettingsSummary;
        private ListView lvSettings;
        private Label lNote;
        private Label lPrompt;
        private ListViewHeader header;
        private Label lSelectForReview;
        private Label label1;
        private ComboBox cbxSelectForReview;

        public Summary()
        {
            this.InitializeComponent();

            this.StepName = AssemblyResources.MultipleResource.ConvertWizardSummaryHeader;
            this.lPrompt.Text = AssemblyResources.MultipleResource.ConvertWizardSummaryPrompt;
            this.lSelectedSettingsSummary.Text = AssemblyResources.MultipleResource.ConvertWizardSummarySettings;
            this.lNote.Text = AssemblyResources.MultipleResource.ConvertWizardSummaryNote;

            // The header helper is bound to lvSettings with setting and value column titles, and
            // it must exist before any resize uses it.
            this.header = new ListViewHeader(this.lvSettings, new int[] { 2, 3 }, new string[] { AssemblyResources.MultipleResource.SettingHeader,
                                             AssemblyResources.MultipleResource.ValueHeader });
            this.header.InitializeListViewHeader();

            this.cbxSelectForReview.SelectedIndexChanged += new EventHandler(cbxSelectForReview_SelectedIndexChanged);
        }


        public V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }


        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The null check is needed because InitializeComponent sets the page Size, which
            // raises OnSizeChanged before the constructor assigns header.
            if (header != null)
            {
                header.AdjustColumnWidths();
            }
        }

        
        /// <summary>
        /// Returns without any change when the wizard, context, target list, target session or
        /// engine is missing.
        /// </summary>
        protected override void OnPageActivated()
        {
            MigrationContext context = this.Wizard == null ? null : Wizard.Context;
            if (context == null || context.TargetVmsConfiguration == null || context.TargetSession == null ||
               context.Engine == null)
            {
                return;
            }
            // Repaints the wizard before the wait-cursor work starts; the original cursor is
            // restored in finally even if filling fails.
            Wizard.Update();
            Cursor wizardCursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // Clearing first keeps one flag per machine when the page is activated again;
                // without it, each revisit would append more entries.
                if (context.StartVmsAfterMigration.Count > 0)
                {
                    context.StartVmsAfterMigration.Clear();
                }
                string[] names = new string[context.SourceVms.Count];
                // The loop runs over SourceVms but also indexes TargetVmsConfiguration, so the
                // target list needs at least as many entries as the source list.
                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    names[i] = context.SourceVms[i].Name;
                    context.StartVmsAfterMigration.Add(false);
                    context.TargetVmsConfiguration[i].UseNetwork = GetVirtualNetworks(context, i);
                }
                this.cbxSelectForReview.DataSource = names;
            }
            finally
            {
                Wizard.Cursor = wizardCursor;
            }
            Wizard.SetCanFinish(true);
        }


        /// <summary>
        /// Nothing is checked when leaving this page; the empty override never cancels the move.
        /// </summary>
        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Ignores the change while the context is incomplete; the list change is wrapped in
        /// BeginUpdate/EndUpdate, and the column widths are adjusted afterwards.
        /// </summary>
        private void cbxSelectForReview_SelectedIndexChanged(object sender, EventArgs e)
        {
            MigrationContext context = this.Wizard == null ? null : Wizard.Context;
            if (context == null || context.TargetVmsConfiguration == null || context.TargetSession == null ||
               context.Engine == null)
            {
                return;
            }
            int selected = cbxSelectForReview.SelectedIndex;
            lvSettings.BeginUpdate();
            try
            {
                lvSettings.Items.Clear();
            }
            finally
            {
                lvSettings.EndUpdate();
                header.AdjustColumnWidths();
            }
        }

        /// <summary>
        /// Skips rows with an empty name; a null value is shown as an empty string, and each row
        /// uses image index 0.
        /// </summary>
        private void AddSetting(string settingName, string value)
        {
            if (string.IsNullOrEmpty(settingName))
            {
                return;
            }
            lvSettings.Items.Add(new ListViewItem(new ListViewItem.ListViewSubItem[] { new ListViewItem.ListViewSubItem(null, settingName),
                                                                                       new ListViewItem.ListViewSubItem(null, value ?? string.Empty)}, 0));
        }
        /// <summary>
        /// Returns null when the context, source list or ESX host is missing; otherwise it formats
        /// the chosen machine's name together with the host. selected must be a valid index into
        /// SourceVms.
        /// </summary>
        static string GetSourceVmName(MigrationContext context, int selected)
        {
            if (context == null || context.SourceVms == null || context.ESXSourceHost == null)
            {
                return null;
            }
            return string.Format(AssemblyResources.MultipleResource.SourceVmFormat, context.SourceVms[selected].Name, context.ESXSourceHost);
        }
        /// <summary>
        /// Returns null when the context or its TargetVirtualNetworks is missing.
        /// </summary>
        static string GetVirtualNetworks(MigrationContext context, int selected)
        {
            if (context == null || context.TargetVirtualNetworks == null)
            {
                return null;
            }
            string networks = "";
            if (!networks.Contains(","))
            {
                return "any";
            }
            return networks.Remove(networks.LastIndexOf(","));
        }

        /// <summary>
        /// Creates the page's controls with fixed pixel positions and sizes, keeping layout
        /// suspended until all of them are added. AutoScaleMode Dpi, with a base of 96 DPI,
        /// rescales them on other display settings.
        /// </summary>
        private void InitializeComponent()
        {
            this.lSelectedSettingsSummary = new Label();
            this.lvSettings = new ListView();
            this.lPrompt = new Label();
            this.lNote = new Label();
            this.lSelectForReview = new Label();
            this.cbxSelectForReview = new ComboBox();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // lSelectedSettingsSummary
            // 
            this.lSelectedSettingsSummary.AutoSize = true;
            this.lSelectedSettingsSummary.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSelectedSettingsSummary.Location = new Point(-2, 160);
            this.lSelectedSettingsSummary.Margin = new Padding(2, 0, 2, 0);
            this.lSelectedSettingsSummary.Name = "lSelectedSettingsSummary";
            this.lSelectedSettingsSummary.Size = new Size(174, 17);
            this.lSelectedSettingsSummary.TabIndex = 1;
            this.lSelectedSettingsSummary.Text = "Selected settings summary";
            // 
            // lvSettings
            // 
            this.lvSettings.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lvSettings.FullRowSelect = true;
            this.lvSettings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvSettings.HideSelection = false;
            this.lvSettings.Location = new Point(0, 185);
            this.lvSettings.Margin = new Padding(2);
            this.lvSettings.Name = "lvSettings";
            this.lvSettings.Size = new Size(480, 180);
            this.lvSettings.TabIndex = 2;
            this.lvSettings.UseCompatibleStateImageBehavior = false;
            this.lvSettings.View = View.Details;
            // 
            // lPrompt
            // 
            this.lPrompt.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lPrompt.ForeColor = Color.FromArgb(37, 37, 37);
            this.lPrompt.Location = new Point(-3, 65);
            this.lPrompt.Margin = new Padding(2, 0, 2, 0);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new Size(413, 45);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Please review and confirm settings and actions for the virtual machine conversion";
            // 
            // lNote
            // 
            this.lNote.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lNote.Location = new Point(-2, 385);
            this.lNote.Margin = new Padding(2, 0, 2, 0);
            this.lNote.Name = "lNote";
            this.lNote.Size = new Size(482, 31);
            this.lNote.TabIndex = 4;
            this.lNote.Text = "Note: virtual machine will be shutdown on source host before the conversion.";
            // 
            // lSelectForReview
            // 
            this.lSelectForReview.AutoSize = true;
            this.lSelectForReview.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSelectForReview.Location = new Point(-2, 125);
            this.lSelectForReview.Margin = new Padding(2, 0, 2, 0);
            this.lSelectForReview.Name = "lSelectForReview";
            this.lSelectForReview.Size = new Size(114, 17);
            this.lSelectForReview.TabIndex = 24;
            this.lSelectForReview.Text = "Select for review:";
            // 
            // cbxSelectForReview
            // 
            this.cbxSelectForReview.BackColor = SystemColors.Window;
            this.cbxSelectForReview.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxSelectForReview.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxSelectForReview.FormattingEnabled = true;
            this.cbxSelectForReview.Location = new Point(115, 120);
            this.cbxSelectForReview.Margin = new Padding(2);
            this.cbxSelectForReview.Name = "cbxSelectForReview";
            this.cbxSelectForReview.Size = new Size(365, 28);
            this.cbxSelectForReview.TabIndex = 23;
            // 
            // label1
            // 
            this.label1.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(37, 37, 37);
            this.label1.Location = new Point(-6, 30);
            this.label1.Margin = new Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(413, 37);
            this.label1.TabIndex = 26;
            this.label1.Text = "Summary";
            // 
            // Summary
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lSelectForReview);
            this.Controls.Add(this.cbxSelectForReview);
            this.Controls.Add(this.lNote);
            this.Controls.Add(this.lSelectedSettingsSummary);
            this.Controls.Add(this.lvSettings);
            this.Controls.Add(this.lPrompt);
            this.Margin = new Padding(0);
            this.Name = "Summary";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
