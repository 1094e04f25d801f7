/*
 * Wizard page that loads the target session's resource groups when it is activated, lists the
 * storage accounts of the chosen group, and on Next hands the chosen account and one of its keys
 * to the engine. Every value is read or set through Engine.GetPropertyValue on the context's
 * TargetSession. Changing the group first sets it on the Azure provider and only then asks for
 * StorageAccounts, so those two calls must stay in that order. Continue is enabled only while an
 * account is selected, and each group change re-runs that check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Chooses the resource group and the storage account in it. The account is handed to the
    /// provider with its first key; its containers, and the sizes and networks of its location,
    /// are what the resources page then lists.
    /// </summary>
    internal sealed class AzureConfiguration : WizardPage
    {
        private Label label1;
        private Label lResourceGroup;
        private ComboBox cbxResourceGroups;
        private Label lStorageAccount;
        private ComboBox cbxStorageAccounts;

        public AzureConfiguration()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardAzureConfigurationHeader;
            label1.Text = MultipleResource.ConvertWizardAzureConfigurationHeader;

            cbxResourceGroups.SelectedIndexChanged += OnResourceGroupChanged;
            cbxStorageAccounts.SelectedIndexChanged += OnStorageAccountChanged;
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

            // Continue is turned off before anything loads, so a missing context, engine or
            // session leaves the page blocked instead of letting the user pass with no selection.
            Wizard.SetCanContinue(false, false);
            MigrationContext context = Wizard.Context;
            if (context == null || context.Engine == null || context.TargetSession == null)
            {
                return;
            }

            // The previous cursor is restored in finally, so a failing query or an
            // InvalidCastException from the cast below does not leave the wait cursor on.
            Cursor cursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                cbxResourceGroups.DataSource = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.ResourceGroups);
            }
            finally
            {
                Wizard.Cursor = cursor;
            }
            // The explicit call loads the accounts and sets Continue whether or not binding raised
            // SelectedIndexChanged; with an empty group list the account box is cleared and
            // Continue stays off.
            OnResourceGroupChanged(cbxResourceGroups, EventArgs.Empty);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            string resourceGroup = cbxResourceGroups.SelectedItem as string;
            string account = cbxStorageAccounts.SelectedItem as string;
            if (context == null || string.IsNullOrEmpty(resourceGroup) || string.IsNullOrEmpty(account))
            {
                // Navigation is stopped only when the wizard allows it; with isCancelable false
                // the page is left even without a selection.
                e.Cancel = isCancelable;
                return;
            }

            // The query with account and group returns a dictionary whose values are used as the
            // account's keys; an empty dictionary stops navigation with a message.
            var keys = (Dictionary<string, string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.SelectedResourceGroup, account, resourceGroup);
            if (keys.Count == 0)
            {
                ShowMessage(string.Format("The storage account '{0}' has no access key.", account));
                e.Cancel = isCancelable;
                return;
            }

            // Only the value the dictionary enumerates first is passed, with account and group;
            // the result is ignored, so the call is made only for its effect on the session.
            context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.SelectedStorageAccount, account, keys.Values.First(), resourceGroup);
        }

        /// <summary>
        /// The provider lists the storage accounts of the group it was last given.
        /// </summary>
        private void OnResourceGroupChanged(object sender, EventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            string resourceGroup = cbxResourceGroups.SelectedItem as string;
            // Clearing first means that when there is no group the account box is empty and
            // OnStorageAccountChanged turns Continue off.
            cbxStorageAccounts.DataSource = null;
            if (context == null || context.TargetSession == null || string.IsNullOrEmpty(resourceGroup))
            {
                OnStorageAccountChanged(cbxStorageAccounts, EventArgs.Empty);
                return;
            }

            ((Migration.Azure.AzureProvider)context.TargetSession.provider).SetResourceGroup(resourceGroup);
            // This must follow SetResourceGroup, since the provider answers StorageAccounts for
            // the group it last received; the cast above assumes the session's provider is an
            // AzureProvider.
            cbxStorageAccounts.DataSource = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.StorageAccounts);
            OnStorageAccountChanged(cbxStorageAccounts, EventArgs.Empty);
        }

        private void OnStorageAccountChanged(object sender, EventArgs e)
        {
            if (Wizard != null)
            {
                Wizard.SetCanContinue(cbxStorageAccounts.SelectedItem != null, false);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lResourceGroup = new Label();
            this.cbxResourceGroups = new ComboBox();
            this.lStorageAccount = new Label();
            this.cbxStorageAccounts = new ComboBox();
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
            // lResourceGroup
            // 
            this.lResourceGroup.AutoSize = true;
            this.lResourceGroup.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lResourceGroup.Location = new Point(-3, 125);
            this.lResourceGroup.Name = "lResourceGroup";
            this.lResourceGroup.Text = "Resource group:";
            // 
            // cbxResourceGroups
            // 
            this.cbxResourceGroups.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxResourceGroups.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxResourceGroups.Location = new Point(160, 120);
            this.cbxResourceGroups.Name = "cbxResourceGroups";
            this.cbxResourceGroups.Size = new Size(320, 28);
            this.cbxResourceGroups.TabIndex = 1;
            // 
            // lStorageAccount
            // 
            this.lStorageAccount.AutoSize = true;
            this.lStorageAccount.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lStorageAccount.Location = new Point(-3, 165);
            this.lStorageAccount.Name = "lStorageAccount";
            this.lStorageAccount.Text = "Storage account:";
            // 
            // cbxStorageAccounts
            // 
            this.cbxStorageAccounts.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxStorageAccounts.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxStorageAccounts.Location = new Point(160, 160);
            this.cbxStorageAccounts.Name = "cbxStorageAccounts";
            this.cbxStorageAccounts.Size = new Size(320, 28);
            this.cbxStorageAccounts.TabIndex = 2;
            // 
            // AzureConfiguration
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lResourceGroup);
            this.Controls.Add(this.cbxResourceGroups);
            this.Controls.Add(this.lStorageAccount);
            this.Controls.Add(this.cbxStorageAccounts);
            this.Margin = new Padding(0);
            this.Name = "AzureConfiguration";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
