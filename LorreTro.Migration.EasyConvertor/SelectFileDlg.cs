/*
 * Folder picker for a remote host: OnLoad opens a WMI file browser on TargetConnection and lists
 * its roots, nodes load their children on first expansion, and the selected node's path fills the
 * box SelectedEntry reads. New folder creates a child through the same browser and reloads the
 * parent.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using LorreTro.Migration.Storage;

namespace LorreTro.Migration.EasyConvertor
{
	/// <summary>
	/// What a <see cref="SelectFileDlg"/> lets the user pick.
	/// </summary>
	internal enum SelectFileOptions
	{
		SelectDirectory
	}

	/// <summary>
	/// The host a <see cref="SelectFileDlg"/> browses and the WMI connection options to reach it
	/// (null: the current identity).
	/// </summary>
	internal sealed class TargetConnection
	{
		public TargetConnection(string host, ConnectionOptions options)
		{
			Host = host;
			Options = options;
		}

		public string Host { get; private set; }

		public ConnectionOptions Options { get; private set; }
	}

	/// <summary>
	/// Dialog that browses the folders of a remote host and returns the chosen one; it can make a
	/// new folder in the selected one.
	/// </summary>
	internal class SelectFileDlg : Form
	{
		private TreeView tvFolders;
		private TextBox txtSelected;
		private Button butNewFolder;
		private Button butOK;
		private FileBrowser browser;

		public SelectFileDlg()
		{
			InitializeComponent();
			tvFolders.BeforeExpand += OnBeforeExpand;
			tvFolders.AfterSelect += OnAfterSelect;
			butNewFolder.Click += OnNewFolder;
		}

		public SelectFileOptions Options { get; set; }

		public TargetConnection TargetConnection { get; set; }

		/// <summary>
		/// The full path of the chosen folder on the host.
		/// </summary>
		public string SelectedEntry { get { return txtSelected.Text; } }

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// TargetConnection must be set before the dialog loads.
			Text = "Select folder on " + TargetConnection.Host;
			try
			{
				// If the browser or its roots fail, the error is shown and the tree stays empty,
				// so OK stays disabled.
				browser = new WmiFileBrowser(TargetConnection, FileBrowserOptions.DirectoriesOnly);
				AddNodes(tvFolders.Nodes, browser.GetRoots());
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Cannot browse the folders of " + TargetConnection.Host + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The browser is set only in OnLoad, so it can be null here.
			if (disposing && browser != null)
				browser.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Each folder node gets a placeholder child so that it can be expanded; the real children
		/// are read when it is.
		/// </summary>
		private static void AddNodes(TreeNodeCollection nodes, System.Collections.Generic.IEnumerable<FileSystemEntry> entries)
		{
			foreach (FileSystemEntry entry in entries)
			{
				TreeNode node = new TreeNode(entry.Name) { Tag = entry };
				node.Nodes.Add(new TreeNode());
				nodes.Add(node);
			}
		}

		private void Refill(TreeNode node)
		{
			node.Nodes.Clear();
			AddNodes(node.Nodes, browser.GetChildren((FileSystemEntry)node.Tag, FileBrowserOptions.DirectoriesOnly));
		}

		private void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			// A lone child without a Tag is the placeholder, so each node is listed once; later
			// expansions keep the children already read.
			if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
				Refill(e.Node);
		}

		private void OnAfterSelect(object sender, TreeViewEventArgs e)
		{
			FileSystemEntry entry = e.Node.Tag as FileSystemEntry;
			// Placeholder nodes carry no entry, so selecting one clears the path and disables OK
			// and New folder.
			txtSelected.Text = entry == null ? String.Empty : entry.Path;
			butOK.Enabled = butNewFolder.Enabled = entry != null;
		}

		private void OnNewFolder(object sender, EventArgs e)
		{
			TreeNode parent = tvFolders.SelectedNode;
			// With no selection, or no browser after a failed load, there is nowhere to create the
			// folder.
			if (parent == null || browser == null)
				return;

			using (EnterFolderNameDlg dlg = new EnterFolderNameDlg())
			{
				dlg.StartPosition = FormStartPosition.CenterParent;
				if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Directory.Length == 0)
					return;

				string path = ((FileSystemEntry)parent.Tag).Path;
				// The separator follows the parent path: a path containing '/' gets '/', any other
				// gets a backslash; for example C:\VMs\ and Disks give C:\VMs\Disks.
				path = path.TrimEnd('\\', '/') + (path.Contains("/") ? "/" : "\\") + dlg.Directory;
				if (!browser.CreateDirectory(path))
				{
					MessageBox.Show(this, "Cannot create the folder " + path + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				// The parent is reread so that the new folder appears, then the child whose name
				// matches case-insensitively is selected, which also updates the path box.
				Refill(parent);
				parent.Expand();
				foreach (TreeNode node in parent.Nodes)
					if (String.Equals(node.Text, dlg.Directory, StringComparison.OrdinalIgnoreCase))
						tvFolders.SelectedNode = node;
			}
		}

		private void InitializeComponent()
		{
			tvFolders = new TreeView { Location = new Point(12, 12), Size = new Size(416, 300), HideSelection = false, Name = "tvFolders" };
			txtSelected = new TextBox { Location = new Point(12, 320), Size = new Size(416, 22), ReadOnly = true, Name = "txtSelected" };
			butNewFolder = new Button { Text = "New folder...", Location = new Point(12, 352), Size = new Size(110, 26), Enabled = false, Name = "butNewFolder" };
			butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(272, 352), Size = new Size(75, 26), Enabled = false, Name = "butOK" };
			Button butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(353, 352), Size = new Size(75, 26) };
			Controls.AddRange(new Control[] { tvFolders, txtSelected, butNewFolder, butOK, butCancel });
			AcceptButton = butOK;
			CancelButton = butCancel;
			ClientSize = new Size(440, 390);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
		}
	}
}
