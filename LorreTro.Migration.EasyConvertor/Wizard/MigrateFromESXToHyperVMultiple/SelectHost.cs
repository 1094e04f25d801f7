/*
 * Wizard page where the user enters a Hyper-V host address, connects to it, and picks one of the
 * assessed hosts as the migration target. Pressing Assess or Enter runs OnAssess, which opens a
 * session with the engine and asks for credentials when access is refused. AddHost then reads the
 * host configuration and adds a rated row whose Tag holds that session. Selecting a row enables
 * continuing, and OnNextPage copies the selected row's session into the context's TargetSession.
 * Each activation clears TargetSession and the address box but keeps the rows already listed.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;

    using LorreTro.Migration.EasyConvertor.AssemblyResources;
    using LorreTro.Migration.EasyConvertor.Controls;
    using LorreTro.Migration.EasyConvertor.Dialogs;
    using LorreTro.Migration.EasyConvertor.Properties;
    using LorreTro.Migration.ManagementModelV2;

    internal sealed class SelectHost : WizardPage
    {
        private System.Windows.Forms.Label lHostAddress;
        private System.Windows.Forms.ComboBox cbxHostAddress;
        private System.Windows.Forms.Button butAssess;
        private System.Windows.Forms.ListView lvAvailalbleHosts;
        private System.Windows.Forms.Label lAvailableHosts;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.ImageList imageList;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private ListViewHeader hostHeader;

        public SelectHost()
        {
            InitializeComponent();

            // The images are added in rating order, so an image's index equals the rating that
            // GetHostRating returns and AddHost passes as the row's image index.
            imageList.Images.Add(MultipleResource.RatingZeroImage);
            imageList.Images.Add(MultipleResource.RatingOneImage);
            imageList.Images.Add(MultipleResource.RatingTwoImage);
            imageList.Images.Add(MultipleResource.RatingThreeImage);
            imageList.Images.Add(MultipleResource.RatingFourImage);
            imageList.Images.Add(MultipleResource.RatingFiveImage);

            this.StepName = MultipleResource.ConvertWizardSelectHostHeader;
            this.lPrompt.Text = MultipleResource.ConvertWizardSelectHostPrompt;
            this.lHostAddress.Text = MultipleResource.ConvertWizardSelectHostAddress;
            this.butAssess.Text = MultipleResource.ConvertWizardSelectHostAssess;
            this.lAvailableHosts.Text = MultipleResource.ConvertWizardSelectHostAvailalbleHosts;

            this.butAssess.Click += this.OnAssess;
            this.cbxHostAddress.TextChanged += this.OnHostAddressChanged;
            this.lvAvailalbleHosts.SelectedIndexChanged += this.OnSelectedHostChanged;

            // The header is built only after InitializeComponent, because it needs the list view
            // to exist. Until then hostHeader is null, which OnSizeChanged has to allow for.
            this.hostHeader = new ListViewHeader(
                this.lvAvailalbleHosts,
                new int[] { 4, 4, 5, 3 },
                new string[]
                {
                    MultipleResource.RatingHeader,
                    MultipleResource.NameHeader,
                    MultipleResource.OSHeader,
                    MultipleResource.AvailabalbeSpaceHeader
                });

            this.hostHeader.InitializeListViewHeader();
        }

        /// <summary>
        /// The base wizard is cast with "as", so this is null when the page is hosted by another
        /// wizard type. Every handler checks for null before using it.
        /// </summary>
        public V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        /// <summary>
        /// Enter is consumed here and runs Assess. Returning true stops further handling of the
        /// key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return)
            {
                this.butAssess.PerformClick();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Setting Size inside InitializeComponent raises this before the constructor has
            // created hostHeader.
            if (this.hostHeader != null)
            {
                this.hostHeader.AdjustColumnWidths();
            }
        }

        protected override void OnPageActivated()
        {
            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;
            if (context == null)
            {
                return;
            }

            // Any previous choice is dropped, so TargetSession is set again only when the user
            // moves forward from this page.
            context.TargetSession = null;
            if (this.cbxHostAddress != null)
            {
                // Clearing the text raises TextChanged, and OnHostAddressChanged then disables
                // Assess.
                this.cbxHostAddress.Text = string.Empty;
            }

            // Listed rows survive reactivation, so Next must be re-enabled or disabled to match
            // whatever row is still selected.
            this.OnSelectedHostChanged(this.lvAvailalbleHosts, EventArgs.Empty);
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;
            // Navigation is blocked only when it is cancelable. Otherwise it goes ahead and
            // TargetSession stays null, as OnPageActivated left it.
            if (context == null || this.lvAvailalbleHosts == null || this.lvAvailalbleHosts.SelectedItems.Count == 0 ||
                this.lvAvailalbleHosts.SelectedItems[0].Tag as ProviderSession == null)
            {
                e.Cancel = isCancelable;
                return;
            }

            context.TargetSession = (ProviderSession)this.lvAvailalbleHosts.SelectedItems[0].Tag;
        }

        private void AddHost(string hostAddress, ProviderSession session)
        {
            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;
            if (context == null || context.Engine == null || string.IsNullOrEmpty(hostAddress) || session == null)
            {
                return;
            }

            // The engine's host entity identifies the machine, so two addresses that reach the
            // same host produce only one row.
            ManagedEntity host = context.Engine.GetHostConfiguration(session);
            if (host == null)
            {
                return;
            }

            HostConfiguration hostConfiguration = Utils.GetManagedEntityProperty(host, "HostConfiguration") as HostConfiguration;
            if (hostConfiguration == null)
            {
                return;
            }

            // IsSessionItem calls the engine once for each existing row. If the host is already
            // listed, the method returns early and the address is not added to the combo box
            // history either.
            if (this.lvAvailalbleHosts.Items.Cast<ListViewItem>().Where(item => IsSessionItem(context.Engine, item, host)).Any())
            {
                return;
            }

            // The raw typed text is stored, so "." or "localhost" appear as typed and not as the
            // resolved machine name.
            if (!this.cbxHostAddress.Items.Contains(hostAddress))
            {
                this.cbxHostAddress.Items.Add(hostAddress);
            }

            int rating = GetHostRating(hostConfiguration);

            // The first cell is left empty so the rating column shows only the image chosen by the
            // rating index.
            this.lvAvailalbleHosts.Items.Add(
                new ListViewItem(
                    new[]
                    {
                        new ListViewItem.ListViewSubItem(null, string.Empty),
                        new ListViewItem.ListViewSubItem(null, hostConfiguration.Name),
                        new ListViewItem.ListViewSubItem(null, hostConfiguration.OSCaption),
                        new ListViewItem.ListViewSubItem(
                        null, string.Format(CultureInfo.CurrentCulture, "{0:n0} MB", hostConfiguration.AvailableSpaceMB))
                    },
                    rating)
                {
                    Tag = session
                });

            this.hostHeader.AdjustColumnWidths();
        }

        /// <summary>
        /// Gives 0 only when the configuration is null. Otherwise the result lies between 1 and 5.
        /// For example, 250000 MB and 8 cores: 250000 / 102400 truncates to 2, 8 / 2 = 4, so 2 × 4
        /// = 8, capped to 5. For 50000 MB and 2 cores, neither factor applies and the result is 1.
        /// </summary>
        private static int GetHostRating(HostConfiguration hostConfiguration)
        {
            if (hostConfiguration == null)
            {
                return 0;
            }

            int rating = 1;

            // A quotient below 1 truncates to 0 and is skipped rather than zeroing the rating.
            int ratingSpace = (int)(hostConfiguration.AvailableSpaceMB / 102400f);
            if (ratingSpace > 0)
            {
                rating *= ratingSpace;
            }

            if (hostConfiguration.TotalPhysicalCores > 2)
            {
                // Integer division: 3 cores give a factor of 1, and 5 cores give 2.
                rating *= (hostConfiguration.TotalPhysicalCores / 2);
            }

            if (rating > 5)
            {
                rating = 5;
            }

            return rating;
        }

        /// <summary>
        /// The row matches when its session resolves to an entity with the same Id as the given
        /// host. Rows with no session or no resolvable entity never match.
        /// </summary>
        private static bool IsSessionItem(ConversionEngine engine, ListViewItem item, ManagedEntity hostConfiguration)
        {
            if (item == null || hostConfiguration == null)
            {
                return false;
            }

            ProviderSession session = item.Tag as ProviderSession;
            if (session == null)
            {
                return false;
            }

            ManagedEntity managedEntity = engine.GetHostConfiguration(session);
            if (managedEntity == null)
            {
                return false;
            }

            return managedEntity.Id == hostConfiguration.Id;
        }

        /// <summary>
        /// The ref arguments change only when the dialog returns OK. A false result means the user
        /// cancelled.
        /// </summary>
        private bool GetCredentials(string host, ref string user, ref string password)
        {
            using (var dlg = new GetHyperVCredentialsDlg()
            {
                Host = host,
                StartPosition = FormStartPosition.CenterParent
            })
            {
                if (dlg.ShowDialog(this.Wizard) != DialogResult.OK)
                {
                    return false;
                }

                user = dlg.User;
                password = dlg.Password;
                return true;
            }
        }

        private void OnAssess(object sender, EventArgs e)
        {
            if (this.cbxHostAddress.Text.Length == 0)
            {
                return;
            }

            MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;
            if (context == null || context.Engine == null)
            {
                return;
            }

            Cursor saveCursor = this.Wizard.Cursor;
            string user = null;
            string password = null;
            bool logonRequired = false;
            ProviderSession session = null;

            // "." and "localhost", in any letter case, are replaced by this machine's name before
            // connecting.
            string host = this.cbxHostAddress.Text;
            if (host == "." || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                host = Environment.MachineName;
            }

            // Retries until a session is created or the user cancels the credentials prompt. Each
            // retry uses the most recently entered user name and password.
            while (true)
            {
                try
                {
                    this.Wizard.Cursor = Cursors.WaitCursor;
                    if (session == null || logonRequired)
                    {
                        session = context.Engine.CreateSession(Platform.HyperV, host, user, password);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // These exception types, or a message containing "Access denied", count as a
                    // logon failure. Any other error ends the attempt with a message.
                    if (ex is UnauthorizedAccessException || ex is InvalidOperationException || ex.Message.Contains("Access denied"))
                    {
                        if (!this.GetCredentials(host, ref user, ref password))
                        {
                            return;
                        }

                        logonRequired = true;
                    }
                    else
                    {
                        Tracer.TraceError("OnAssess error: " + ex.ToString());
                        this.ShowMessage(MultipleResource.CanNotConnectHyperVHostError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                finally
                {
                    // Runs on every pass, including returns from inside the catch, so the wait
                    // cursor never outlives an attempt.
                    this.Wizard.Cursor = saveCursor;
                }
            }

            if (session != null)
            {
                saveCursor = this.Wizard.Cursor;
                this.Wizard.Cursor = Cursors.WaitCursor;
                Control backgroundControl = null;
                try
                {
                    // The message stays up while AddHost queries the engine. The finally block
                    // hides it even if AddHost throws.
                    backgroundControl =
                        this.Wizard.ShowBackgroundMessage(MultipleResource.BackgroundStatusCheckingHostConfiguration);
                    this.AddHost(this.cbxHostAddress.Text, session);
                }
                finally
                {
                    this.Wizard.Cursor = saveCursor;
                    if (backgroundControl != null)
                    {
                        this.Wizard.HideBackgroundMessage(backgroundControl);
                    }
                }
            }
        }

        private void OnHostAddressChanged(object sender, EventArgs e)
        {
            this.butAssess.Enabled = this.cbxHostAddress.Text.Length > 0;
        }

        private void OnSelectedHostChanged(object sender, EventArgs e)
        {
            if (this.Wizard == null || this.lvAvailalbleHosts == null)
            {
                return;
            }

            // Continuing is allowed only while a row is selected, which matches the check in
            // OnNextPage.
            this.Wizard.SetCanContinue(this.lvAvailalbleHosts.SelectedIndices.Count > 0, false);
        }

        /// <summary>
        /// Designer-built layout. The constructor replaces most of the texts set here with resource
        /// strings, but label1 keeps its text.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "VS generated")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "VS generated")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode", Justification = "VS generated")]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lPrompt = new System.Windows.Forms.Label();
            this.lHostAddress = new System.Windows.Forms.Label();
            this.cbxHostAddress = new System.Windows.Forms.ComboBox();
            this.butAssess = new System.Windows.Forms.Button();
            this.lvAvailalbleHosts = new System.Windows.Forms.ListView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.lAvailableHosts = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // lPrompt
            //
            this.lPrompt.AutoSize = true;
            this.lPrompt.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.lPrompt.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
            this.lPrompt.Location = new System.Drawing.Point(-3, 65);
            this.lPrompt.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(305, 20);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Select a Hyper-V host for the virtual machine";
            //
            // lHostAddress
            //
            this.lHostAddress.AutoSize = true;
            this.lHostAddress.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.lHostAddress.Location = new System.Drawing.Point(-2, 120);
            this.lHostAddress.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lHostAddress.Name = "lHostAddress";
            this.lHostAddress.Size = new System.Drawing.Size(248, 17);
            this.lHostAddress.TabIndex = 1;
            this.lHostAddress.Text = "Target Hyper-V host name or IP address:";
            //
            // cbxHostAddress
            //
            this.cbxHostAddress.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxHostAddress.FormattingEnabled = true;
            this.cbxHostAddress.Location = new System.Drawing.Point(0, 145);
            this.cbxHostAddress.Margin = new System.Windows.Forms.Padding(2);
            this.cbxHostAddress.Name = "cbxHostAddress";
            this.cbxHostAddress.Size = new System.Drawing.Size(380, 28);
            this.cbxHostAddress.TabIndex = 2;
            //
            // butAssess
            //
            this.butAssess.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butAssess.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.butAssess.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(68)))), ((int)(((byte)(68)))), ((int)(((byte)(68)))));
            this.butAssess.Location = new System.Drawing.Point(386, 144);
            this.butAssess.Margin = new System.Windows.Forms.Padding(2);
            this.butAssess.Name = "butAssess";
            this.butAssess.Size = new System.Drawing.Size(94, 30);
            this.butAssess.TabIndex = 3;
            this.butAssess.Text = "Assess";
            this.butAssess.UseVisualStyleBackColor = true;
            //
            // lvAvailalbleHosts
            //
            this.lvAvailalbleHosts.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.lvAvailalbleHosts.FullRowSelect = true;
            this.lvAvailalbleHosts.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvAvailalbleHosts.HideSelection = false;
            this.lvAvailalbleHosts.Location = new System.Drawing.Point(0, 252);
            this.lvAvailalbleHosts.Margin = new System.Windows.Forms.Padding(2);
            this.lvAvailalbleHosts.Name = "lvAvailalbleHosts";
            this.lvAvailalbleHosts.Size = new System.Drawing.Size(480, 168);
            this.lvAvailalbleHosts.SmallImageList = this.imageList;
            this.lvAvailalbleHosts.TabIndex = 5;
            this.lvAvailalbleHosts.UseCompatibleStateImageBehavior = false;
            this.lvAvailalbleHosts.View = System.Windows.Forms.View.Details;
            //
            // imageList
            //
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.imageList.ImageSize = new System.Drawing.Size(80, 16);
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            //
            // lAvailableHosts
            //
            this.lAvailableHosts.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.lAvailableHosts.Location = new System.Drawing.Point(-2, 210);
            this.lAvailableHosts.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lAvailableHosts.Name = "lAvailableHosts";
            this.lAvailableHosts.Size = new System.Drawing.Size(406, 34);
            this.lAvailableHosts.TabIndex = 4;
            this.lAvailableHosts.Text = "Availalble hosts rating (based on avaialble resources and the virtual machine requirements):";
            //
            // label1
            //
            this.label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
            this.label1.Location = new System.Drawing.Point(-6, 30);
            this.label1.Margin = new System.Windows.Forms.Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(413, 37);
            this.label1.TabIndex = 25;
            this.label1.Text = "Select Host";
            //
            // SelectHost
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lvAvailalbleHosts);
            this.Controls.Add(this.lAvailableHosts);
            this.Controls.Add(this.butAssess);
            this.Controls.Add(this.cbxHostAddress);
            this.Controls.Add(this.lHostAddress);
            this.Controls.Add(this.lPrompt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SelectHost";
            this.Size = new System.Drawing.Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
