/*
 * Collects Azure target settings for each source VM of a migration and decides when the wizard may
 * move on. On activation the page asks the engine for the target's storage containers, VM sizes
 * and virtual networks. It binds them to the controls and fills context.TargetVmsConfiguration
 * with one cached GuestConfiguration per source VM, in source order. Choosing a network makes the
 * page query its subnets, and choosing a subnet queries its network interfaces, each binding
 * feeding the next handler. Every edit handler writes into the configuration at the review list's
 * selected index and then calls UpdateCanContinue, so that index and the configuration list must
 * stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using LorreTro.Migration.EasyConvertor.Wizard.Common;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.Azure
{
    /// <summary>
    /// Page where each source VM gets its Azure settings. Continue is enabled only while every VM's
    /// configuration has all of them filled in.
    /// </summary>
    internal class AzureResources : WizardPage
    {
        /// <summary>
        /// Inserted at the top of every interface list and turned back into null in
        /// NICsTextChanged, so selecting it never counts as a chosen interface name.
        /// </summary>
        private const string NewNicPrompt = "Enter name of new network interface";

        public AzureResources()
        {
            InitializeComponent();
            this.StepName = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardAzureResourcesHeader;

            this._comboBoxSelectForReview.SelectedIndexChanged += new EventHandler(this.SelectForReviewSelectedIndexChanged);
            this._textBoxName.TextChanged += new EventHandler(this.NameTextChanged);
            // The storage container and interface boxes are editable, so TextChanged is used for
            // them: it catches typed names as well as list picks, and fires on each keystroke.
            this._comboBoxStorageContainer.TextChanged += new EventHandler(this.StorageContainerTextChanged);
            this._comboBoxVMSizes.SelectedIndexChanged += new EventHandler(this.VMSizesSelectedIndexChanged);
            this._comboBoxVirtualNetworks.SelectedIndexChanged += new EventHandler(this.VirtualNetworksSelectedIndexChanged);
            this._comboBoxSubnets.SelectedIndexChanged += new EventHandler(this.SubnetsSelectedIndexChanged);
            this._comboBoxPlatform.SelectedIndexChanged += new EventHandler(this.PlatformSelectedIndexChanged);
            this._comboBoxNICs.TextChanged += new EventHandler(this.NICsTextChanged);
        }

        /// <summary>
        /// Runs on every activation and rebuilds both the lists and the per-VM configurations from
        /// scratch. TargetVmsConfiguration is used below without a null check, so the context must
        /// supply it whenever the other members are present.
        /// </summary>
        protected override void OnPageActivated()
        {
            if (null != this.Wizard)
            {
                // Continue stays disabled while loading, and also when the context is incomplete
                // and the method returns early.
                this.Wizard.SetCanContinue(false, false);
            }

            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.Engine ||
                null == context.SourceSession ||
                null == context.TargetSession ||
                null == context.SourceVms)
                return;

            // Repaints the page before the blocking engine calls below.
            this.Wizard.Update();

            var oldCursor = this.Wizard.Cursor;
            this.Wizard.Cursor = Cursors.WaitCursor;

            try
            {
                // The engine returns an object that is cast to List<string>. Any other type throws
                // here, the finally block restores the cursor, and the exception leaves the page.
                List<string> containers = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.Containers);
                // On a repeat activation the review list still holds its old index, so handlers
                // raised by these bindings write into the previous entries. Those are the same
                // cached objects that the loop below overwrites.
                this._comboBoxStorageContainer.DataSource = new BindingSource(containers, null);

                List<string> sizes = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.VMSizes);
                this._comboBoxVMSizes.DataSource = new BindingSource(sizes, null);

                List<string> networks = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.VirtualNetworks);
                // Binding the networks raises VirtualNetworksSelectedIndexChanged, which fills
                // subnets and then interfaces. So, when the list is not empty, the subnet text
                // read in the loop below is already set.
                this._comboBoxVirtualNetworks.DataSource = new BindingSource(networks, null);

                // Index 0 is "Windows", the first item added in InitializeComponent.
                this._comboBoxPlatform.SelectedIndex = 0;

                if (0 < context.TargetVmsConfiguration.Count)
                {
                    // The list is emptied so that activating the page again does not append a
                    // second entry per VM and shift the indexes.
                    context.TargetVmsConfiguration.Clear();
                }

                // If the loop returns early, this array is never bound, so the review list keeps
                // whatever it showed before.
                var vmNames = new string[context.SourceVms.Count];

                for (var index = 0; index < context.SourceVms.Count; ++index)
                {
                    vmNames[index] = context.SourceVms[index].Name;
                    // The same cached object is reused on each activation. Fields the loop does
                    // not assign, such as AzureNICName, keep what was entered earlier.
                    var guestConfiguration = createTargetVmConfiguration(index);
                    // Without a configuration the VM can't be set up, and skipping it would shift
                    // the VMs after it, so the page stops here with continue disabled (binding the
                    // networks above may have enabled it).
                    if (null == guestConfiguration)
                    {
                        this.Wizard.SetCanContinue(false, false);
                        return;
                    }
                    // Each activation resets these fields to the source name and the current list
                    // selections, so earlier edits to them are lost. Only AzureNICName and, when
                    // the flag is absent, MakeSnapshot carry over.
                    guestConfiguration.Name = context.SourceVms[index].Name;
                    // SelectedValue is null when the engine returned an empty list; the blank
                    // value then keeps Continue disabled.
                    guestConfiguration.AzureStorageContainerName = (string)_comboBoxStorageContainer.SelectedValue;
                    guestConfiguration.AzureVMSize = (string)_comboBoxVMSizes.SelectedValue;
                    // All VMs start on the same platform, the one selected at index 0 just above.
                    guestConfiguration.AzureTargetPlatform = _comboBoxPlatform.Text;
                    guestConfiguration.AzureVirtualNetwork = _comboBoxVirtualNetworks.Text;
                    // Text here is the subnet's displayed Value, while the network is stored by
                    // its name, which for a plain string list is also its Text.
                    guestConfiguration.AzureSubnet = _comboBoxSubnets.Text;

                    // MakeSnapshot is overridden only when the source VM carries the flag. The
                    // stored value must be a bool or the cast throws.
                    if (context.SourceVms[index].Properties.ContainsKey("createsnapshot"))
                        guestConfiguration.MakeSnapshot = (bool)context.SourceVms[index].Properties["createsnapshot"];

                    if (null != guestConfiguration)
                        context.TargetVmsConfiguration.Add(guestConfiguration);
                }

                // This is bound last because binding raises SelectForReviewSelectedIndexChanged,
                // which indexes TargetVmsConfiguration, so that list must be filled first.
                // vmNames, the review list and TargetVmsConfiguration share one index per source
                // VM.
                this._comboBoxSelectForReview.DataSource = vmNames;
            }
            finally
            {
                // The cursor is restored even if an engine call throws. In that case the exception
                // skips the final call, so continue stays disabled.
                this.Wizard.Cursor = oldCursor;
            }

            // On a first visit the review index was -1 while the interfaces were bound, so no
            // interface name was written. Continue therefore stays disabled until each VM gets an
            // interface, unless the engine's configuration already carried one.
            this.UpdateCanContinue();
        }

        protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
        {

        }

        /// <summary>
        /// selected must be a valid index into SourceVms. Returns null when the context lacks its
        /// engine, source session or VM list, or when the engine itself yields null.
        /// </summary>
        private GuestConfiguration createTargetVmConfiguration(int selected)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.Engine ||
                null == context.SourceSession ||
                null == context.SourceVms)
                return null;

            object configuration;
            GuestConfiguration guestConfiguration;

            // The configuration is fetched from the engine once per VM and cached in its
            // Properties. A missing entry, or one that is not a GuestConfiguration, is replaced.
            if (!context.SourceVms[selected].Properties.TryGetValue("GuestConfiguration", out configuration) ||
                null == (guestConfiguration = configuration as GuestConfiguration))
            {
                // A null result is cached as well, but the as-test above treats a null entry like
                // a missing one, so the next activation asks the engine again.
                guestConfiguration = context.Engine.GetGuestConfiguration(context.SourceSession, context.SourceVms[selected].Id);
                context.SourceVms[selected].Properties["GuestConfiguration"] = guestConfiguration;
            }

            return guestConfiguration;
        }

        private void SelectForReviewSelectedIndexChanged(object sender, EventArgs e)
        {
            this.UpdateControls(this._comboBoxSelectForReview.SelectedIndex);
        }

        /// <summary>
        /// The name, container and network interface typed per VM are pushed back to the controls;
        /// the lists keep their current selection when another VM is reviewed.
        /// </summary>
        private void UpdateControls(int selected)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context || null == context.TargetVmsConfiguration)
                return;

            // selected comes from the review list, whose items are the source VMs in the same
            // order as this list.
            var configuration = context.TargetVmsConfiguration[selected];

            if (null == configuration)
                return;

            // When the text differs, setting it raises the matching TextChanged handler, which
            // writes the same value back into this entry and rechecks Continue.
            this._textBoxName.Text = configuration.Name;
            this._comboBoxStorageContainer.Text = configuration.AzureStorageContainerName;
            // A change here raises NICsTextChanged, which also overwrites this VM's network and
            // subnet with what the lists currently show. A null AzureNICName shows as empty text
            // and is then stored back as an empty string.
            this._comboBoxNICs.Text = configuration.AzureNICName;
        }

        /// <summary>
        /// The combo box is editable, so Text rather than SelectedValue is stored, letting the user
        /// type a container name that is not in the list.
        /// </summary>
        private void StorageContainerTextChanged(object sender, EventArgs e)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            // A negative index means no VM is selected yet, as while the page is loading, so there
            // is no entry to write.
            if (null == context ||
                null == context.TargetVmsConfiguration ||
                sender != this._comboBoxStorageContainer ||
                0 > this._comboBoxSelectForReview.SelectedIndex)
                return;

            context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].AzureStorageContainerName = this._comboBoxStorageContainer.Text;
            this.UpdateCanContinue();
        }

        /// <summary>
        /// The sizes box is a drop-down list, so SelectedValue is always one of the engine's size
        /// strings, or null when the list is empty.
        /// </summary>
        private void VMSizesSelectedIndexChanged(object sender, EventArgs e)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.TargetVmsConfiguration ||
                sender != this._comboBoxVMSizes ||
                0 > this._comboBoxSelectForReview.SelectedIndex)
                return;

            context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].AzureVMSize = (string)this._comboBoxVMSizes.SelectedValue;
            this.UpdateCanContinue();
        }

        private void SubnetsSelectedIndexChanged(object sender, EventArgs e)
        {
            // The list is cleared first so interfaces of the previous subnet are not left listed
            // when the method returns early.
            this._comboBoxNICs.DataSource = null;
            this._comboBoxNICs.Refresh();

            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context || null == context.TargetVmsConfiguration)
                return;

            // SelectedValue is the dictionary Key and is what the engine is queried with, while
            // Text, stored below, is the displayed Value. For an entry with Key "a" and Value "b",
            // the lookup uses "a" and AzureSubnet gets "b".
            string subnet = (string)this._comboBoxSubnets.SelectedValue;

            if (string.IsNullOrEmpty(subnet))
                return;

            // During the first load no VM is selected yet, so nothing is written here; the loop in
            // OnPageActivated stores the subnet instead.
            if (0 <= this._comboBoxSelectForReview.SelectedIndex)
            {
                context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].AzureSubnet = this._comboBoxSubnets.Text;
            }

            var oldCursor = this.Wizard.Cursor;
            this.Wizard.Cursor = Cursors.WaitCursor;

            List<string> interfaces = (List<string>)context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.NetworkInterfaces, subnet);

            // The prompt is placed at index 0 so it is the initial entry. The combo box is
            // editable, so the user can type a new name in its place.
            interfaces.Insert(0, NewNicPrompt);

            // Binding selects the prompt at index 0, so when a VM is selected NICsTextChanged sets
            // its AzureNICName to null. Picking another subnet thus discards the earlier interface
            // until a new one is picked or typed.
            this._comboBoxNICs.DataSource = new BindingSource(interfaces, null);
            this._comboBoxNICs.Refresh();

            this.Wizard.Cursor = oldCursor;

            this.UpdateCanContinue();
        }

        private void VirtualNetworksSelectedIndexChanged(object sender, EventArgs e)
        {
            // The list is cleared first so subnets of the previous network are not left listed
            // when the method returns early.
            this._comboBoxSubnets.DataSource = null;
            this._comboBoxSubnets.Refresh();

            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context || null == context.TargetVmsConfiguration)
                return;

            // The network name is both the engine's lookup key for subnets and the value stored
            // for the VM.
            string vn = (string)this._comboBoxVirtualNetworks.SelectedValue;

            if (string.IsNullOrEmpty(vn))
                return;

            if (0 <= this._comboBoxSelectForReview.SelectedIndex)
            {
                // For a bound list of strings SelectedValue equals the shown text, so this stores
                // the network name.
                context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].AzureVirtualNetwork = (string)this._comboBoxVirtualNetworks.SelectedValue;
            }

            var oldCursor = this.Wizard.Cursor;
            this.Wizard.Cursor = Cursors.WaitCursor;

            var subnets = (Dictionary<string, string>) context.Engine.GetPropertyValue(context.TargetSession, PlatformProperties.Subnets, vn);

            // These are set before the data source so the events raised by binding already see
            // SelectedValue as the string Key. Otherwise the cast in SubnetsSelectedIndexChanged
            // would meet a KeyValuePair.
            this._comboBoxSubnets.ValueMember = "Key";
            this._comboBoxSubnets.DisplayMember = "Value";

            // Assigning the data source raises SelectedIndexChanged at once, so
            // SubnetsSelectedIndexChanged runs here and loads the interfaces for the first subnet.
            this._comboBoxSubnets.DataSource = new BindingSource(subnets, null);
            this._comboBoxSubnets.Refresh();

            this.Wizard.Cursor = oldCursor;

            this.UpdateCanContinue();
        }

        /// <summary>
        /// Runs on every keystroke as well as on list picks. Typing "nic1" leaves AzureNICName as
        /// "nic1", while reselecting the prompt sets it back to null.
        /// </summary>
        private void NICsTextChanged(object sender, EventArgs e)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.TargetVmsConfiguration ||
                sender != this._comboBoxNICs ||
                0 > this._comboBoxSelectForReview.SelectedIndex)
                return;

            var guestConfiguration = context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex];

            // Network and subnet are written again together with the interface name so the three
            // stored values match what is currently shown.
            guestConfiguration.AzureVirtualNetwork = (string)this._comboBoxVirtualNetworks.SelectedValue;
            guestConfiguration.AzureSubnet = this._comboBoxSubnets.Text;
            // The prompt is no name: it stays empty until a name is typed or a NIC chosen.
            guestConfiguration.AzureNICName = this._comboBoxNICs.Text == NewNicPrompt ? null : this._comboBoxNICs.Text;

            this.UpdateCanContinue();
        }

        /// <summary>
        /// Runs per keystroke; clearing the box leaves a blank name, which keeps Continue disabled.
        /// </summary>
        private void NameTextChanged(object sender, EventArgs e)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.TargetVmsConfiguration ||
                sender != this._textBoxName ||
                0 > this._comboBoxSelectForReview.SelectedIndex)
                return;

            context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].Name = this._textBoxName.Text;
            this.UpdateCanContinue();
        }

        /// <summary>
        /// Setting SelectedIndex to 0 during activation also raises this handler; it writes only
        /// once a VM is selected in the review list.
        /// </summary>
        private void PlatformSelectedIndexChanged(object sender, EventArgs e)
        {
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context ||
                null == context.TargetVmsConfiguration ||
                sender != this._comboBoxPlatform ||
                0 > this._comboBoxSelectForReview.SelectedIndex)
                return;

            context.TargetVmsConfiguration[this._comboBoxSelectForReview.SelectedIndex].AzureTargetPlatform = this._comboBoxPlatform.Text;
            this.UpdateCanContinue();
        }

        /// <summary>
        /// Continue is enabled only when every configuration has all seven values non-blank; any
        /// early return leaves it disabled. An empty list enables it.
        /// </summary>
        private void UpdateCanContinue()
        {
            this.Wizard.SetCanContinue(false, false);
            MigrationContext context = null == this.Wizard ? null : this.Wizard.Context;

            if (null == context || null == context.TargetVmsConfiguration)
                return;

            // Entries are not null here because the page adds only non-null configurations. With
            // two VMs where the second has no interface name, the loop returns at that check and
            // Continue stays disabled.
            foreach (var guestConfiguration in context.TargetVmsConfiguration)
            {
                if (string.IsNullOrWhiteSpace(guestConfiguration.Name))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureStorageContainerName))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureVMSize))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureVirtualNetwork))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureSubnet))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureNICName))
                    return;

                if (string.IsNullOrWhiteSpace(guestConfiguration.AzureTargetPlatform))
                    return;
            }

            this.Wizard.SetCanContinue(true, false);
        }

        /// <summary>
        /// Attached in InitializeComponent alongside VirtualNetworksSelectedIndexChanged; its body
        /// is empty, so all work for a network change happens in the other handler.
        /// </summary>
        private void _comboBoxVirtualNetworks_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// This is null when the host wizard is not a V2VWizard, which is why the methods check it.
        /// </summary>
        public V2VWizard Wizard
        {
            get
            {
                return base.Wizard as V2VWizard;
            }
        }

        /// <summary>
        /// Disposes the designer container when one exists, then lets the base class dispose the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lSelectForReview;
        /// <summary>
        /// Its SelectedIndex is the shared index every edit handler uses to pick the entry in
        /// TargetVmsConfiguration; -1 means no VM is selected and nothing is written.
        /// </summary>
        private System.Windows.Forms.ComboBox _comboBoxSelectForReview;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.TextBox _textBoxName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        /// <summary>
        /// Editable, unlike the other list boxes except the interface box, so a container name not
        /// offered by the engine can be typed.
        /// </summary>
        private System.Windows.Forms.ComboBox _comboBoxStorageContainer;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox _comboBoxVMSizes;
        private System.Windows.Forms.ComboBox _comboBoxVirtualNetworks;
        private System.Windows.Forms.Label label4;
        private Label label6;
        /// <summary>
        /// Editable, so a new interface name can replace the prompt.
        /// </summary>
        private ComboBox _comboBoxNICs;
        private Label label5;
        /// <summary>
        /// Bound to the engine's subnet dictionary, with Key as the value and Value as the
        /// displayed text.
        /// </summary>
        private ComboBox _comboBoxSubnets;
        /// <summary>
        /// Offers only the two fixed entries added in InitializeComponent.
        /// </summary>
        private ComboBox _comboBoxPlatform;
        private Label label7;
        private Label label8;

        /// <summary>
        /// Builds the fixed layout. The review, size, network, subnet and platform boxes are
        /// drop-down lists that allow only picks, while the storage container and interface boxes
        /// keep the default editable style that the text handlers rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.lSelectForReview = new System.Windows.Forms.Label();
            this._comboBoxSelectForReview = new System.Windows.Forms.ComboBox();
            this.lPrompt = new System.Windows.Forms.Label();
            this._textBoxName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this._comboBoxStorageContainer = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this._comboBoxVMSizes = new System.Windows.Forms.ComboBox();
            this._comboBoxVirtualNetworks = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this._comboBoxNICs = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this._comboBoxSubnets = new System.Windows.Forms.ComboBox();
            this._comboBoxPlatform = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lSelectForReview
            // 
            this.lSelectForReview.AutoSize = true;
            this.lSelectForReview.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.lSelectForReview.Location = new System.Drawing.Point(-3, 125);
            this.lSelectForReview.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lSelectForReview.Name = "lSelectForReview";
            this.lSelectForReview.Size = new System.Drawing.Size(126, 19);
            this.lSelectForReview.TabIndex = 22;
            this.lSelectForReview.Text = "Select for review:";
            // 
            // _comboBoxSelectForReview
            // 
            this._comboBoxSelectForReview.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxSelectForReview.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._comboBoxSelectForReview.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxSelectForReview.FormattingEnabled = true;
            this._comboBoxSelectForReview.Location = new System.Drawing.Point(160, 120);
            this._comboBoxSelectForReview.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxSelectForReview.Name = "_comboBoxSelectForReview";
            this._comboBoxSelectForReview.Size = new System.Drawing.Size(320, 28);
            this._comboBoxSelectForReview.TabIndex = 21;
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.lPrompt.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
            this.lPrompt.Location = new System.Drawing.Point(-3, 65);
            this.lPrompt.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(198, 20);
            this.lPrompt.TabIndex = 23;
            this.lPrompt.Text = "Review import configuration";
            // 
            // _textBoxName
            // 
            this._textBoxName.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._textBoxName.Location = new System.Drawing.Point(160, 160);
            this._textBoxName.Margin = new System.Windows.Forms.Padding(2);
            this._textBoxName.Name = "_textBoxName";
            this._textBoxName.Size = new System.Drawing.Size(320, 27);
            this._textBoxName.TabIndex = 24;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(-3, 165);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(158, 19);
            this.label1.TabIndex = 25;
            this.label1.Text = "Virtual machine name:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(-3, 205);
            this.label3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(136, 19);
            this.label3.TabIndex = 29;
            this.label3.Text = "Storage Container:";
            // 
            // _comboBoxStorageContainer
            // 
            this._comboBoxStorageContainer.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxStorageContainer.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxStorageContainer.FormattingEnabled = true;
            this._comboBoxStorageContainer.Location = new System.Drawing.Point(160, 200);
            this._comboBoxStorageContainer.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxStorageContainer.Name = "_comboBoxStorageContainer";
            this._comboBoxStorageContainer.Size = new System.Drawing.Size(320, 28);
            this._comboBoxStorageContainer.TabIndex = 28;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(-3, 245);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(146, 19);
            this.label2.TabIndex = 31;
            this.label2.Text = "Virtual machine size:";
            // 
            // _comboBoxVMSizes
            // 
            this._comboBoxVMSizes.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxVMSizes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._comboBoxVMSizes.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxVMSizes.FormattingEnabled = true;
            this._comboBoxVMSizes.Location = new System.Drawing.Point(160, 240);
            this._comboBoxVMSizes.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxVMSizes.Name = "_comboBoxVMSizes";
            this._comboBoxVMSizes.Size = new System.Drawing.Size(320, 28);
            this._comboBoxVMSizes.TabIndex = 32;
            // 
            // _comboBoxVirtualNetworks
            // 
            this._comboBoxVirtualNetworks.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxVirtualNetworks.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._comboBoxVirtualNetworks.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxVirtualNetworks.FormattingEnabled = true;
            this._comboBoxVirtualNetworks.Location = new System.Drawing.Point(160, 320);
            this._comboBoxVirtualNetworks.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxVirtualNetworks.Name = "_comboBoxVirtualNetworks";
            this._comboBoxVirtualNetworks.Size = new System.Drawing.Size(320, 28);
            this._comboBoxVirtualNetworks.TabIndex = 34;
            this._comboBoxVirtualNetworks.SelectedIndexChanged += new System.EventHandler(this._comboBoxVirtualNetworks_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(-3, 325);
            this.label4.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(117, 19);
            this.label4.TabIndex = 33;
            this.label4.Text = "Virtual network:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(-3, 405);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(134, 19);
            this.label6.TabIndex = 38;
            this.label6.Text = "Network interface:";
            // 
            // _comboBoxNICs
            // 
            this._comboBoxNICs.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxNICs.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxNICs.FormattingEnabled = true;
            this._comboBoxNICs.Location = new System.Drawing.Point(160, 400);
            this._comboBoxNICs.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxNICs.Name = "_comboBoxNICs";
            this._comboBoxNICs.Size = new System.Drawing.Size(320, 28);
            this._comboBoxNICs.TabIndex = 37;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(-3, 365);
            this.label5.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(59, 19);
            this.label5.TabIndex = 35;
            this.label5.Text = "Subnet:";
            // 
            // _comboBoxSubnets
            // 
            this._comboBoxSubnets.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxSubnets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._comboBoxSubnets.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxSubnets.FormattingEnabled = true;
            this._comboBoxSubnets.Location = new System.Drawing.Point(160, 360);
            this._comboBoxSubnets.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxSubnets.Name = "_comboBoxSubnets";
            this._comboBoxSubnets.Size = new System.Drawing.Size(320, 28);
            this._comboBoxSubnets.TabIndex = 36;
            // 
            // _comboBoxPlatform
            // 
            this._comboBoxPlatform.BackColor = System.Drawing.SystemColors.Window;
            this._comboBoxPlatform.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._comboBoxPlatform.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this._comboBoxPlatform.FormattingEnabled = true;
            this._comboBoxPlatform.Items.AddRange(new object[] {
            "Windows",
            "Linux"});
            this._comboBoxPlatform.Location = new System.Drawing.Point(160, 280);
            this._comboBoxPlatform.Margin = new System.Windows.Forms.Padding(2);
            this._comboBoxPlatform.Name = "_comboBoxPlatform";
            this._comboBoxPlatform.Size = new System.Drawing.Size(320, 28);
            this._comboBoxPlatform.TabIndex = 40;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Segoe UI", 14F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(-3, 285);
            this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(72, 19);
            this.label7.TabIndex = 39;
            this.label7.Text = "Platform:";
            // 
            // label8
            // 
            this.label8.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.label8.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
            this.label8.Location = new System.Drawing.Point(-6, 30);
            this.label8.Margin = new System.Windows.Forms.Padding(0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(413, 37);
            this.label8.TabIndex = 43;
            this.label8.Text = "Azure Resources";
            // 
            // AzureResources
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.label8);
            this.Controls.Add(this._comboBoxPlatform);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this._comboBoxNICs);
            this.Controls.Add(this._comboBoxSubnets);
            this.Controls.Add(this.label5);
            this.Controls.Add(this._comboBoxVirtualNetworks);
            this.Controls.Add(this.label4);
            this.Controls.Add(this._comboBoxVMSizes);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this._comboBoxStorageContainer);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._textBoxName);
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.lSelectForReview);
            this.Controls.Add(this._comboBoxSelectForReview);
            this.Name = "AzureResources";
            this.Size = new System.Drawing.Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
