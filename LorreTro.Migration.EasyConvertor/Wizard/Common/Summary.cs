/*
 * Shows a read-only summary of each virtual machine's conversion settings as the last wizard step
 * before Finish. When the page is activated, it checks that the shared MigrationContext is ready.
 * It then resets the list of per-VM start flags and fills the review combo box with the source VM
 * names. Choosing a name selects the matching target configuration by position and rebuilds the
 * two-column list from the Items dictionary, which derived pages supply. Finish is enabled only
 * after a successful activation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.Common
{
    /// <summary>
    /// V2V Easy Migration Tool, Migration wizard (Summary) step.
    /// </summary>
    internal class Summary : WizardPage
    {
        private Label lSelectedSettingsSummary;
        private ListView lvSettings;
        private Label lNote;
        private Label lPrompt;
        /// <summary>
        /// Keeps the list view's two columns (setting and value) sized to the control; it is refit
        /// on resize and after each rebuild.
        /// </summary>
        private ListViewHeader header;
        private Label lSelectForReview;
        private Label label1;
        private ComboBox cbxSelectForReview;

        /// <summary>
        /// Create Migration wizard (Summary) step class instance
        /// </summary>
        public Summary()
        {
            // Must run first, because the lines below set text on labels that it creates.
            InitializeComponent();

            // Initialize page title, headers

            this.StepName = MultipleResource.ConvertWizardSummaryHeader;
            lPrompt.Text = MultipleResource.ConvertWizardSummaryPrompt;
            lSelectedSettingsSummary.Text = MultipleResource.ConvertWizardSummarySettings;
            lNote.Text = MultipleResource.ConvertWizardSummaryNote;

            this.header =
                new ListViewHeader(
                    lvSettings, 
                    new int[] {2, 3}, 
                    new string[] { MultipleResource.SettingHeader, MultipleResource.ValueHeader });
            this.header.InitializeListViewHeader();

            // Rebuilding the settings list is driven only by this event, so the list stays empty
            // until the combo box has a selection.
            this.cbxSelectForReview.SelectedIndexChanged += new EventHandler(SelectForReviewChanged);
        }

        /// <summary>
        /// Parental V2VWizard class instance
        /// </summary>
        public V2VWizard Wizard
        {
            // Null when the hosting wizard is not a V2VWizard; both event handlers check for that
            // before using the context.
            get { return base.Wizard as V2VWizard; }
        }

        /// <summary>
        /// Collection of items, which display configuration settings summary
        /// Key - name of the setting
        /// Value - setting value
        /// </summary>
        protected virtual Dictionary<string, string> Items
        {
            // The base page yields a new empty dictionary on every read, so it lists nothing;
            // derived pages override this, and it is enumerated once per selection change.
            get
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        ///  Occurs on change size of the page
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // OnSizeChanged can fire while InitializeComponent sets Size, before the constructor
            // has created the header.
            if (this.header != null)
            {
                this.header.AdjustColumnWidths();
            }
        }

        /// <summary>
        ///   Occurs on page activated event
        /// </summary>
        protected override void OnPageActivated()
        {
            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context as MigrationContext;
            // Leaves the page unchanged, and Finish untouched, unless the context and its target
            // configuration, session and engine are all present.
            if (
                context == null
                || context.TargetVmsConfiguration == null
                || context.TargetSession == null
                || context.Engine == null)
            {
                return;
            }

            // Repaints the wizard before the work that runs under the wait cursor.
            this.Wizard.Update();

            Cursor cursor = this.Wizard.Cursor;
            this.Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // After clearing, exactly one false is added per source VM, so three VMs give
                // [false, false, false], index-aligned with SourceVms.
                if (context.StartVmsAfterMigration.Count > 0)
                {
                    context.StartVmsAfterMigration.Clear();
                }
                string[] sourceVmNames = new string[context.SourceVms.Count];
                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    sourceVmNames[i] = context.SourceVms[i].Name;
                    context.StartVmsAfterMigration.Add(false);
                }

                // Names keep SourceVms order; SelectForReviewChanged uses the chosen position to
                // index TargetVmsConfiguration, so the two lists are read as parallel.
                this.cbxSelectForReview.DataSource = sourceVmNames;
            }
            finally
            {
                // The caller's cursor is restored even if reading the VMs throws.
                this.Wizard.Cursor = cursor;
            }

            this.Wizard.SetCanFinish(true);
        }

        /// <summary>
        ///   Occurs before current page deactivated.
        /// </summary>
        /// <param name="e">A System.ComponentModel.CancelEventArgs that specifies whether the Wizard should be cancelled. Default value is false.</param>
        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
        }

        void SelectForReviewChanged(object sender, EventArgs e)
        {
            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context as MigrationContext;
            if (
                context == null
                || context.TargetVmsConfiguration == null
                || context.TargetSession == null
                || context.Engine == null)
            {
                return;
            }

            int index = this.cbxSelectForReview.SelectedIndex;
            // Picking the second name (index 1) selects TargetVmsConfiguration[1]; this is set
            // before Items is read, so overrides can draw from it.
            this.CurrentConfiguration = context.TargetVmsConfiguration[index];

            // Redraw is suspended while the list is rebuilt; the finally block ends the update and
            // refits the columns even if Items throws.
            this.lvSettings.BeginUpdate();

            try
            {
                this.lvSettings.Items.Clear();

                foreach (KeyValuePair<string, string> item in this.Items)
                {
                    AddSetting(item.Key, item.Value);
                }
            }
            finally
            {
                this.lvSettings.EndUpdate();
                this.header.AdjustColumnWidths();
            }
        }

        protected GuestConfiguration CurrentConfiguration { get; set; }

        /// <summary>
        /// Add setting for review to list view
        /// </summary>
        /// <param name="settingName">setting name</param>
        /// <param name="value">setting value</param>
        private void AddSetting(string settingName, string value)
        {
            // Entries with a null or empty name are dropped; a null value is shown as empty text.
            if (string.IsNullOrEmpty(settingName))
            {
                return;
            }

            // The first subitem becomes the row's text (setting name), the second fills the value
            // column; 0 is the image index.
            lvSettings.Items.Add(
                new ListViewItem(
                    new ListViewItem.ListViewSubItem[]
                        {
                            new ListViewItem.ListViewSubItem(null, settingName),
                            new ListViewItem.ListViewSubItem(null, value ?? string.Empty)
                        },
                    0));
        }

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
            this.lNote.Size = new Size(462, 25);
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
            this.label1.TabIndex = 25;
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
