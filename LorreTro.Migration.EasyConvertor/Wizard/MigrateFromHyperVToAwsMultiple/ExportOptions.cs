/*
 * A wizard page with two radio buttons, snapshot (checked at start) or shut down. Next copies the
 * snapshot button's state onto every machine in the wizard's context, so it has to run after the
 * source machines are chosen. Without a V2VWizard or its context there is nothing to mark, and
 * Next is held back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    /// <summary>
    /// Chooses how the disks of the chosen machines are read: from an exported snapshot while the
    /// machine keeps running, or from the machine shut down first. The choice goes to each source
    /// machine as "createsnapshot", which the configuration pages turn into MakeSnapshot.
    /// </summary>
    internal sealed class ExportOptions : WizardPage
    {
        private Label label1;
        private RadioButton rbSnapshot;
        private RadioButton rbShutdown;

        public ExportOptions()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardHyperVExportOptions;
            label1.Text = MultipleResource.ConvertWizardHyperVExportOptions;
        }

        /// <summary>
        /// Hides the base property with the same host typed as V2VWizard; it is null when the page
        /// sits in another kind of wizard.
        /// </summary>
        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnPageActivated()
        {
            if (Wizard != null)
            {
                Wizard.SetCanContinue(true, false);
            }
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            if (context == null)
            {
                // With no context there are no machines to mark, so Next is refused when the move
                // can be cancelled.
                e.Cancel = isCancelable;
                return;
            }

            foreach (ManagedEntity vm in context.SourceVms)
            {
                // Snapshot starts checked in InitializeComponent, so a page left untouched writes
                // true for every machine.
                vm.Properties["createsnapshot"] = rbSnapshot.Checked;
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.rbSnapshot = new RadioButton();
            this.rbShutdown = new RadioButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(37, 37, 37);
            this.label1.Location = new Point(-6, 30);
            this.label1.Name = "label1";
            this.label1.Size = new Size(413, 37);
            // 
            // rbSnapshot
            // 
            this.rbSnapshot.Checked = true;
            this.rbSnapshot.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.rbSnapshot.Location = new Point(0, 100);
            this.rbSnapshot.Name = "rbSnapshot";
            this.rbSnapshot.Size = new Size(480, 45);
            this.rbSnapshot.TabIndex = 1;
            this.rbSnapshot.Text = "Export a snapshot: the virtual machine keeps running during the conversion";
            // 
            // rbShutdown
            // 
            this.rbShutdown.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.rbShutdown.Location = new Point(0, 150);
            this.rbShutdown.Name = "rbShutdown";
            this.rbShutdown.Size = new Size(480, 45);
            this.rbShutdown.TabIndex = 2;
            this.rbShutdown.Text = "Shut the virtual machine down before the conversion";
            // 
            // ExportOptions
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.rbSnapshot);
            this.Controls.Add(this.rbShutdown);
            this.Margin = new Padding(0);
            this.Name = "ExportOptions";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
