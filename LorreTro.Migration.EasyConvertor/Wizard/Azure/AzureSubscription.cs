/*
 * Wizard page that loads the subscriptions of the signed-in session on activation and binds them
 * so that names are shown while SelectedValue yields the id. Continue is disabled first and turned
 * on only when binding leaves a selected id. On Next that id is sent to the engine as
 * SelectedSubscription; an empty id, or no context, stops navigation when the wizard allows it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Lists the subscriptions the signed-in client sees; the chosen one is handed to the provider
    /// as SelectedSubscription.
    /// </summary>
    internal sealed class AzureSubscription : WizardPage
    {
        private Label label1;
        private Label lSubscription;
        private ComboBox cbxSubscriptions;

        public AzureSubscription()
        {
            InitializeComponent();

            StepName = MultipleResource.ConverterWizardAzureSubscriptionHeader;
            label1.Text = MultipleResource.ConverterWizardAzureSubscriptionHeader;
        }

        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnPageActivated()
        {
            if (Wizard == null)
            {
                return;
            }

            // Turned off before loading, so a missing context, engine or session leaves the page
            // blocked.
            Wizard.SetCanContinue(false, false);
            MigrationContext context = Wizard.Context;
            if (context == null || context.Engine == null || context.TargetSession == null)
            {
                return;
            }

            Cursor cursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // Keys are the subscription ids, values their display names.
                var subscriptions = (Dictionary<string, string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.Subscriptions);
                // Set before DataSource so the binding uses the KeyValuePair's Key and Value
                // properties from the start.
                cbxSubscriptions.ValueMember = "Key";
                cbxSubscriptions.DisplayMember = "Value";
                // An empty dictionary binds null, leaving SelectedValue null so Continue stays
                // off.
                cbxSubscriptions.DataSource = subscriptions.Count == 0 ? null : new BindingSource(subscriptions, null);
            }
            finally
            {
                Wizard.Cursor = cursor;
            }

            // Continue depends on the binding having produced a selected id, not just on the list
            // being loaded.
            Wizard.SetCanContinue(cbxSubscriptions.SelectedValue != null, false);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            // SelectedValue is the dictionary key, the subscription id, not the displayed name.
            string subscriptionId = cbxSubscriptions.SelectedValue as string;
            if (context == null || string.IsNullOrEmpty(subscriptionId))
            {
                e.Cancel = isCancelable;
                return;
            }

            // The result is ignored; the call is made only for its effect on the session.
            context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.SelectedSubscription, subscriptionId);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lSubscription = new Label();
            this.cbxSubscriptions = new ComboBox();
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
            // lSubscription
            // 
            this.lSubscription.AutoSize = true;
            this.lSubscription.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSubscription.Location = new Point(-3, 125);
            this.lSubscription.Name = "lSubscription";
            this.lSubscription.Text = "Subscription:";
            // 
            // cbxSubscriptions
            // 
            this.cbxSubscriptions.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxSubscriptions.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxSubscriptions.Location = new Point(160, 120);
            this.cbxSubscriptions.Name = "cbxSubscriptions";
            this.cbxSubscriptions.Size = new Size(320, 28);
            this.cbxSubscriptions.TabIndex = 1;
            // 
            // AzureSubscription
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lSubscription);
            this.Controls.Add(this.cbxSubscriptions);
            this.Margin = new Padding(0);
            this.Name = "AzureSubscription";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
