/*
 * Wizard page that collects where the converted virtual machine and its virtual disks will be
 * stored on the target host, and which of that host's virtual networks it connects to. When the
 * page is activated, it fetches the host configuration through the migration context's engine. It
 * then fills the VM path with the host's default location, derives the disk path from it, and
 * lists the host's networks with checkboxes. Editing either path re-checks whether the wizard may
 * continue, and the Browse buttons open a directory picker on the target host. On Next, the paths
 * and the checked networks are written into the migration context.
 */
using System;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.ManagementModelV2;
using System.Management;
using System.Linq;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using Resource = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource;


namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
    internal sealed partial class HostResources : WizardPage
    {
        /// <summary>
        /// Null-checked in OnSizeChanged because InitializeComponent sets Size, which can raise
        /// that event before the constructor assigns this field.
        /// </summary>
        private ListViewHeader virtualNetworksHeader;
        /// <summary>
        /// Cache filled lazily by the Host property and cleared on every activation, so the engine
        /// is queried again each time the page is shown.
        /// </summary>
        private ManagedEntity host;

        public HostResources()
        {
            InitializeComponent();

            StepName = Resource.ConvertWizardHostResourcesHeader;
            lPrompt.Text = Resource.ConvertWizardHostResourcesPrompt;
            lSelectedHost.Text = Resource.ConvertWizardHostResourcesSelectedHost;
            lVMPathGroup.Text = Resource.ConvertWizardHostResourcesVirtualMachinePathsGroup;
            lStoreVMLocation.Text = Resource.ConvertWizardHostResourcesVMLocation;
            lStoreVMDiskLocation.Text = Resource.ConvertWizardHostResourcesVMDiskLocation;
            lVirtualNetworksGroup.Text = Resource.ConvertWizardHostResourcesVirtualNetworksGroup;
            lVirtualNetworks.Text = Resource.ConvertWizardHostResourcesVirtualNetworks;

            // Initialize list header
            virtualNetworksHeader = new ListViewHeader(lvNetworks, new[] { 2, 1 }, new[] {  Resource.VirtualNetworkHeader, 
                                                                                            Resource.ConnectionTypeHeader});
            virtualNetworksHeader.InitializeListViewHeader();

            // Both path boxes share one handler, so any edit re-runs AdjustCanContinue.
            txtStoreVMPath.TextChanged += OnPathTextChanged;
            txtStoreVMDiskPath.TextChanged += OnPathTextChanged;
            butBrowseVMLocation.Click += OnBrowseVMLocation;
            butBrowseVMDiskLocation.Click += OnBrowseVHDLocation;
        }

        public ESXToHyperVSimpleWizard Wizard
        {
            get { return base.Wizard as ESXToHyperVSimpleWizard; }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            if (virtualNetworksHeader != null)
                virtualNetworksHeader.AdjustColumnWidths();            
        }

        protected override void OnPageActivated()
        {
            // If no host or HostConfiguration is found, the page is left as it was and the
            // continue state is not recomputed.
            host = null;
            HostConfiguration hostConfiguration;
            if (Host == null || (hostConfiguration = Utils.GetManagedEntityProperty(Host, "HostConfiguration") as HostConfiguration) == null)
                return;

            lSelectedHostName.Text = hostConfiguration.Name;
            txtStoreVMPath.Text = hostConfiguration.DefaultVMLocation;
            // Example: default location "D:\VMs" with target VM name "web01" gives "D:\VMs\web01".
            txtStoreVMDiskPath.Text = GetDisksLocation(txtStoreVMPath.Text);
            PopulateVirtualNetworks(hostConfiguration.VirtualNetworks);
            AdjustCanContinue();
        }

        protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            // Missing context or target configuration, or an empty path, blocks navigation only
            // when the move is cancelable; otherwise nothing is saved.
            if (context == null || context.TargetVmConfiguration == null || lvNetworks == null || txtStoreVMPath.TextLength == 0 || txtStoreVMDiskPath.TextLength == 0)
            {
                e.Cancel = isCancelable;
                return;
            }

            context.TargetVmConfiguration.Location = txtStoreVMPath.Text;
            context.TargetVHDPath = txtStoreVMDiskPath.Text;
            // Each item's Tag holds the VirtualNetwork set in PopulateVirtualNetworks; with
            // nothing checked this is an empty array.
            context.VirtualNetworks = lvNetworks.Items.Cast<ListViewItem>().Where(
                network => network.Checked).Select(
                network => network.Tag as VirtualNetwork).ToArray();
        }

        private ManagedEntity Host
        {
            get
            {
                // If the engine returns null, the cache stays null and the next access tries
                // again.
                if (host == null)
                {
                    MigrationContext context = Wizard == null ? null : Wizard.Context;
                    if (context != null && context.Engine != null && context.TargetSession != null)
                        host = context.Engine.GetHostConfiguration(context.TargetSession);
                }
                return host;
            }
        }

        private MigrationContext Context
        {
            get { return Wizard != null ? Wizard.Context : null; }
        }

        private void AdjustCanContinue()
        {
            // Only non-emptiness is checked; the paths themselves are not validated here.
            bool canContinue = txtStoreVMDiskPath.TextLength > 0 && txtStoreVMPath.TextLength > 0;

            Wizard.SetCanContinue(canContinue, false);
        }

        private void PopulateVirtualNetworks(VirtualNetwork[] virtualNetworks)
        {
            // BeginUpdate suppresses redraws while items are rebuilt; the finally block ends the
            // update and refreshes column widths even after the early return for null input, which
            // leaves the list empty.
            lvNetworks.BeginUpdate();
            try
            {
                lvNetworks.Items.Clear();
                if (virtualNetworks == null)
                    return;

                foreach (VirtualNetwork virtualNetwork in virtualNetworks)
                {
                    VirtualNetwork.VirtualNetworkBindingInfo bindingInfo = virtualNetwork.GetBindingInfo();
                    // A network without binding info is treated as None, which
                    // GetConnectionTypeName shows as a private network.
                    VPortConnectionType connectionType = bindingInfo == null ? VPortConnectionType.None : bindingInfo.ConnectionType;

                    lvNetworks.Items.Add(new ListViewItem(new ListViewItem.ListViewSubItem[] {
                                                                                                new ListViewItem.ListViewSubItem(null, virtualNetwork.Name), 
                                                                                                new ListViewItem.ListViewSubItem(null, GetConnectionTypeName(connectionType))}, 0) { Tag = virtualNetwork });
                }
            }
            finally
            {
                lvNetworks.EndUpdate();
                virtualNetworksHeader.AdjustColumnWidths();
            }
        }

        private static string GetConnectionTypeName(VPortConnectionType connectionType)
        {
            switch (connectionType)
            {
                case VPortConnectionType.Internal: return Resource.InternalNetwork;
                case VPortConnectionType.External: return Resource.ExternalNetwork;
                // Covers None and any value not listed above.
                default: return Resource.PrivateNetwork;
            }
        }

        private string GetDisksLocation(string vmLocation)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;

            // An empty result leaves the disk box empty, which keeps Next disabled.
            if (String.IsNullOrEmpty(vmLocation) || context == null || context.TargetVmConfiguration == null)
                return String.Empty;

            string path = String.Format("{0}", vmLocation);
            // The separator is appended only when missing, so "D:\VMs\" and "D:\VMs" both give
            // "D:\VMs\web01".
            if (!path.EndsWith("\\"))
                path = path + "\\";

            path += String.Format("{0}", context.TargetVmConfiguration.Name);
            return path;
        }

        #region Implementation of the Widget's controls interaction

        private void OnPathTextChanged(object sender, EventArgs e)
        {
            AdjustCanContinue();
        }

        private void OnBrowseVMLocation(object sender, EventArgs e)
        {
            string path;
            if (SelectPath(out path))
            {
                txtStoreVMPath.Text = path;
                // Browsing for a new VM location regenerates the disk path and overwrites any
                // manual edit to it; typing in the VM box does not.
                txtStoreVMDiskPath.Text = GetDisksLocation(txtStoreVMPath.Text);
            }
        }

        private void OnBrowseVHDLocation(object sender, EventArgs e)
        {
            string path;
            // The chosen folder is used as is, without the VM name appended.
            if (SelectPath(out path))
                txtStoreVMDiskPath.Text = path;
        }

        private bool SelectPath(out string path)
        {
            path = String.Empty;
            // With no host, context or engine, this returns false and an empty path, and callers
            // leave the text boxes unchanged.
            if (Host == null || Context == null || Context.Engine == null)
                return false;
            
            // Let the user select a directory on the target server.
            ManagementScope scope = Context.Engine.GetManagementScope(Context.TargetSession);
            using (var selectDlg = new SelectFileDlg())
            {
                selectDlg.Options = SelectFileOptions.SelectDirectory;
                // The picker browses the target host by name, using the management scope's
                // connection options, or null options when there is no scope.
                selectDlg.TargetConnection = new TargetConnection(Host.Name, scope == null ? null : scope.Options);
                selectDlg.StartPosition = FormStartPosition.CenterParent;

                if (selectDlg.ShowDialog(this) == DialogResult.OK)
                {
                    path = selectDlg.SelectedEntry;
                    return true;
                }
            }


            return false;
        }
        #endregion
    }
}
