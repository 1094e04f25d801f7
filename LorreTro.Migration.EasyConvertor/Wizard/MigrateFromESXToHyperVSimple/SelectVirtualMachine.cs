/*
 * A wizard page where the user picks one source virtual machine from an ESX infrastructure. When
 * the page is activated, it asks the migration engine for management containers and builds a tree
 * from them. Selecting a tree node fills the list with every virtual machine found under that
 * node; each list item holds its entity in Tag. A list selection allows Next only when the chosen
 * machine's "hasSnapshots" property is false. On Next, the chosen entity and a source host name
 * are written into the migration context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Controls;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	/// <summary>
	///   Provides the interface for the SelectVirtualMachine wizard.
	/// </summary>
	internal sealed class SelectVirtualMachine : WizardPage
	{
		#region Private Enums

		/// <summary>
		/// Values are positions in imageList, so they must match the order in which the constructor
		/// adds images: ESXImage is 0 and ESXGuestRunningImage is 5.
		/// </summary>
		private enum ImageIndex
		{
			ESXImage = 0,
			FolderImage,
			DataCenterImage,
			ESXHostImage,
			ESXGuestImage,
			ESXGuestRunningImage
		}

		#endregion Private Enums

		#region Fields

		private Label lAvailableHosts;
		private TreeView tvHosts;
		private Label lConvertibleMachines;
		private ListView lvVMs;
		private Label lPrompt;
		private ImageList imageList;
		private System.ComponentModel.IContainer components;
        private LorreTro.Migration.EasyConvertor.Controls.ListViewHeader vmHeader;

		#endregion Fields

		#region Constructor And Destructor

		public SelectVirtualMachine()
		{
			this.InitializeComponent();

            // Each Add appends at the next index, so these six calls must follow the ImageIndex
            // order; reordering them would show the wrong icons in both the tree and the list.
            this.imageList.Images.Add(Resource.ESXImage);
            this.imageList.Images.Add(Resource.FolderImage);
            this.imageList.Images.Add(Resource.DataCenterImage);
            this.imageList.Images.Add(Resource.ESXHostImage);
            this.imageList.Images.Add(Resource.ESXGuestImage);
            this.imageList.Images.Add(Resource.ESXGuestRunningImage);

			this.tvHosts.AfterSelect += this.OnAfterContainerSelect;
			this.lvVMs.SelectedIndexChanged += this.OnSelectedVMChanged;

            this.StepName = Resource.ConvertWizardSelectVMHeader;

            this.lPrompt.Text = Resource.ConvertWizardSelectVMPrompt;
            this.lAvailableHosts.Text = Resource.ConvertWizardSelectVMAvailableHosts;
            this.lConvertibleMachines.Text = Resource.ConvertWizardSelectVMConvertibleMachines;

            // create and intialize the listview header
			this.vmHeader = new ListViewHeader(this.lvVMs,
									  new int[] { 2, 4, 1 },
									  new string[] {
						Resource.NameHeader,
						Resource.OSHeader,
						Resource.ConvertWizardSelectVMStateHeader
						});
			this.vmHeader.InitializeListViewHeader();
		}

		#endregion Constructor And Destructor

		#region Properties

		public ESXToHyperVSimpleWizard Wizard
		{
			get { return base.Wizard as ESXToHyperVSimpleWizard; }
		}

		#endregion Properties

		#region Event Handlers And Overrides

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			// Setting Size inside InitializeComponent can raise this before the constructor
			// creates vmHeader, hence the null check.
			if (vmHeader != null)
				vmHeader.AdjustColumnWidths();
		}

		protected override void OnPageActivated()
		{
			if (this.Wizard == null ||
				this.lvVMs == null ||
				this.tvHosts == null)
				return;

			// Next stays disabled until a snapshot-free machine is selected.
			this.Wizard.SetCanContinue(false, false);

			this.lvVMs.Items.Clear();
			// Re-evaluates the continue state for the now empty list, which keeps Next disabled.
			this.OnSelectedVMChanged(this.lvVMs, EventArgs.Empty);

			// Make sure the available hosts tree is clear.
			this.tvHosts.Nodes.Clear();
			// Repaints the cleared controls before the blocking enumeration below runs on this
			// thread.
			this.Wizard.Update();

			// Insure that a background message is showing
			// prior to the call and remains until the call has
			// been completed.

			Control bkgdMessageControl = null;
			Cursor original = this.Wizard.Cursor;
			this.Wizard.Cursor = Cursors.WaitCursor;

			try
			{
                bkgdMessageControl = this.Wizard.ShowBackgroundMessage(Resource.BackgroundStatusReadingConfiguration);

                MigrationContext context = (this.Wizard == null ? null : this.Wizard.Context);
				
                // Returning here still runs the finally block, so the cursor and background
                // message are restored, and the tree stays empty.
                if (context == null || context.Engine == null || context.SourceSession == null)
					return;

				ReadOnlyCollection<ManagedEntity> containers = context.Engine.EnumManagementContainers(context.SourceSession);

				if (containers == null ||
					containers.Count == 0)
					return;

				// Filling the tree selects its root, which raises AfterSelect and fills the
				// machine list.
				this.PopulateContainers(context, containers);
			}
			finally
			{
				this.Wizard.Cursor = original;

				if (bkgdMessageControl != null)
					this.Wizard.HideBackgroundMessage(bkgdMessageControl);
			}
		}

		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = (this.Wizard == null ? null : this.Wizard.Context);

			// Only a list item whose Tag is a ManagedEntity with a non-null Parent counts as a
			// valid selection.
			if (context != null &&
				this.lvVMs != null &&
				this.lvVMs.SelectedItems.Count > 0 &&
				this.lvVMs.SelectedItems[0].Tag is ManagedEntity &&
				((ManagedEntity)this.lvVMs.SelectedItems[0].Tag).Parent != null)
			{
				// A single root without child nodes is the single-host tree built by PopulateTree,
				// so the configured server name is used as the source host. Otherwise the selected
				// machine's parent name is used.
				context.SourceVm= this.lvVMs.SelectedItems[0].Tag as ManagedEntity;

				// create the path to the esx virtual machine to show
				// which data center, folder(s), etc. in which the virtual
				// machine resides.

				if (this.tvHosts.Nodes.Count == 1 && this.tvHosts.Nodes[0].Nodes.Count == 0)
					context.ESXSourceHost = context.ESXInfrastructureServer;
				else
					context.ESXSourceHost = ((ManagedEntity)this.lvVMs.SelectedItems[0].Tag).Parent.Name;
			}
			else
			{
				// When the move is not cancellable, navigation proceeds without writing anything
				// to the context.
				e.Cancel = isCancelable;
			}
		}

		#endregion Event Handlers And Overrides

		#region Private Methods

		/// <summary>
		/// A null container comes from the multi-container root node, which has no Tag; in that
		/// case machines are gathered from every child of that root. Selecting a host node passes
		/// the host itself.
		/// </summary>
		private void UpdateVirtualMachineListForContainer(ManagedEntity container)
		{
			Cursor original = this.Wizard.Cursor;
			this.Wizard.Cursor = Cursors.WaitCursor;
			this.lvVMs.BeginUpdate();

			try
			{
				this.lvVMs.Items.Clear();
				if (this.lvVMs == null)
					return;

				List<ManagedEntity> vms = new List<ManagedEntity>();

				if (container == null)
				{
					if (this.tvHosts.Nodes.Count == 1)
					{
						foreach (TreeNode node in this.tvHosts.Nodes[0].Nodes)
						{
							GetAllContainedVMs(node.Tag as ManagedEntity, vms);
						}
					}
				}
				else
				{
					GetAllContainedVMs(container, vms);
				}

				foreach (ManagedEntity vm in vms)
				{
					// The State column text is derived from the icon, so only machines given the
					// running icon read as on.
					int imageIndex = GetImageIndexForVM(vm);
					string status = imageIndex == (int)ImageIndex.ESXGuestRunningImage ? Resource.ConvertWizardSelectVMStatusOn : Resource.ConvertWizardSelectVMStatusOff;
					string osType = null;
                    // A missing "OperatingSystem" value shows the unknown text; a present value
                    // that is not a string leaves the cell empty.
                    if (vm.Properties.TryGetValue("OperatingSystem", out object os) == false)
					{
						osType = Resource.ConvertWizardSelectVMOSUnknown;
					}
					else
					{
						osType = os as string;
					}

					this.lvVMs.Items.Add(new ListViewItem(
						new ListViewItem.ListViewSubItem[]
						{   new ListViewItem.ListViewSubItem(null, vm.Name),
							new ListViewItem.ListViewSubItem(null, osType),
							new ListViewItem.ListViewSubItem(null, status)
						},
						imageIndex)
						{ Tag = vm });
				}
			}
			finally
			{
				this.Wizard.Cursor = original;
				this.lvVMs.EndUpdate();

				// Now adjust the column widths so that the text and the header will
				// fit.
				this.vmHeader.AdjustColumnWidths();
				// The list was rebuilt and its selection lost, so Next is recomputed here.
				this.OnSelectedVMChanged(this.lvVMs, EventArgs.Empty);
			}

		}

		/// <summary>
		/// Only an enum-typed "State" value whose name is "poweredOn" gives the running icon. A
		/// string "poweredOn", a missing value or a null value all give the stopped icon.
		/// </summary>
		private static int GetImageIndexForVM(ManagedEntity entity)
		{
			if (entity != null &&
				entity.Properties.TryGetValue("State", out object state) &&
				state != null &&
				state.GetType().IsEnum)
			{
				if (state.ToString() == "poweredOn")
					return (int)ImageIndex.ESXGuestRunningImage;
			}

			return (int)ImageIndex.ESXGuestImage;
		}

		private void PopulateContainers(MigrationContext context, ReadOnlyCollection<ManagedEntity> containers)
		{
			this.tvHosts.BeginUpdate();

			try
			{
				this.tvHosts.Nodes.Clear();
				this.PopulateTree(context, containers);

				// Lines are drawn only when there is more than one top-level node.
				if (this.tvHosts.Nodes.Count <= 1)
				{
					this.tvHosts.ShowLines = false;
				}
				else
				{
					this.tvHosts.ShowLines = true;
				}
			}
			finally
			{
				this.tvHosts.EndUpdate();
				this.Update();
			}
		}

		/// <summary>
		/// Adding the root and then setting SelectedNode raises AfterSelect, so the machine list is
		/// filled as a side effect of this method.
		/// </summary>
		private void PopulateTree(MigrationContext context, ReadOnlyCollection<ManagedEntity> containers)
		{
			if (context == null || containers == null || containers.Count == 0)
				return;

			TreeNode rootNode = null;

			// if this is the corner case wherein we have just one child node and
			// the ESXInfrastructureServer specified is a host then we need to create
			// a singleton tree node and select it so that the user knows which VMs
			// to select. Otherwise do the standard processing.
			if (containers.Count == 1 && IsEntityHost(containers[0]))
			{
				// When the engine returns just one host, the root stands for that host and carries
				// it in Tag, so selecting the root lists that host's machines directly.
				rootNode = new TreeNode(context.ESXInfrastructureServer, (int)ImageIndex.ESXHostImage, (int)ImageIndex.ESXHostImage);
				rootNode.Tag = containers[0];
			}
			else
			{
				// This root has no Tag; selecting it passes null to the list update, which then
				// collects machines from all of its children.
				rootNode = new TreeNode(context.ESXInfrastructureServer, (int)ImageIndex.ESXImage, (int)ImageIndex.ESXImage);
				this.AddSubtree(rootNode, containers);
			}

			this.tvHosts.Nodes.Add(rootNode);
			this.tvHosts.ExpandAll();
			this.tvHosts.SelectedNode = rootNode;
		}

		/// <summary>
		/// Builds nodes depth first and attaches them under rootNode, or at top level when rootNode
		/// is null. Returns the first node created, or null when items is null.
		/// </summary>
		private TreeNode AddSubtree(TreeNode rootNode, ReadOnlyCollection<ManagedEntity> items)
		{
			if (items == null)
				return null;

			TreeNode firstItem = null;

			foreach (ManagedEntity entity in items)
			{
				int imageIndex = GetImageIndexForManagedEntity(entity);

				TreeNode node = new TreeNode(entity.Name, imageIndex, imageIndex);
				if (firstItem == null)
					firstItem = node;

				node.Tag = entity;

				if (rootNode != null)
				{
					rootNode.Nodes.Add(node);
				}
				else
				{
					this.tvHosts.Nodes.Add(node);
				}

				// Hosts are leaves in the tree, so their machines appear only in the list. Any
				// other entity, a machine included, gets its children added one at a time as
				// single-item collections.
				if (!IsEntityHost(entity))
				{
					foreach (ManagedEntity childEntity in entity.Children)
						this.AddSubtree(node, new ReadOnlyCollection<ManagedEntity>(new[] { childEntity }));
				}
			}

			return firstItem;
		}

		private static bool IsEntityHost(ManagedEntity entity)
		{
			return entity != null && entity.Type.ToLower() == "hostsystem";
		}

		private static bool IsEntityVM(ManagedEntity entity)
		{
			return entity != null && entity.Type.ToLower() == "virtualmachine";
		}

		/// <summary>
		/// Unknown types get -1, so no icon from imageList is used for them.
		/// </summary>
		private static int GetImageIndexForManagedEntity(ManagedEntity entity)
		{
			if (entity == null)
				return -1;

			switch (entity.Type.ToLower())
			{
				case "datacenter":
					return (int)ImageIndex.DataCenterImage;
				case "folder":
					return (int)ImageIndex.FolderImage;
				case "hostsystem":
					return (int)ImageIndex.ESXHostImage;
				case "virtualmachine":
					return (int)ImageIndex.ESXGuestImage;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Collects the direct machine children of a container, then recurses into every child
		/// unless the container is a host. For example, datacenter, folder, host, machine: the
		/// datacenter and folder add nothing, the host adds the machine, and the recursion stops at
		/// the host.
		/// </summary>
		private static void GetAllContainedVMs(ManagedEntity container, List<ManagedEntity> vms)
		{
			if (container == null || vms == null || container.Children == null)
				return;

			IEnumerable<ManagedEntity> list = container.Children.Where(child => IsEntityVM(child));
			vms.AddRange(list);

			//If we're enumerating a host then we don't need to go deeper.
			if (IsEntityHost(container))
				return;

			foreach (ManagedEntity child in container.Children)
				GetAllContainedVMs(child, vms);

		}

		private void OnSelectedVMChanged(object sender, EventArgs e)
		{
			if (this.Wizard == null || this.lvVMs == null)
				return;

			// if a VM is selected then see if we can continue (i.e. display the next page
			// in the wizard.
			if (this.lvVMs.SelectedIndices.Count > 0)
			{
				ManagedEntity vm = this.lvVMs.SelectedItems[0].Tag as ManagedEntity;
				// The property is read by indexer and unboxed to bool, so every listed machine is
				// expected to carry a boolean "hasSnapshots".
				if ((bool)vm.Properties["hasSnapshots"])
				{
					string message = string.Format(Resource.ConvertWizardSelectVMhasSnapshots, vm.Name);
					// The message names the machine, and Next stays disabled, so a machine with
					// snapshots cannot be carried forward.
					this.Wizard.ShowMessage(message);
					this.Wizard.SetCanContinue(false, false);
				}
				else
					this.Wizard.SetCanContinue(true, false);
			}
			else
				this.Wizard.SetCanContinue(false, false);
		}

		private void OnAfterContainerSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node == null)
				return;

			// A node without an entity in Tag passes null, which means the whole tree under the
			// single root.
			this.UpdateVirtualMachineListForContainer(e.Node.Tag as ManagedEntity);
		}

		#endregion Private Methods
		/// <summary>
		/// Designer layout for the page. The label texts set here are replaced by resource strings
		/// in the constructor, and magenta pixels in the 16x16 icons are drawn transparent.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.lPrompt = new System.Windows.Forms.Label();
			this.lAvailableHosts = new System.Windows.Forms.Label();
			this.tvHosts = new System.Windows.Forms.TreeView();
			this.lConvertibleMachines = new System.Windows.Forms.Label();
			this.lvVMs = new System.Windows.Forms.ListView();
			this.SuspendLayout();

			// imageList
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.TransparentColor = System.Drawing.Color.Magenta;

			// lPrompt
			this.lPrompt.AutoSize = true;
			this.lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.lPrompt.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.lPrompt.Location = new System.Drawing.Point(20, 20);
			this.lPrompt.Name = "lPrompt";
			this.lPrompt.Size = new System.Drawing.Size(470, 24);
			this.lPrompt.TabIndex = 0;
			this.lPrompt.Text = "Select the virtual machine that you would like to convert";

			// lAvailableHosts
			this.lAvailableHosts.AutoSize = true;
			this.lAvailableHosts.Location = new System.Drawing.Point(20, 57);
			this.lAvailableHosts.Name = "lAvailableHosts";
			this.lAvailableHosts.Size = new System.Drawing.Size(107, 17);
			this.lAvailableHosts.TabIndex = 1;
			this.lAvailableHosts.Text = "Available hosts:";

			// tvHosts
			this.tvHosts.FullRowSelect = false;
			this.tvHosts.HideSelection = false;
			this.tvHosts.ImageIndex = 0;
			this.tvHosts.ImageList = this.imageList;
			this.tvHosts.Location = new System.Drawing.Point(20, 78);
			this.tvHosts.Name = "tvHosts";
			this.tvHosts.SelectedImageIndex = 0;
			this.tvHosts.Size = new System.Drawing.Size(488, 101);
			this.tvHosts.TabIndex = 2;

			// lConvertibleMachines
			this.lConvertibleMachines.AutoSize = true;
			this.lConvertibleMachines.Location = new System.Drawing.Point(20, 194);
			this.lConvertibleMachines.Name = "lConvertibleMachines";
			this.lConvertibleMachines.Size = new System.Drawing.Size(147, 17);
			this.lConvertibleMachines.TabIndex = 3;
			this.lConvertibleMachines.Text = "Convertible Machines:";

			// lvVMs
			this.lvVMs.FullRowSelect = true;
			this.lvVMs.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvVMs.HideSelection = false;
			this.lvVMs.Location = new System.Drawing.Point(20, 215);
			this.lvVMs.Name = "lvVMs";
			this.lvVMs.Size = new System.Drawing.Size(488, 156);
			this.lvVMs.SmallImageList = this.imageList;
			this.lvVMs.TabIndex = 4;
			this.lvVMs.UseCompatibleStateImageBehavior = false;
			this.lvVMs.View = System.Windows.Forms.View.Details;

			// SelectVirtualMachine
			this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.Controls.Add(this.lvVMs);
			this.Controls.Add(this.lConvertibleMachines);
			this.Controls.Add(this.tvHosts);
			this.Controls.Add(this.lAvailableHosts);
			this.Controls.Add(this.lPrompt);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "SelectVirtualMachine";
			this.Size = new System.Drawing.Size(578, 423);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
