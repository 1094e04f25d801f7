/*
 * Lets the user set each batch machine's Hyper-V folder, disk folder, disk format and virtual
 * networks, stored in per-machine lists on the wizard's migration context. OnPageActivated fills
 * those lists with one default entry per machine in TargetVmsConfiguration order, so one index
 * names the same machine in TargetVmsConfiguration, TargetVHDPaths, TargetVHDX and
 * TargetVirtualNetworks. The review combo box chooses that index: OnSelectedVmChanged copies the
 * machine's values into the controls, and OnSettingChanged writes control edits back. OnNextPage
 * blocks moving on while any machine lacks a folder or disk path.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Globalization;
	using System.Linq;
	using System.Management;
	using System.Windows.Forms;
	using LorreTro.Migration.EasyConvertor.AssemblyResources;
	using LorreTro.Migration.EasyConvertor.Controls;
	using LorreTro.Migration.ManagementModelV2;

	/// <summary>
	/// Page for the Hyper-V host resources of each machine: its folder, its disk folder, the disk
	/// format (VHDX or VHD) and the virtual networks it joins.
	/// </summary>
	internal sealed class HostResources : WizardPage
	{
		private ComboBox cbxSelectForReview;
		private Label lSelectedHostName;
		private Label lFreeSpace;
		private TextBox txtStoreVMPath;
		private TextBox txtStoreVMDiskPath;
		private Button butBrowseVMLocation;
		private Button butBrowseVMDiskLocation;
		private CheckBox cbxVHDX;
		private ListView lvNetworks;
		private ListViewHeader virtualNetworksHeader;
		/// <summary>
		/// Set during OnPageActivated; SelectPath refuses to open the folder dialog while it is
		/// null.
		/// </summary>
		private ManagedEntity host;
		/// <summary>
		/// True while code fills the controls, so the change events this raises are not written
		/// back as user edits.
		/// </summary>
		private bool updating;

		public HostResources()
		{
			InitializeComponent();

			StepName = MultipleResource.ConvertWizardHostResourcesHeader;
			virtualNetworksHeader = new ListViewHeader(lvNetworks, new[] { 2, 1 }, new[] { MultipleResource.VirtualNetworkHeader, MultipleResource.ConnectionTypeHeader });
			virtualNetworksHeader.InitializeListViewHeader();

			// All four settings controls share one handler, so any single edit rewrites every
			// value of the selected machine.
			cbxSelectForReview.SelectedIndexChanged += OnSelectedVmChanged;
			txtStoreVMPath.TextChanged += OnSettingChanged;
			txtStoreVMDiskPath.TextChanged += OnSettingChanged;
			cbxVHDX.CheckedChanged += OnSettingChanged;
			lvNetworks.ItemChecked += OnSettingChanged;
			butBrowseVMLocation.Click += OnBrowseVMLocation;
			butBrowseVMDiskLocation.Click += OnBrowseVHDLocation;
		}

		public V2VWizard Wizard
		{
			get { return base.Wizard as V2VWizard; }
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			if (virtualNetworksHeader != null)
				virtualNetworksHeader.AdjustColumnWidths();
		}

		/// <summary>
		/// Gives every machine the host's default folder, a disk folder named after the machine
		/// inside it, VHDX disks and no network, then shows the first machine.
		/// </summary>
		protected override void OnPageActivated()
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			HostConfiguration hostConfiguration;
			// The host is fetched inside the condition; when any step yields null the method
			// returns before touching the lists, so earlier settings and controls stay as they
			// were.
			if (context == null || context.Engine == null || context.TargetSession == null ||
				(host = context.Engine.GetHostConfiguration(context.TargetSession)) == null ||
				(hostConfiguration = Utils.GetManagedEntityProperty(host, "HostConfiguration") as HostConfiguration) == null)
				return;

			lSelectedHostName.Text = hostConfiguration.Name;
			lFreeSpace.Text = String.Format(CultureInfo.CurrentCulture, MultipleResource.ConvertWizardHostResourcesVHDXdisksFormat,
				hostConfiguration.AvailableSpaceMB.ToString("n0", CultureInfo.CurrentCulture), "MB");

			updating = true;
			try
			{
				lvNetworks.Items.Clear();
				// A null network list is treated as empty, leaving the list view blank.
				foreach (VirtualNetwork virtualNetwork in hostConfiguration.VirtualNetworks ?? new VirtualNetwork[0])
				{
					VirtualNetwork.VirtualNetworkBindingInfo bindingInfo = virtualNetwork.GetBindingInfo();
					VPortConnectionType connectionType = bindingInfo == null ? VPortConnectionType.None : bindingInfo.ConnectionType;
					// The Tag keeps the network object itself, which OnSettingChanged stores and
					// OnSelectedVmChanged matches with Contains.
					lvNetworks.Items.Add(new ListViewItem(new[] { virtualNetwork.Name, GetConnectionTypeName(connectionType) }) { Tag = virtualNetwork });
				}

				// Every activation clears and rebuilds the lists, so choices made before leaving
				// and returning to this page are reset to the defaults.
				context.TargetVHDPaths.Clear();
				context.TargetVHDX.Clear();
				context.TargetVirtualNetworks.Clear();
				foreach (GuestConfiguration config in context.TargetVmsConfiguration)
				{
					config.Location = hostConfiguration.DefaultVMLocation;
					// For a default location "D:\VMs" and a machine named "web01" the disk folder
					// becomes "D:\VMs\web01".
					context.TargetVHDPaths.Add(GetDisksLocation(config.Location, config.Name));
					context.TargetVHDX.Add(true);
					context.TargetVirtualNetworks.Add(new VirtualNetwork[0]);
				}
			}
			finally
			{
				updating = false;
			}

			// The explicit call fills the controls for the selected machine even if setting the
			// data source raises no change event.
			cbxSelectForReview.DataSource = context.TargetVmsConfiguration.Select(config => config.Name).ToArray();
			OnSelectedVmChanged(cbxSelectForReview, EventArgs.Empty);
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			// The count check catches lists never built because activation returned early.
			if (context == null || context.TargetVHDPaths.Count != context.TargetVmsConfiguration.Count ||
				context.TargetVmsConfiguration.Any(config => String.IsNullOrEmpty(config.Location)) ||
				context.TargetVHDPaths.Any(path => String.IsNullOrEmpty(path)))
			{
				e.Cancel = isCancelable;
			}
		}

		private static string GetDisksLocation(string vmLocation, string name)
		{
			if (String.IsNullOrEmpty(vmLocation))
				return String.Empty;

			// A separator is added only when missing, so "D:\VMs\" and "D:\VMs" both give
			// "D:\VMs\web01".
			return (vmLocation.EndsWith("\\") ? vmLocation : vmLocation + "\\") + name;
		}

		private static string GetConnectionTypeName(VPortConnectionType connectionType)
		{
			switch (connectionType)
			{
				case VPortConnectionType.Internal: return MultipleResource.InternalNetwork;
				case VPortConnectionType.External: return MultipleResource.ExternalNetwork;
				// Private and None both land here, so a network without binding info is shown as
				// private.
				default: return MultipleResource.PrivateNetwork;
			}
		}

		private void OnSelectedVmChanged(object sender, EventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			int selected = cbxSelectForReview.SelectedIndex;
			// Bounding by TargetVHDPaths.Count keeps this from reading lists not yet built for the
			// current batch.
			if (context == null || selected < 0 || selected >= context.TargetVHDPaths.Count)
				return;

			updating = true;
			try
			{
				txtStoreVMPath.Text = context.TargetVmsConfiguration[selected].Location;
				txtStoreVMDiskPath.Text = context.TargetVHDPaths[selected];
				cbxVHDX.Checked = context.TargetVHDX[selected];
				foreach (ListViewItem item in lvNetworks.Items)
					item.Checked = context.TargetVirtualNetworks[selected].Contains(item.Tag as VirtualNetwork);
			}
			finally
			{
				updating = false;
			}
			AdjustCanContinue();
		}

		/// <summary>
		/// Writes the shown values back to the machine selected for review.
		/// </summary>
		private void OnSettingChanged(object sender, EventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			int selected = cbxSelectForReview.SelectedIndex;
			// Skips writes caused by OnPageActivated or OnSelectedVmChanged filling the controls.
			if (updating || context == null || selected < 0 || selected >= context.TargetVHDPaths.Count)
				return;

			context.TargetVmsConfiguration[selected].Location = txtStoreVMPath.Text;
			context.TargetVHDPaths[selected] = txtStoreVMDiskPath.Text;
			context.TargetVHDX[selected] = cbxVHDX.Checked;
			// A new array replaces the old one, holding the Tag of each checked item.
			context.TargetVirtualNetworks[selected] = lvNetworks.Items.Cast<ListViewItem>().Where(
				network => network.Checked).Select(network => network.Tag as VirtualNetwork).ToArray();
			AdjustCanContinue();
		}

		private void AdjustCanContinue()
		{
			// Only the shown machine is checked here; OnNextPage checks every machine.
			Wizard.SetCanContinue(txtStoreVMPath.TextLength > 0 && txtStoreVMDiskPath.TextLength > 0, false);
		}

		private void OnBrowseVMLocation(object sender, EventArgs e)
		{
			string path;
			if (SelectPath(out path))
			{
				txtStoreVMPath.Text = path;
				// The combo box text is the shown machine's name. Each assignment raises
				// TextChanged, so the location is stored first and the derived disk path right
				// after.
				txtStoreVMDiskPath.Text = GetDisksLocation(path, cbxSelectForReview.Text);
			}
		}

		private void OnBrowseVHDLocation(object sender, EventArgs e)
		{
			string path;
			if (SelectPath(out path))
				txtStoreVMDiskPath.Text = path;
		}

		/// <summary>
		/// Lets the user pick a folder on the target host; false when there is no host or the
		/// dialog is not confirmed.
		/// </summary>
		private bool SelectPath(out string path)
		{
			path = String.Empty;
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (host == null || context == null || context.Engine == null)
				return false;

			ManagementScope scope = context.Engine.GetManagementScope(context.TargetSession);
			SelectFileDlg selectDlg = new SelectFileDlg();
			selectDlg.Options = SelectFileOptions.SelectDirectory;
			// The scope's options go along so the dialog reaches the host with the same connection
			// options; null when no scope is returned.
			selectDlg.TargetConnection = new TargetConnection(host.Name, scope == null ? null : scope.Options);
			selectDlg.StartPosition = FormStartPosition.CenterParent;
			if (selectDlg.ShowDialog(this) != DialogResult.OK)
				return false;

			path = selectDlg.SelectedEntry;
			return true;
		}

		/// <summary>
		/// Builds the controls in code at fixed pixel positions on a 480 by 456 page; the list
		/// view's check boxes drive network selection through ItemChecked.
		/// </summary>
		private void InitializeComponent()
		{
			Font font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
			Font groupFont = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel);
			cbxSelectForReview = new ComboBox { Location = new Point(130, 92), Size = new Size(350, 24), DropDownStyle = ComboBoxStyle.DropDownList, Name = "cbxSelectForReview" };
			lSelectedHostName = new Label { Location = new Point(130, 122), Size = new Size(170, 17), Font = font };
			lFreeSpace = new Label { Location = new Point(300, 122), Size = new Size(180, 17), Font = font };
			txtStoreVMPath = new TextBox { Location = new Point(0, 182), Size = new Size(390, 24), Name = "txtStoreVMPath" };
			butBrowseVMLocation = new Button { Text = "Browse...", Location = new Point(396, 180), Size = new Size(84, 27), Name = "butBrowseVMLocation" };
			txtStoreVMDiskPath = new TextBox { Location = new Point(0, 232), Size = new Size(390, 24), Name = "txtStoreVMDiskPath" };
			butBrowseVMDiskLocation = new Button { Text = "Browse...", Location = new Point(396, 230), Size = new Size(84, 27), Name = "butBrowseVMDiskLocation" };
			cbxVHDX = new CheckBox { Text = "Use VHDX disk format", Location = new Point(0, 262), AutoSize = true, Font = font, Name = "cbxVHDX" };
			lvNetworks = new ListView { Location = new Point(0, 330), Size = new Size(480, 120), CheckBoxes = true, FullRowSelect = true, View = View.Details,
				HeaderStyle = ColumnHeaderStyle.Nonclickable, HideSelection = false, Font = font, Name = "lvNetworks" };
			Controls.AddRange(new Control[] {
				new Label { Text = MultipleResource.ConvertWizardHostResourcesHeader, Location = new Point(-6, 29), Size = new Size(480, 37), Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel) },
				new Label { Text = MultipleResource.ConvertWizardHostResourcesPrompt, Location = new Point(-3, 65), Size = new Size(483, 20), Font = font },
				new Label { Text = "Select for review:", Location = new Point(0, 95), AutoSize = true, Font = font }, cbxSelectForReview,
				new Label { Text = MultipleResource.ConvertWizardHostResourcesSelectedHost, Location = new Point(0, 122), AutoSize = true, Font = font }, lSelectedHostName, lFreeSpace,
				new Label { Text = MultipleResource.ConvertWizardHostResourcesVirtualMachinePathsGroup, Location = new Point(0, 145), AutoSize = true, Font = groupFont },
				new Label { Text = MultipleResource.ConvertWizardHostResourcesVMLocation, Location = new Point(0, 164), AutoSize = true, Font = font }, txtStoreVMPath, butBrowseVMLocation,
				new Label { Text = MultipleResource.ConvertWizardHostResourcesVMDiskLocation, Location = new Point(0, 214), AutoSize = true, Font = font }, txtStoreVMDiskPath, butBrowseVMDiskLocation,
				cbxVHDX,
				new Label { Text = MultipleResource.ConvertWizardHostResourcesVirtualNetworksGroup, Location = new Point(0, 290), AutoSize = true, Font = groupFont },
				new Label { Text = MultipleResource.ConvertWizardHostResourcesVirtualNetworks, Location = new Point(0, 310), AutoSize = true, Font = font }, lvNetworks });
			BackColor = Color.White;
			Margin = new Padding(0);
			Name = "HostResources";
			Size = new Size(480, 456);
		}
	}
}
