/*
 * Builds the AWS settings for each Hyper-V machine chosen for migration, as one wizard page where
 * the user reviews the machines one at a time. Activating the page rebuilds the context's target
 * list from the source machines, in their order, and fills the subnet, bucket, instance-type and
 * machine selectors. Picking a machine in cbxSelectForReview loads its settings into the controls
 * through updateControls. Each control's change handler writes back into the target configuration
 * at that same selected index, so the selector's items and the target list must stay
 * index-aligned. Leaving the page copies the one chosen bucket to every machine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    internal sealed class AmazonConfiguration : WizardPage
    {
        private static readonly string[] startActionNames = new string[]
                                                                {
                                                                    "None",
                                                                    "Automatically restart previously running",
                                                                    "Always start this virtual machine automatically"
                                                                };

        private static readonly string[] stopActionNames = new string[]
                                                               {
                                                                   "Turn Off virtual machine",
                                                                   "Save the virtual machine state",
                                                                   "Shut down the guest operating system"
                                                               };


        /// <summary>
        /// InitializeComponent must run first because every control wired below is created there;
        /// handlers are attached only afterwards, so designer setup never reaches them.
        /// </summary>
        public AmazonConfiguration()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardAwsConfigurationHeader;
            lNameGroup.Text = MultipleResource.ConvertWizardVMConfigurationNameGroup;
            lName.Text = MultipleResource.ConvertWizardVMConfigurationName;

            // Two columns, adapter name and formatted MAC address; PopulateNetworkAdapters later
            // asks this header to refit the column widths after each refill.
            virtualNetworksHeader = new ListViewHeader(lvNetworks, new[] { 2, 1 }, new[] { "Network adapter", "MAC address" });
            virtualNetworksHeader.InitializeListViewHeader();

            txtName.TextChanged += OnNameChanged;

            comboBoxInstanceTypes.SelectedIndexChanged += comboBoxInstanceTypes_SelectedIndexChanged;
            comboBoxSubnets.SelectedValueChanged += comboBoxSubnets_SelectedValueChanged;

            cbxSelectForReview.SelectedIndexChanged += cbxSelectForReview_SelectedIndexChanged;
            checkBoxUseNetworkAdapters.CheckedChanged += checkBoxUseNetworkAdapters_CheckedChanged;
        }

        #region Control events
        /// <summary>
        /// Null when the hosting wizard is not a V2VWizard, which is why every handler and helper
        /// below checks it before reaching the context.
        /// </summary>
        public V2VWizard Wizard
        {
            get
            {
                return base.Wizard as V2VWizard;
            }
        }
        #endregion

        #region WizardPage overrides

        /// <summary>
        /// Continuing stays disabled until every machine's configuration is built, and then needs
        /// what UpdateCanContinue asks. If the context is incomplete, the early return leaves it
        /// disabled.
        /// </summary>
        protected override void OnPageActivated()
        {
            if (Wizard != null)
            {
                Wizard.SetCanContinue(false, false);
            }

            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.Engine == null) || (context.SourceSession == null) || (context.SourceVms == null))
            {
                return;
            }


            // Repaints the wizard now, so the disabled Next button shows before the slow engine
            // calls below.
            Wizard.Update();

            var oldCursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;

            // The finally block puts the previous cursor back even when an engine call throws.
            try
            {
                // The list is rebuilt on every activation so that index i matches source machine i
                // and item i of cbxSelectForReview. Settings survive because
                // createTargetVmConfiguration returns the object cached on the source machine,
                // though its Name is reset to the source name just below.
                if (context.TargetVmsConfiguration.Count > 0)
                {
                    context.TargetVmsConfiguration.Clear();
                }

                string[] vmsNames = new string[context.SourceVms.Count];

                for (int i = 0; i < context.SourceVms.Count; i++)
                {
                    vmsNames[i] = context.SourceVms[i].Name;
                    GuestConfiguration configuration = createTargetVmConfiguration(i);
                    configuration.Name = context.SourceVms[i].Name;

                    // The stored value must be a boxed bool, or the unboxing cast throws.
                    if (context.SourceVms[i].Properties.ContainsKey("createsnapshot"))
                    {
                        configuration.MakeSnapshot = (bool)context.SourceVms[i].Properties["createsnapshot"];
                    }
                    if (configuration != null)
                    {
                        context.TargetVmsConfiguration.Add(configuration);
                    }
                }

                ComboBox.ObjectCollection subnetsItems = this.comboBoxSubnets.Items;

                // The engine's result must be a List<string>. The items are added as plain
                // strings, which is what the subnet handler and updateControls cast SelectedItem
                // back to.
                object[] subnets = ((List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.Subnets, new object[0])).ToArray<object>();

                subnetsItems.Clear();
                subnetsItems.AddRange(subnets);
                // Subnets are filled first so that, when binding changes the selected index and
                // updateControls runs, a machine without a subnet can take the first one.
                cbxSelectForReview.DataSource = vmsNames;
                // With no ValueMember the items themselves are SelectedValue, and
                // UpdateCanContinue casts that to string. The bucket is chosen once for all
                // machines and applied in OnNextPage.
                comboBoxBuckets.DataSource = context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.Buckets, new object[0]);
                // Binds the dictionary's values as display text and its keys as SelectedValue. The
                // keys are what comboBoxInstanceTypes_SelectedIndexChanged casts to
                // AmazonInstanceTypes. Bound on the first activation only: binding selects the
                // first entry, which the handler would write over the shown machine's type.
                if (comboBoxInstanceTypes.DataSource == null)
                {
                    comboBoxInstanceTypes.DisplayMember = "Value";
                    comboBoxInstanceTypes.ValueMember = "Key";
                    comboBoxInstanceTypes.DataSource = new BindingSource(Migration.Amazon.AmazonInstanceTypesCollection.Instance.Dictionary, null);
                }
            }
            finally
            {
                Wizard.Cursor = oldCursor;
            }

            UpdateCanContinue();
        }

        protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if (context == null)
            {
                return;
            }
            // Every machine gets the bucket text shown now, replacing whatever S3Bucket
            // createTargetVmConfiguration set.
            foreach (GuestConfiguration targetVmConfiguration in context.TargetVmsConfiguration)
            {
                targetVmConfiguration.S3Bucket = comboBoxBuckets.Text;
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Reads only the controls, which show the machine under review, not every configuration.
        /// Example: name "web01", a bucket and a type selected, adapters unchecked gives true,
        /// whether or not a subnet is chosen.
        /// </summary>
        private void UpdateCanContinue()
        {

            bool canContinue = (txtName.TextLength > 0);
            canContinue = canContinue && !string.IsNullOrEmpty((string)comboBoxBuckets.SelectedValue);
            canContinue = canContinue && comboBoxInstanceTypes.SelectedValue != null;
            if (checkBoxUseNetworkAdapters.Checked)
            {
                canContinue = canContinue && !string.IsNullOrEmpty((string)comboBoxSubnets.SelectedItem);
            }
            Wizard.SetCanContinue(canContinue, false);
        }

        /// <summary>
        /// Fetches the configuration from the engine once per source machine and caches it in the
        /// machine's Properties under "GuestConfiguration". A cached entry of another type is
        /// replaced. Returns null when the context is incomplete.
        /// </summary>
        private GuestConfiguration createTargetVmConfiguration(int selected)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.Engine == null) || (context.SourceSession == null) || (context.SourceVms == null))
            {
                return null;
            }

            object result;

            GuestConfiguration guestConfiguration;

            if (!context.SourceVms[selected].Properties.TryGetValue("GuestConfiguration", out result) ||
                (guestConfiguration = result as GuestConfiguration) == null)
            {
                guestConfiguration = context.Engine.GetGuestConfiguration(context.SourceSession, context.SourceVms[selected].Id);
                guestConfiguration.S3Bucket = comboBoxBuckets.SelectedText;
                context.SourceVms[selected].Properties["GuestConfiguration"] = guestConfiguration;
            }

            return guestConfiguration;
        }

        /// <summary>
        /// selected must be a valid index into TargetVmsConfiguration. Setting the controls here
        /// raises their change handlers, which write the same values back into this machine's
        /// configuration.
        /// </summary>
        private void updateControls(int selected)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.TargetVmsConfiguration == null))
            {
                return;
            }
            GuestConfiguration targetConfiguration = context.TargetVmsConfiguration[selected];
            if (targetConfiguration == null)
            {
                return;
            }

            txtName.Text = targetConfiguration.Name;
            comboBoxInstanceTypes.SelectedValue = targetConfiguration.EC2InstanceType;
            // A machine with no subnet yet gets the first available one. That selection is
            // written to it here, as no change event fires when the combo already shows it.
            if (String.IsNullOrEmpty(targetConfiguration.EC2Subnet))
            {
                if (comboBoxSubnets.Items.Count > 0)
                {
                    comboBoxSubnets.SelectedIndex = 0;
                    targetConfiguration.EC2Subnet = (string)comboBoxSubnets.SelectedItem;
                }
            }
            else
            {
                comboBoxSubnets.SelectedItem = targetConfiguration.EC2Subnet;
            }

            // UseNetwork is stored as bool.ToString(), giving "True" or "False", hence the
            // case-insensitive compare. Changing Checked also runs
            // checkBoxUseNetworkAdapters_CheckedChanged, which enables or disables the subnet and
            // adapter controls.
            checkBoxUseNetworkAdapters.Checked = String.Equals(targetConfiguration.UseNetwork, "true", StringComparison.OrdinalIgnoreCase);

            // Detached while the rows are rebuilt and re-checked, so each single check does not
            // rewrite AwsNetworkAdapters with a partial set.
            lvNetworks.ItemChecked -= lvNetworks_ItemChecked;

            PopulateNetworkAdapters(targetConfiguration.NetworkAdapters);

            foreach (ListViewItem network in lvNetworks.Items)
            {
                network.Checked = false;
            }

            // Rows are matched to the saved adapters by Name, so every row sharing a saved name
            // comes back checked.
            if (targetConfiguration.AwsNetworkAdapters != null)
            {
                foreach (var networkAdapter in targetConfiguration.AwsNetworkAdapters)
                {
                    foreach (ListViewItem network in lvNetworks.Items)
                    {
                        if ((network.Tag as NetworkAdapter).Name == networkAdapter.Name)
                        {
                            network.Checked = true;
                        }
                    }
                }
            }
            lvNetworks.ItemChecked += lvNetworks_ItemChecked;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Rebuilds the whole adapter array from every checked row's Tag on each change. The array
        /// therefore follows row order, not the order of checking.
        /// </summary>
        void lvNetworks_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (sender != lvNetworks) || (cbxSelectForReview.SelectedIndex < 0))
            {
                return;
            }

            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].AwsNetworkAdapters =
                                                            (from network in (from ListViewItem network in lvNetworks.Items
                                                                              where network.Checked
                                                                              select network)
                                                             select (network.Tag as NetworkAdapter)).ToArray();
        }

        private void cbxSelectForReview_SelectedIndexChanged(object sender, EventArgs e)
        {
            updateControls(cbxSelectForReview.SelectedIndex);
        }

        /// <summary>
        /// The finally block also runs on the early return for null, so redrawing resumes and the
        /// columns are refitted even when the list is left empty.
        /// </summary>
        private void PopulateNetworkAdapters(NetworkAdapter[] networkAdapters)
        {
            lvNetworks.BeginUpdate();
            try
            {
                lvNetworks.Items.Clear();

                if (networkAdapters == null)
                {
                    return;
                }

                foreach (var networkAdapter in networkAdapters)
                {
                    // The first sub-item becomes the row's text. Tag keeps the adapter so checked
                    // rows map back to NetworkAdapter objects.
                    ListViewItem item = new ListViewItem(new[]
                                    {
                                        new ListViewItem.ListViewSubItem(null, networkAdapter.Name), 
                                        new ListViewItem.ListViewSubItem(null, BeautifyMacAddress(networkAdapter.Address))
                                    }, 0)
                    {
                        Tag = networkAdapter
                    };

                    lvNetworks.Items.Add(item);
                }
            }
            finally
            {
                lvNetworks.EndUpdate();
                virtualNetworksHeader.AdjustColumnWidths();
            }
        }

        /// <summary>
        /// Only a 12-character string is split into pairs, e.g. "AABBCCDDEEFF" becomes
        /// "AA:BB:CC:DD:EE:FF". A null, empty or other-length value shows as an empty string.
        /// </summary>
        private string BeautifyMacAddress(string source)
        {
            if (string.IsNullOrEmpty(source) || source.Length != 12)
            {
                return string.Empty;
            }
            else
            {
                return string.Format("{0}:{1}:{2}:{3}:{4}:{5}", source.Substring(0, 2), source.Substring(2, 2), source.Substring(4, 2), source.Substring(6, 2), source.Substring(8, 2), source.Substring(10, 2));
            }
        }

        /// <summary>
        /// Edits the Name of the machine under review. updateControls setting txtName.Text also
        /// lands here, rewriting the same name.
        /// </summary>
        private void OnNameChanged(object sender, EventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.TargetVmsConfiguration == null) || (sender != txtName))
            {
                return;
            }
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].Name = txtName.Text;
            UpdateCanContinue();

        }

        /// <summary>
        /// SelectedValue is a dictionary key from the binding made in OnPageActivated, so it
        /// unboxes to AmazonInstanceTypes.
        /// </summary>
        private void comboBoxInstanceTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.TargetVmsConfiguration == null) || (sender != comboBoxInstanceTypes))
            {
                return;
            }
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].EC2InstanceType = (Amazon.AmazonInstanceTypes)comboBoxInstanceTypes.SelectedValue;
            UpdateCanContinue();
        }

        /// <summary>
        /// The combo is filled with plain strings and has no binding, so the selected string itself
        /// is the subnet name.
        /// </summary>
        private void comboBoxSubnets_SelectedValueChanged(object sender, EventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.TargetVmsConfiguration == null) || (sender != comboBoxSubnets))
            {
                return;
            }
            context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex].EC2Subnet = (string)comboBoxSubnets.SelectedItem;
            UpdateCanContinue();
        }

        /// <summary>
        /// Whether the subnet label, subnet combo and adapter list can be used depends only on this
        /// box. All three start disabled in InitializeComponent.
        /// </summary>
        private void checkBoxUseNetworkAdapters_CheckedChanged(object sender, EventArgs e)
        {
            MigrationContext context = (Wizard == null ? null : Wizard.Context);
            if ((context == null) || (context.TargetVmsConfiguration == null) || (sender != checkBoxUseNetworkAdapters))
            {
                return;
            }
            labelSubnet.Enabled = checkBoxUseNetworkAdapters.Checked;
            comboBoxSubnets.Enabled = checkBoxUseNetworkAdapters.Checked;
            lvNetworks.Enabled = checkBoxUseNetworkAdapters.Checked;
            GuestConfiguration configuration = context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex];
            configuration.UseNetwork = checkBoxUseNetworkAdapters.Checked.ToString();

            // Clear list of network adapters, the rows shown checked too
            if (!checkBoxUseNetworkAdapters.Checked)
            {
                // ItemChecked is still attached here, so each unchecked row rebuilds
                // AwsNetworkAdapters. Setting null afterwards makes the final value null rather
                // than an empty array.
                foreach (ListViewItem network in lvNetworks.Items)
                {
                    network.Checked = false;
                }
                configuration.AwsNetworkAdapters = null;
            }
        }

        #endregion

        #region Component Designer generated code

        private Label lNameGroup;
        private Label lName;
        private TextBox txtName;
        private ErrorProvider errorProvider;
        private System.ComponentModel.IContainer components;
        private Label lPrompt;
        private ComboBox cbxSelectForReview;
        private Label label1;
        private ComboBox comboBoxBuckets;
        private Label lHostAddress;
        private Label label2;
        private ComboBox comboBoxInstanceTypes;
        private ListView lvNetworks;
        private Label lSelectForReview;
        /// <summary>
        /// Created in the constructor rather than in InitializeComponent.
        /// </summary>
        private ListViewHeader virtualNetworksHeader;
        private ComboBox comboBoxSubnets;
        private Label labelSubnet;
        private Label label5;
        private CheckBox checkBoxUseNetworkAdapters;

        /// <summary>
        /// The subnet label, subnet combo and adapter list are created disabled, and the review,
        /// bucket, instance-type and subnet combos only allow picking from their lists.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lName = new Label();
            this.lPrompt = new Label();
            this.lNameGroup = new Label();
            this.txtName = new TextBox();
            this.errorProvider = new ErrorProvider(this.components);
            this.cbxSelectForReview = new ComboBox();
            this.lSelectForReview = new Label();
            this.label1 = new Label();
            this.comboBoxBuckets = new ComboBox();
            this.lHostAddress = new Label();
            this.label2 = new Label();
            this.comboBoxInstanceTypes = new ComboBox();
            this.lvNetworks = new ListView();
            this.checkBoxUseNetworkAdapters = new CheckBox();
            this.labelSubnet = new Label();
            this.comboBoxSubnets = new ComboBox();
            this.label5 = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // lName
            // 
            this.lName.AutoSize = true;
            this.lName.Location = new Point(94, 81);
            this.lName.Margin = new Padding(2, 0, 2, 0);
            this.lName.Name = "lName";
            this.lName.Size = new Size(148, 17);
            this.lName.TabIndex = 2;
            this.lName.Text = "Virtual machine name:";
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lPrompt.ForeColor = Color.FromArgb(37, 37, 37);
            this.lPrompt.Location = new Point(-3, 65);
            this.lPrompt.Margin = new Padding(2, 0, 2, 0);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new Size(198, 20);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Review import configuration";
            // 
            // lNameGroup
            // 
            this.lNameGroup.AutoSize = true;
            this.lNameGroup.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lNameGroup.Location = new Point(-3, 205);
            this.lNameGroup.Margin = new Padding(2, 0, 2, 0);
            this.lNameGroup.Name = "lNameGroup";
            this.lNameGroup.Size = new Size(138, 19);
            this.lNameGroup.TabIndex = 1;
            this.lNameGroup.Text = "S3 Bucket object key:";
            // 
            // txtName
            // 
            this.txtName.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.txtName.Location = new Point(160, 200);
            this.txtName.Margin = new Padding(2);
            this.txtName.Name = "txtName";
            this.txtName.Size = new Size(320, 27);
            this.txtName.TabIndex = 3;
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // cbxSelectForReview
            // 
            this.cbxSelectForReview.BackColor = SystemColors.Window;
            this.cbxSelectForReview.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbxSelectForReview.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.cbxSelectForReview.FormattingEnabled = true;
            this.cbxSelectForReview.Location = new Point(160, 160);
            this.cbxSelectForReview.Margin = new Padding(2);
            this.cbxSelectForReview.Name = "cbxSelectForReview";
            this.cbxSelectForReview.Size = new Size(320, 28);
            this.cbxSelectForReview.TabIndex = 19;
            // 
            // lSelectForReview
            // 
            this.lSelectForReview.AutoSize = true;
            this.lSelectForReview.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.lSelectForReview.Location = new Point(-3, 165);
            this.lSelectForReview.Margin = new Padding(2, 0, 2, 0);
            this.lSelectForReview.Name = "lSelectForReview";
            this.lSelectForReview.Size = new Size(126, 19);
            this.lSelectForReview.TabIndex = 20;
            this.lSelectForReview.Text = "Select for review:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.Location = new Point(-3, 125);
            this.label1.Margin = new Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(122, 19);
            this.label1.TabIndex = 22;
            this.label1.Text = "Select S3 Bucket:";
            // 
            // comboBoxBuckets
            // 
            this.comboBoxBuckets.BackColor = SystemColors.Window;
            this.comboBoxBuckets.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxBuckets.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.comboBoxBuckets.FormattingEnabled = true;
            this.comboBoxBuckets.Location = new Point(160, 120);
            this.comboBoxBuckets.Margin = new Padding(2);
            this.comboBoxBuckets.Name = "comboBoxBuckets";
            this.comboBoxBuckets.Size = new Size(320, 28);
            this.comboBoxBuckets.TabIndex = 21;
            // 
            // lHostAddress
            // 
            this.lHostAddress.AutoSize = true;
            this.lHostAddress.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lHostAddress.Location = new Point(157, 95);
            this.lHostAddress.Margin = new Padding(2, 0, 2, 0);
            this.lHostAddress.Name = "lHostAddress";
            this.lHostAddress.Size = new Size(84, 17);
            this.lHostAddress.TabIndex = 23;
            this.lHostAddress.Text = "Select bucket";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.label2.Location = new Point(-3, 245);
            this.label2.Margin = new Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(96, 19);
            this.label2.TabIndex = 25;
            this.label2.Text = "Instance Type:";
            // 
            // comboBoxInstanceTypes
            // 
            this.comboBoxInstanceTypes.BackColor = SystemColors.Window;
            this.comboBoxInstanceTypes.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxInstanceTypes.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.comboBoxInstanceTypes.FormattingEnabled = true;
            this.comboBoxInstanceTypes.Location = new Point(160, 240);
            this.comboBoxInstanceTypes.Margin = new Padding(2);
            this.comboBoxInstanceTypes.Name = "comboBoxInstanceTypes";
            this.comboBoxInstanceTypes.Size = new Size(320, 28);
            this.comboBoxInstanceTypes.TabIndex = 24;
            // 
            // lvNetworks
            // 
            this.lvNetworks.CheckBoxes = true;
            this.lvNetworks.Enabled = false;
            this.lvNetworks.FullRowSelect = true;
            this.lvNetworks.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvNetworks.HideSelection = false;
            this.lvNetworks.Location = new Point(0, 355);
            this.lvNetworks.Name = "lvNetworks";
            this.lvNetworks.Size = new Size(480, 100);
            this.lvNetworks.TabIndex = 26;
            this.lvNetworks.UseCompatibleStateImageBehavior = false;
            this.lvNetworks.View = View.Details;
            // 
            // checkBoxUseNetworkAdapters
            // 
            this.checkBoxUseNetworkAdapters.AutoSize = true;
            this.checkBoxUseNetworkAdapters.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.checkBoxUseNetworkAdapters.Location = new Point(0, 295);
            this.checkBoxUseNetworkAdapters.Name = "checkBoxUseNetworkAdapters";
            this.checkBoxUseNetworkAdapters.Size = new Size(187, 23);
            this.checkBoxUseNetworkAdapters.TabIndex = 27;
            this.checkBoxUseNetworkAdapters.Text = "Migrate network adapters";
            this.checkBoxUseNetworkAdapters.UseVisualStyleBackColor = true;
            // 
            // labelSubnet
            // 
            this.labelSubnet.AutoSize = true;
            this.labelSubnet.Enabled = false;
            this.labelSubnet.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.labelSubnet.Location = new Point(30, 325);
            this.labelSubnet.Margin = new Padding(2, 0, 2, 0);
            this.labelSubnet.Name = "labelSubnet";
            this.labelSubnet.Size = new Size(51, 17);
            this.labelSubnet.TabIndex = 28;
            this.labelSubnet.Text = "Subnet:";
            // 
            // comboBoxSubnets
            // 
            this.comboBoxSubnets.BackColor = SystemColors.Window;
            this.comboBoxSubnets.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxSubnets.Enabled = false;
            this.comboBoxSubnets.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.comboBoxSubnets.FormattingEnabled = true;
            this.comboBoxSubnets.Location = new Point(160, 320);
            this.comboBoxSubnets.Margin = new Padding(2);
            this.comboBoxSubnets.Name = "comboBoxSubnets";
            this.comboBoxSubnets.Size = new Size(320, 28);
            this.comboBoxSubnets.TabIndex = 29;
            // 
            // label5
            // 
            this.label5.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.label5.ForeColor = Color.FromArgb(37, 37, 37);
            this.label5.Location = new Point(-3, 30);
            this.label5.Margin = new Padding(0);
            this.label5.Name = "label5";
            this.label5.Size = new Size(413, 37);
            this.label5.TabIndex = 44;
            this.label5.Text = "Amazon Configuration";
            // 
            // AmazonConfiguration
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label5);
            this.Controls.Add(this.comboBoxSubnets);
            this.Controls.Add(this.labelSubnet);
            this.Controls.Add(this.checkBoxUseNetworkAdapters);
            this.Controls.Add(this.lvNetworks);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBoxInstanceTypes);
            this.Controls.Add(this.lHostAddress);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxBuckets);
            this.Controls.Add(this.lSelectForReview);
            this.Controls.Add(this.cbxSelectForReview);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lNameGroup);
            this.Controls.Add(this.lPrompt);
            this.Margin = new Padding(0);
            this.Name = "AmazonConfiguration";
            this.Size = new Size(480, 456);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
