/*
 * Wizard page that signs in to AWS with a region, an access key and its secret. The region list
 * holds the names of the AmazonRegions enum, with USEast1 preselected, and Continue turns on once
 * an access key is typed. On Next the region name and both keys go to the inherited Connect. A
 * failure, or a missing context, shows an error and stops navigation when the wizard allows it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Wizard.Common;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    /// <summary>
    /// Signs in to AWS with a region, an access key and its secret; the session becomes the
    /// context's TargetSession.
    /// </summary>
    internal sealed class AmazonCredentials : TargetPlatformConnection
    {
        private Label label1;
        private Label lRegion;
        private ComboBox cbxRegion;
        private Label lAccessKey;
        private TextBox txtAccessKey;
        private Label lSecretKey;
        private TextBox txtSecretKey;

        public AmazonCredentials()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardAmazonCredentialsHeader;
            label1.Text = MultipleResource.ConvertWizardAmazonCredentialsHeader;

            // The provider takes the region by its RegionEndpoint field name.
            cbxRegion.Items.AddRange(Enum.GetNames(typeof(Migration.Amazon.AmazonRegions)));
            // Preselecting a region, in a list the user cannot type into, keeps SelectedItem a
            // name for the string cast in OnNextPage.
            cbxRegion.SelectedItem = Migration.Amazon.AmazonRegions.USEast1.ToString();

            txtAccessKey.TextChanged += OnTextChanged;
        }

        public override Platform Platform
        {
            get { return Platform.Aws; }
        }

        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnPageActivated()
        {
            // Re-checks the field on every activation, because a key typed on an earlier visit is
            // still there.
            OnTextChanged(txtAccessKey, EventArgs.Empty);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            // The region is passed as the enum name string, not as an enum value.
            if (context == null || !Connect(context, (string)cbxRegion.SelectedItem, txtAccessKey.Text, txtSecretKey.Text))
            {
                ShowMessage(MultipleResource.ConvertWizardAmazonAccessError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.Cancel = isCancelable;
            }
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            if (Wizard != null)
            {
                // Only the access key is required; the secret has no TextChanged handler, so an
                // empty secret still reaches Connect.
                Wizard.SetCanContinue(txtAccessKey.TextLength > 0, false);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lRegion = new Label();
            this.cbxRegion = new ComboBox();
            this.lAccessKey = new Label();
            this.txtAccessKey = new TextBox();
            this.lSecretKey = new Label();
            this.txtSecretKey = new TextBox();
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
            // lRegion
            // 
            this.lRegion.AutoSize = true;
            this.lRegion.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lRegion.Location = new Point(-3, 125);
            this.lRegion.Name = "lRegion";
            this.lRegion.Text = "Region:";
            // 
            // cbxRegion
            // 
            this.cbxRegion.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxRegion.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxRegion.Location = new Point(160, 120);
            this.cbxRegion.Name = "cbxRegion";
            this.cbxRegion.Size = new Size(320, 28);
            this.cbxRegion.TabIndex = 1;
            // 
            // lAccessKey
            // 
            this.lAccessKey.AutoSize = true;
            this.lAccessKey.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lAccessKey.Location = new Point(-3, 165);
            this.lAccessKey.Name = "lAccessKey";
            this.lAccessKey.Text = "Access key ID:";
            // 
            // txtAccessKey
            // 
            this.txtAccessKey.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtAccessKey.Location = new Point(160, 160);
            this.txtAccessKey.Name = "txtAccessKey";
            this.txtAccessKey.Size = new Size(320, 27);
            this.txtAccessKey.TabIndex = 2;
            // 
            // lSecretKey
            // 
            this.lSecretKey.AutoSize = true;
            this.lSecretKey.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSecretKey.Location = new Point(-3, 205);
            this.lSecretKey.Name = "lSecretKey";
            this.lSecretKey.Text = "Secret access key:";
            // 
            // txtSecretKey
            // 
            this.txtSecretKey.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtSecretKey.Location = new Point(160, 200);
            this.txtSecretKey.Name = "txtSecretKey";
            this.txtSecretKey.Size = new Size(320, 27);
            this.txtSecretKey.TabIndex = 3;
            this.txtSecretKey.UseSystemPasswordChar = true;
            // 
            // AmazonCredentials
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lRegion);
            this.Controls.Add(this.cbxRegion);
            this.Controls.Add(this.lAccessKey);
            this.Controls.Add(this.txtAccessKey);
            this.Controls.Add(this.lSecretKey);
            this.Controls.Add(this.txtSecretKey);
            this.Margin = new Padding(0);
            this.Name = "AmazonCredentials";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
