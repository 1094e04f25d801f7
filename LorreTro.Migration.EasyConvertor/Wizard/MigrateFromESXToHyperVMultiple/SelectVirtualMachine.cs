/*
 * A wizard page for choosing which VMware virtual machines to convert. Each time the page is shown
 * it asks the source session for its management containers and builds a tree from them. Selecting
 * a tree node fills a checkable list with every virtual machine under that node. Checking items
 * turns Next on or off, and any item with snapshots is unchecked again. On Next the checked
 * machines are written to the shared MigrationContext.SourceVms. If any of them is powered on, the
 * vCenter connection is dropped and the user must choose to shut the machines down or to reconnect
 * to vCenter with new credentials.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
	using LorreTro.Migration.EasyConvertor.AssemblyResources;
	using LorreTro.Migration.EasyConvertor.Controls;
	using LorreTro.Migration.EasyConvertor.Dialogs;
	using LorreTro.Migration.VMware;
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;

	internal sealed class SelectVirtualMachine : WizardPage
	{
		#region Properties

		/// <summary>
		/// Hides the base property with a cast; it yields null when the host wizard is not a
		/// V2VWizard, which is why the page methods check it before use.
		/// </summary>
		public new V2VWizard Wizard
		{
			get
			{
				return base.Wizard as V2VWizard;
			}
		}
		#endregion

		#region Constructor

		public SelectVirtualMachine()
		{
			InitializeComponent();

			// The order of these six images sets their indexes 0 to 5 and must match the
			// ImageIndex enum; changing the order would show the wrong icons in the tree and the
			// list.
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ESXImage);
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.FolderImage);
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.DataCenterImage);
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ESXHostImage);
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ESXGuestImage);
			this.imageList.Images.Add(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ESXGuestRunningImage);

			// Wired after InitializeComponent because the controls do not exist before it runs.
			this.tvHosts.AfterSelect += new TreeViewEventHandler(OnAfterContainerSelect);
			this.lvVMs.ItemChecked += new ItemCheckedEventHandler(lvVMs_ItemChecked);

			StepName = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectVMHeader;
			this.lPrompt.Text = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectVMPrompt;
			this.lAvailableHosts.Text = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectVMAvailableHosts;
			this.lConvertibleMachines.Text = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectVMConvertibleMachines;

			// Each header text pairs with the number at the same position in the int array; the
			// column order must match the three sub-items (name, OS, state) that
			// UpdateVirtualMachineListForContainer adds to each row.
			this.vmHeader = new ListViewHeader(this.lvVMs, new int[] { 2, 4, 1 },
																new string[] { LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.NameHeader, LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.OSHeader, LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectVMStateHeader });
			this.vmHeader.InitializeListViewHeader();
		}
		#endregion

		#region Overrides

		/// <summary>
		/// InitializeComponent sets Size, which raises this override before the constructor assigns
		/// vmHeader, so the null check is needed.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			if (this.vmHeader != null)
				this.vmHeader.AdjustColumnWidths();
		}

		/// <summary>
		/// Rebuilds the page on every activation, so earlier checks and selections are lost. Next
		/// stays disabled until lvVMs_ItemChecked finds a checked item.
		/// </summary>
		protected override void OnPageActivated()
		{
			if (this.Wizard == null ||  this.lvVMs == null || this.tvHosts == null)
				return;

			this.Wizard.SetCanContinue(false, false);

			this.lvVMs.Items.Clear();
			this.tvHosts.Nodes.Clear();

			// Forces a repaint so the cleared controls and the wait cursor show before the
			// blocking enumeration below.
			this.Wizard.Update();
			Cursor cursor = this.Wizard.Cursor;
			this.Wizard.Cursor = Cursors.WaitCursor;
			Control message = null;
			try
			{
				message = this.Wizard.ShowBackgroundMessage(
					LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.BackgroundStatusReadingConfiguration);

				MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;

				// Returning here still runs the finally block, which restores the cursor and hides
				// the message.
				if (context == null || context.Engine == null || context.SourceSession == null)
					return;

				if (context.SourceVms.Count > 0)
					context.SourceVms.Clear();

				// Runs synchronously on the UI thread; the page stays unresponsive until it
				// returns.
				ReadOnlyCollection<ManagedEntity> entities = context.Engine.EnumManagementContainers(context.SourceSession);
				if (entities == null || entities.Count == 0)
					return;

				// populate the tree:
				PopulateContainers(context, entities);
			}
			finally
			{
				this.Wizard.Cursor = cursor;
				if (message != null)
					this.Wizard.HideBackgroundMessage(message);
			}
		}

		/// <summary>
		/// With no context or nothing checked, the move is cancelled only when the wizard allows
		/// cancelling. Because of short-circuit evaluation, HandleRunningVM runs only when
		/// AddSelectedVM reports a running machine, and its refusal always cancels.
		/// </summary>
		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = this.Wizard == null ? null : this.Wizard.Context;
			if (context == null || this.lvVMs == null || this.lvVMs.CheckedItems.Count == 0)
			{
				e.Cancel = isCancelable;
				return;
			}

			if (AddSelectedVM(context) && !HandleRunningVM(context))
			{
				e.Cancel = true;
				return;
			}

			// a standalone host shows up as a single node without children
			if (this.tvHosts.Nodes.Count == 1 && this.tvHosts.Nodes[0].Nodes.Count == 0)
				context.ESXSourceHost = context.ESXInfrastructureServer;
		}
		#endregion

		/// <summary>
		/// Rebuilds SourceVms from the checked rows and skips entities whose Parent is null.
		/// Returns true if any added entity has State equal to On; for example, three checked
		/// machines with one running give true.
		/// </summary>
		private bool AddSelectedVM(MigrationContext context)
		{
			bool anyRunning = false;
			if (context.SourceVms.Count > 0)
				context.SourceVms.Clear();

			// check vm states only on initial load:
			foreach (ListViewItem viewItem in this.lvVMs.CheckedItems)
			{
				ManagedEntity entity = viewItem.Tag as ManagedEntity;
				if (entity.Parent != null)
				{
					context.SourceVms.Add(entity);
					object state;
					if (entity.Properties.TryGetValue("State", out state) &&
						 (int)state == (int)ManagedEntity.StateEnum.On)
					{
						anyRunning = true;
					}
				}
			}

			return anyRunning;
		}

		/// <summary>
		/// The vCenter connection is removed from the provider before any prompt. Choosing Shutdown
		/// returns true. Choosing ConnectvCenter loops until a connection succeeds (true) or the
		/// credentials dialog is cancelled (false). Any other result, such as closing the dialog,
		/// returns false.
		/// </summary>
		private bool HandleRunningVM(MigrationContext context)
		{
			// we need to prompt for vCenter credentials and start over
			// disconnect the vCenter:
			(context.SourceSession.provider as VMwareProvider).DeletevCenter();

			ShutdownOrConnectVCenterDlg shutdownOrConnect = new ShutdownOrConnectVCenterDlg();
			shutdownOrConnect.StartPosition = FormStartPosition.CenterParent;
			shutdownOrConnect.ShowDialog(Wizard);
			// Result is kept after the dialog's window is released.
			shutdownOrConnect.Dispose();

			if (shutdownOrConnect.Result == ShutdownOrConnectVCenterDlg.ResultEnum.ConnectvCenter)
			{
				// Get vCenter credentials from the user
				GetVCenterCredentialsDlg getvCenterCredDlg = null;

				while (true)
				{
					// A new dialog is created on each pass because the one from the previous pass
					// has been disposed.
					getvCenterCredDlg = new GetVCenterCredentialsDlg();
					getvCenterCredDlg.StartPosition = FormStartPosition.CenterParent;

					if (getvCenterCredDlg.ShowDialog(Wizard) != DialogResult.OK)
					{
						// cancel conversion
						getvCenterCredDlg.Dispose();
						return false;
					}

					BackgroundHyperVMultipleActionDlg dlg = new BackgroundHyperVMultipleActionDlg();

					ConnectionContext connContext = new ConnectionContext
					{
						MigrationContext = context,
						Host = getvCenterCredDlg.Address,
						User = getvCenterCredDlg.UserName,
						Password = getvCenterCredDlg.Password
					};

					// ConnectTovCenter is handed to the background dialog together with
					// connContext; an OK result from that dialog is taken as a successful
					// connection.
					dlg.SetAction(new HyperVMultipleActionDelegate(ConnectTovCenter), connContext, 0,
									LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.BackgroundStatusConnectingVMWareHost);

					dlg.Location = this.Wizard.GetBackgroundMessageLocation(dlg);
					dlg.StartPosition = FormStartPosition.Manual;
					DialogResult backgroundThreadStatus = dlg.ShowDialog(Wizard);
					dlg.Dispose();
					getvCenterCredDlg.Dispose();

					if (backgroundThreadStatus == DialogResult.OK)
					{
						// good credentials
						return true;
					}

					// wrong credentials
					ShowMessage(LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectSourceError);
				}
			}
			// shutdown and convert
			else if (shutdownOrConnect.Result == ShutdownOrConnectVCenterDlg.ResultEnum.Shutdown)
			{
				return true;
			}

			//user closed the shutdownOrConnect form so cancel conversion
			return false;
		}

		/// <summary>
		/// Static target for the background action; the int argument is ignored, and the result is
		/// whatever AddvCenter returns for the entered host, user and password.
		/// </summary>
		private static bool ConnectTovCenter(object context, int i)
		{
			ConnectionContext connContext = context as ConnectionContext;
			if (connContext == null || connContext.MigrationContext == null)
				return false;

			return (connContext.MigrationContext.SourceSession.provider as VMwareProvider).AddvCenter(
					connContext.Host, connContext.User, connContext.Password);
		}
		/// <summary>
		/// The root node built by PopulateTree for a multi-container tree has no Tag, so selecting
		/// it passes null here. The list then gathers machines from every child of that single root
		/// node. Each row keeps its entity in Tag, which AddSelectedVM and lvVMs_ItemChecked read
		/// later.
		/// </summary>
		private void UpdateVirtualMachineListForContainer(ManagedEntity container)
		{
			Cursor cursor = this.Wizard.Cursor;
			this.Wizard.Cursor = Cursors.WaitCursor;

			// enumerate all VMs under this item:
			lvVMs.BeginUpdate();
			try
			{
				lvVMs.Items.Clear();

				// add vms from every container
				if (lvVMs == null)
					return;
				List<ManagedEntity> entities = new List<ManagedEntity>();

				if (container == null)
				{
					if (this.tvHosts.Nodes.Count == 1)
					{
						foreach (TreeNode node in this.tvHosts.Nodes[0].Nodes)
						{
							GetAllContainedVMs(node.Tag as ManagedEntity, entities);
						}
					}
				}
				else
				{
					GetAllContainedVMs(container, entities);
				}

				foreach (ManagedEntity entity in entities)
				{
					int imageIndex = GetImageIndexForVM(entity);
					// The status text follows the chosen icon: only the running icon (index 5)
					// gives the On text.
					string status = (imageIndex == (int)ImageIndex.ESXGuestRunningImage) ?
																MultipleResource.ConvertWizardSelectVMStatusOn :
																MultipleResource.ConvertWizardSelectVMStatusOff;

					// image indexes are set to the order in which these images were added in the constructor above
					string osString;
					object os;
					if (entity.Properties.TryGetValue("OperatingSystem", out os))
					{
						osString = os as string;
					}
					else
					{
						// A missing OperatingSystem property shows the unknown-OS text in the OS
						// column.
						osString = MultipleResource.ConvertWizardSelectVMOSUnknown;
					}

					lvVMs.Items.Add(
						new ListViewItem(
							new ListViewItem.ListViewSubItem[] {
								new ListViewItem.ListViewSubItem(null, entity.Name),
								new ListViewItem.ListViewSubItem(null, osString),
								new ListViewItem.ListViewSubItem(null, status)
						 },
						 imageIndex) { Tag = entity });
				}

			}
			finally
			{
				this.Wizard.Cursor = cursor;
				lvVMs.EndUpdate();
				// Columns are refitted after the rows change.
				this.vmHeader.AdjustColumnWidths();
			}
		}

		/// <summary>
		/// Returns the running icon only when State exists, is an enum value and equals On. A
		/// missing, null or non-enum State falls back to the plain guest icon (4).
		/// </summary>
		private static int GetImageIndexForVM(ManagedEntity entity)
		{
			// see what the status is:
			object status;
			if (entity == null || 
				!entity.Properties.TryGetValue("State", out status) ||
				 status == null ||
				 !status.GetType().IsEnum)
				return (int)ImageIndex.ESXGuestImage;

			if (((ManagedEntity.StateEnum)status) == ManagedEntity.StateEnum.On)
				return (int)ImageIndex.ESXGuestRunningImage;

			return (int)ImageIndex.ESXGuestImage;
		}

		/// <summary>
		/// Tree lines are shown only when there is more than one top-level node.
		/// </summary>
		private void PopulateContainers(MigrationContext context, ReadOnlyCollection<ManagedEntity> containers)
		{
			tvHosts.BeginUpdate();

			try
			{
				this.tvHosts.Nodes.Clear();
				this.PopulateTree(context, containers);
				if (this.tvHosts.Nodes.Count > 1)
					this.tvHosts.ShowLines = true;
				else
					this.tvHosts.ShowLines = false;
			}
			finally
			{
				this.tvHosts.EndUpdate();
				this.Update();
			}
		}

		/// <summary>
		/// The root node's text is ESXInfrastructureServer. A lone host becomes a root tagged with
		/// that host, and its children are not added. Otherwise the root is untagged and the
		/// containers go beneath it. Setting SelectedNode at the end raises AfterSelect, which
		/// fills the machine list.
		/// </summary>
		private void PopulateTree(MigrationContext context, ReadOnlyCollection<ManagedEntity> containers)
		{
			if (context == null || containers == null || containers.Count == 0)
				return;

			TreeNode root = null;

			// if we are enumerating children of a standalone host, typically just one host
			// is returned, without any children.  This case, just show this host itself under 
			// the specified host.

			if (containers.Count == 1 && IsEntityHost(containers[0]))
				root = new TreeNode(context.ESXInfrastructureServer, (int)ImageIndex.ESXHostImage, (int)ImageIndex.ESXHostImage) { Tag = containers[0] };
			else
			{
				// otherwise, a list of data center/folder/clusters is returned
				root = new TreeNode(context.ESXInfrastructureServer, (int)ImageIndex.ESXImage, (int)ImageIndex.ESXImage);
				this.AddSubtree(root, containers);
			}

			this.tvHosts.Nodes.Add(root);
			this.tvHosts.ExpandAll();
			this.tvHosts.SelectedNode = root;
		}

		/// <summary>
		/// Adds each item under rootNode, or at top level when rootNode is null. It recurses into
		/// the children of everything except hosts, wrapping each child in a one-element
		/// collection. Returns the first node created, or null for a null list; the caller here
		/// ignores the result.
		/// </summary>
		private TreeNode AddSubtree(TreeNode rootNode, ReadOnlyCollection<ManagedEntity> items)
		{
			if (items == null)
				return null;

			TreeNode firstNode = null;
			foreach (ManagedEntity entity in items)
			{
				int imageIndex = GetImageIndexForManagedEntity(entity);
				TreeNode newNode = new TreeNode(entity.Name, imageIndex, imageIndex) { Tag = entity };
				if (firstNode == null)
					firstNode = newNode;

				newNode.Tag = entity;
				if (rootNode == null)
					this.tvHosts.Nodes.Add(newNode);
				else
					rootNode.Nodes.Add(newNode);

				// unless it is a standalone host, process children of this node.
				if (!IsEntityHost(entity))
				{
					foreach (ManagedEntity child in entity.Children)
					{
						this.AddSubtree(
							newNode,
							new ReadOnlyCollection<ManagedEntity>(
								new List<ManagedEntity> { child }));
					}
				}
			}
			return firstNode;
		}

		/// <summary>
		/// Compares the type case-insensitively through ToLower; a null entity is never a host.
		/// </summary>
		private static bool IsEntityHost(ManagedEntity entity)
		{
			return (entity != null && entity.Type.ToLower() == "hostsystem");
		}

		private static bool IsEntityVM(ManagedEntity entity)
		{
			return (entity != null && entity.Type.ToLower() == "virtualmachine");
		}
		/// <summary>
		/// Any type not listed below, or a null entity, gives -1.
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
			}

			return -1;
		}
		/// <summary>
		/// Adds the container's direct virtual-machine children and then recurses into every child
		/// unless the container is a host. Example: datacenter, then folder, then a host with two
		/// machines: the datacenter and the folder add none, the host adds two, and the recursion
		/// stops at the host.
		/// </summary>
		private static void GetAllContainedVMs(ManagedEntity container, List<ManagedEntity> vms)
		{
			if (container == null || vms == null || container.Children == null)
				return;

			// filter out any vms in the list.
			IEnumerable<ManagedEntity> childVMs = from child in container.Children
																 where SelectVirtualMachine.IsEntityVM(child)
																 select child;
			vms.AddRange(childVMs);

			// always recurse containers, but don't look inside hosts for vm children (we already have these, since
			// hosts are enumerated in the data population phase).
			if (IsEntityHost(container))
				return;

			foreach (ManagedEntity child in container.Children)
			{
				GetAllContainedVMs(child, vms);
			}
		}

		/// <summary>
		/// Recounts every checked row, enables Next only if at least one is checked, and then
		/// unchecks each checked machine whose hasSnapshots property is true, showing a warning for
		/// each.
		/// </summary>
		private void lvVMs_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			List<ListViewItem> itemsChecked = new List<ListViewItem>();
			IEnumerable<ListViewItem> listViewItems = from ListViewItem item in this.lvVMs.Items
																	  where item.Checked
																	  select item;
			itemsChecked.AddRange(listViewItems);
			if (itemsChecked.Count == 0)
			{
				this.Wizard.SetCanContinue(false, false);
				return;
			}
			this.Wizard.SetCanContinue(true, false);

			foreach (ListViewItem item in itemsChecked)
			{
				ManagedEntity entity = item.Tag as ManagedEntity;

				if ((bool)entity.Properties["hasSnapshots"])
				{
					string warning = string.Format(MultipleResource.ConvertWizardSelectVMhasSnapshots, entity.Name);
					this.Wizard.ShowMessage(warning);
					// Unchecking raises ItemChecked again, so the handler reruns and recomputes
					// whether Next stays enabled.
					item.Checked = false;
				}
			}
		}

		private void OnAfterContainerSelect(object sender, TreeViewEventArgs e)
		{
			// Nothing happens when the event carries no node.
			if (e.Node == null)
				return;

			this.UpdateVirtualMachineListForContainer(e.Node.Tag as ManagedEntity);
		}

		/// <summary>
		/// Creates the controls with a fixed layout; the constructor afterwards replaces the texts
		/// of lPrompt, lAvailableHosts and lConvertibleMachines with resource strings, while label1
		/// keeps its text.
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
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.TransparentColor = System.Drawing.Color.Magenta;
			// 
			// lPrompt
			// 
			this.lPrompt.AutoSize = true;
			this.lPrompt.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lPrompt.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.lPrompt.Location = new System.Drawing.Point(-3, 65);
			this.lPrompt.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lPrompt.Name = "lPrompt";
			this.lPrompt.Size = new System.Drawing.Size(380, 20);
			this.lPrompt.TabIndex = 0;
			this.lPrompt.Text = "Select the virtual machine that you would like to convert";
			// 
			// lAvailableHosts
			// 
			this.lAvailableHosts.AutoSize = true;
			this.lAvailableHosts.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lAvailableHosts.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.lAvailableHosts.Location = new System.Drawing.Point(-2, 115);
			this.lAvailableHosts.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lAvailableHosts.Name = "lAvailableHosts";
			this.lAvailableHosts.Size = new System.Drawing.Size(98, 17);
			this.lAvailableHosts.TabIndex = 1;
			this.lAvailableHosts.Text = "Available hosts:";
			// 
			// tvHosts
			// 
			this.tvHosts.HideSelection = false;
			this.tvHosts.ImageIndex = 0;
			this.tvHosts.ImageList = this.imageList;
			this.tvHosts.Location = new System.Drawing.Point(0, 140);
			this.tvHosts.Margin = new System.Windows.Forms.Padding(2);
			this.tvHosts.Name = "tvHosts";
			this.tvHosts.SelectedImageIndex = 0;
			this.tvHosts.Size = new System.Drawing.Size(480, 110);
			this.tvHosts.TabIndex = 2;
			// 
			// lConvertibleMachines
			// 
			this.lConvertibleMachines.AutoSize = true;
			this.lConvertibleMachines.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lConvertibleMachines.Location = new System.Drawing.Point(-2, 263);
			this.lConvertibleMachines.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lConvertibleMachines.Name = "lConvertibleMachines";
			this.lConvertibleMachines.Size = new System.Drawing.Size(248, 17);
			this.lConvertibleMachines.TabIndex = 3;
			this.lConvertibleMachines.Text = "Convertible machines: (multiple selection)";
			// 
			// lvVMs
			// 
			this.lvVMs.CheckBoxes = true;
			this.lvVMs.FullRowSelect = true;
			this.lvVMs.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvVMs.HideSelection = false;
			this.lvVMs.Location = new System.Drawing.Point(0, 288);
			this.lvVMs.Margin = new System.Windows.Forms.Padding(2);
			this.lvVMs.Name = "lvVMs";
			this.lvVMs.Size = new System.Drawing.Size(480, 168);
			this.lvVMs.SmallImageList = this.imageList;
			this.lvVMs.TabIndex = 4;
			this.lvVMs.UseCompatibleStateImageBehavior = false;
			this.lvVMs.View = System.Windows.Forms.View.Details;
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.label1.Location = new System.Drawing.Point(-6, 29);
			this.label1.Margin = new System.Windows.Forms.Padding(0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(413, 37);
			this.label1.TabIndex = 10;
			this.label1.Text = "Select Virtual Machine(s)";
			// 
			// SelectVirtualMachine
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lvVMs);
			this.Controls.Add(this.lConvertibleMachines);
			this.Controls.Add(this.tvHosts);
			this.Controls.Add(this.lAvailableHosts);
			this.Controls.Add(this.lPrompt);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "SelectVirtualMachine";
			this.Size = new System.Drawing.Size(480, 456);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#region Private Data

		/// <summary>
		/// Assigned in the constructor only after InitializeComponent, so code that can run earlier
		/// must check it for null.
		/// </summary>
		private ListViewHeader vmHeader;
		private Label lAvailableHosts;
		private TreeView tvHosts;
		private Label lConvertibleMachines;
		private ListView lvVMs;
		private Label lPrompt;
		private ImageList imageList;
		private IContainer components;
		#endregion

		/// <summary>
		/// Values are positions in imageList and must follow the order in which the constructor
		/// adds the images.
		/// </summary>
		private enum ImageIndex
		{
			/// <summary>
			/// Standalone esx icon, or vcenter
			/// </summary>
			ESXImage = 0,

			/// <summary>
			/// Folder icon
			/// </summary>
			FolderImage = 1,

			/// <summary>
			/// Datacenter icon
			/// </summary>
			DataCenterImage = 2,

			/// <summary>
			/// ESX host icon
			/// </summary>
			ESXHostImage = 3,

			/// <summary>
			/// Virtual machine icon
			/// </summary>
			ESXGuestImage = 4,

			/// <summary>
			/// Running virtual machine icon
			/// </summary>
			ESXGuestRunningImage = 5
		}

		private System.Windows.Forms.Label label1;
	}
}
