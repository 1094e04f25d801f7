/*
 * Collects a Hyper-V host name and turns it into a session on Next. The Next button is enabled
 * only while the address box holds text. On Next, the page connects through the engine, asking for
 * credentials and trying again each time the host refuses the logon. A session is stored in the
 * shared MigrationContext together with the typed address. The flow built with localTempPath false
 * also sets TempPath from the host's configuration. If no session results, nothing in the context
 * changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    /// <summary>
    /// Source page of the Hyper-V flows: connects to the Hyper-V host and keeps the session as the
    /// context's SourceSession.
    /// </summary>
    internal sealed class SelectSource : WizardPage
    {
        private Label label1;
        private Label lDescription;
        private Label lAddress;
        private TextBox txtAddress;

        // False for the flow without a temporary path page (Hyper-V to Azure): the snapshot is then
        // exported into a folder on the Hyper-V host itself.
        private readonly bool localTempPath;

        /// <summary>
        /// Uses localTempPath true, which selects the AWS description and leaves TempPath untouched
        /// on Next.
        /// </summary>
        public SelectSource()
            : this(true)
        {
        }

        public SelectSource(bool localTempPath)
        {
            this.localTempPath = localTempPath;
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardSelectSourceHeader;
            lDescription.Text = localTempPath ? MultipleResource.ConvertHyperVToAwsWizardSelectSourceDescription :
                MultipleResource.ConvertHyperVToAzureWizardSelectSourceDescription;
            lAddress.Text = MultipleResource.ConvertWizardSelectSourceAddress;

            // Hooked after InitializeComponent, so the designer's setup does not raise the
            // handler.
            txtAddress.TextChanged += OnAddressChanged;
        }

        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnPageActivated()
        {
            // Reapplies the Next rule each time the page is shown, so an address kept from an
            // earlier visit enables Next without a keystroke.
            OnAddressChanged(txtAddress, EventArgs.Empty);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            // A null wizard or context skips Connect and takes the cancel path below.
            ProviderSession session = context == null ? null : Connect(context, txtAddress.Text);
            if (session == null)
            {
                // Navigation is blocked only when the wizard allows it. Otherwise it moves on with
                // no session stored.
                e.Cancel = isCancelable;
                return;
            }

            context.SourceSession = session;
            // The text as typed is kept, not the resolved name: "localhost" is stored as
            // "localhost" while the session was opened against the machine name.
            context.ESXSourceHost = txtAddress.Text;

            if (!localTempPath)
            {
                // The export runs on the host and the converter reads it through the host's share,
                // so the folder lies under the host's default virtual machine location.
                object hostConfiguration;
                context.Engine.GetHostConfiguration(session).Properties.TryGetValue("HostConfiguration", out hostConfiguration);
                // A missing or mistyped HostConfiguration property sets TempPath to null rather
                // than keeping an earlier value. For example, a DefaultVMLocation of D:\VMs gives
                // D:\VMs\Snapshot.
                context.TempPath = hostConfiguration is HostConfiguration ?
                    Path.Combine(((HostConfiguration)hostConfiguration).DefaultVMLocation, "Snapshot") : null;
            }
        }

        /// <summary>
        /// Asks for credentials and tries again while the host refuses the logon, as the Hyper-V
        /// host page of the ESX flow does. Returns null when the user gives up or the host can't
        /// be reached.
        /// </summary>
        private ProviderSession Connect(MigrationContext context, string host)
        {
            string user = null;
            string password = null;
            // Only "." and "localhost" (in any case) map to this machine's name. Other names and
            // IP addresses pass through unchanged.
            if (host == "." || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                host = Environment.MachineName;
            }

            Cursor saveCursor = Wizard.Cursor;
            // The first attempt passes null user and password. Each refused logon swaps in the
            // dialog's values for the next pass. The loop ends on success, on another kind of
            // error, or when the dialog is dismissed.
            while (true)
            {
                try
                {
                    Wizard.Cursor = Cursors.WaitCursor;
                    return context.Engine.CreateSession(Platform.HyperV, host, user, password);
                }
                catch (Exception ex)
                {
                    // Treated as a refused logon: any UnauthorizedAccessException or
                    // InvalidOperationException, or a message containing "Access denied". Anything
                    // else is traced, reported once, and ends the attempt.
                    if (!(ex is UnauthorizedAccessException || ex is InvalidOperationException || ex.Message.Contains("Access denied")))
                    {
                        Tracer.TraceError("SelectSource error: " + ex.ToString());
                        ShowMessage(MultipleResource.CanNotConnectHyperVHostError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }

                    var dlg = new GetHyperVCredentialsDlg() { Host = host, StartPosition = FormStartPosition.CenterParent };
                    if (dlg.ShowDialog(Wizard) != DialogResult.OK)
                    {
                        return null;
                    }

                    user = dlg.User;
                    password = dlg.Password;
                }
                finally
                {
                    // Runs after every attempt, including each return and after the credential
                    // dialog closes.
                    Wizard.Cursor = saveCursor;
                }
            }
        }

        private void OnAddressChanged(object sender, EventArgs e)
        {
            if (Wizard == null)
            {
                return;
            }

            // Any non-empty text enables Next, including spaces alone.
            Wizard.SetCanContinue(txtAddress.TextLength > 0, false);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lDescription = new Label();
            this.lAddress = new Label();
            this.txtAddress = new TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(37, 37, 37);
            this.label1.Location = new Point(-6, 30);
            this.label1.Name = "label1";
            this.label1.Size = new Size(413, 37);
            this.label1.Text = "Select Source";
            // 
            // lDescription
            // 
            this.lDescription.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lDescription.ForeColor = Color.FromArgb(37, 37, 37);
            this.lDescription.Location = new Point(-3, 75);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new Size(480, 45);
            // 
            // lAddress
            // 
            this.lAddress.AutoSize = true;
            this.lAddress.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lAddress.Location = new Point(-2, 135);
            this.lAddress.Name = "lAddress";
            this.lAddress.Text = "Hyper-V host name or IP address:";
            // 
            // txtAddress
            // 
            this.txtAddress.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtAddress.Location = new Point(0, 160);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new Size(380, 27);
            this.txtAddress.TabIndex = 1;
            // 
            // SelectSource
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lDescription);
            this.Controls.Add(this.lAddress);
            this.Controls.Add(this.txtAddress);
            this.Margin = new Padding(0);
            this.Name = "SelectSource";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
