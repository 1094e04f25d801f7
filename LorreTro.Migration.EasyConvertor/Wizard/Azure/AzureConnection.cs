/*
 * Wizard page that collects a tenant, client id and secret, turns Continue on once tenant and
 * client id are filled in, and on Next passes all three to the inherited Connect. A failed
 * sign-in, or a missing context, shows an error and stops navigation when the wizard allows it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Wizard.Common;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Signs in to Azure with a tenant, a client (application) id and its secret; the session
    /// becomes the context's TargetSession.
    /// </summary>
    internal sealed class AzureConnection : TargetPlatformConnection
    {
        private Label label1;
        private Label lTenant;
        private TextBox txtTenant;
        private Label lClientId;
        private TextBox txtClientId;
        private Label lSecret;
        private TextBox txtSecret;

        public AzureConnection()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardAzureHeader;
            label1.Text = MultipleResource.ConvertWizardAzureHeader;

            txtTenant.TextChanged += OnTextChanged;
            txtClientId.TextChanged += OnTextChanged;
        }

        public override Platform Platform
        {
            get { return Platform.Azure; }
        }

        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnPageActivated()
        {
            // Re-checks the fields on every activation, because text typed on an earlier visit is
            // still in the boxes.
            OnTextChanged(txtTenant, EventArgs.Empty);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            if (context == null || !Connect(context, txtTenant.Text, txtClientId.Text, txtSecret.Text))
            {
                ShowMessage("Cannot sign in to Microsoft Azure.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // With isCancelable false the wizard moves on even after the error message.
                e.Cancel = isCancelable;
            }
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            if (Wizard != null)
            {
                // Only tenant and client id are required; the secret has no TextChanged handler,
                // so an empty secret still reaches Connect.
                Wizard.SetCanContinue(txtTenant.TextLength > 0 && txtClientId.TextLength > 0, false);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lTenant = new Label();
            this.txtTenant = new TextBox();
            this.lClientId = new Label();
            this.txtClientId = new TextBox();
            this.lSecret = new Label();
            this.txtSecret = new TextBox();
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
            // lTenant
            // 
            this.lTenant.AutoSize = true;
            this.lTenant.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lTenant.Location = new Point(-3, 125);
            this.lTenant.Name = "lTenant";
            this.lTenant.Text = "Tenant:";
            // 
            // txtTenant
            // 
            this.txtTenant.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtTenant.Location = new Point(160, 120);
            this.txtTenant.Name = "txtTenant";
            this.txtTenant.Size = new Size(320, 27);
            this.txtTenant.TabIndex = 1;
            // 
            // lClientId
            // 
            this.lClientId.AutoSize = true;
            this.lClientId.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lClientId.Location = new Point(-3, 165);
            this.lClientId.Name = "lClientId";
            this.lClientId.Text = "Client ID:";
            // 
            // txtClientId
            // 
            this.txtClientId.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtClientId.Location = new Point(160, 160);
            this.txtClientId.Name = "txtClientId";
            this.txtClientId.Size = new Size(320, 27);
            this.txtClientId.TabIndex = 2;
            // 
            // lSecret
            // 
            this.lSecret.AutoSize = true;
            this.lSecret.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSecret.Location = new Point(-3, 205);
            this.lSecret.Name = "lSecret";
            this.lSecret.Text = "Client secret:";
            // 
            // txtSecret
            // 
            this.txtSecret.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtSecret.Location = new Point(160, 200);
            this.txtSecret.Name = "txtSecret";
            this.txtSecret.Size = new Size(320, 27);
            this.txtSecret.TabIndex = 3;
            this.txtSecret.UseSystemPasswordChar = true;
            // 
            // AzureConnection
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lTenant);
            this.Controls.Add(this.txtTenant);
            this.Controls.Add(this.lClientId);
            this.Controls.Add(this.txtClientId);
            this.Controls.Add(this.lSecret);
            this.Controls.Add(this.txtSecret);
            this.Margin = new Padding(0);
            this.Name = "AzureConnection";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
