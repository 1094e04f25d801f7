/*
 * Wizard page that shows, for the machine picked in the combo box, its hard disks with a tick per
 * disk mirroring the disk's Convert flag. Ticking or unticking writes straight back to that
 * DiskDrive object in the context's TargetVmsConfiguration. A flag suppresses write-back while the
 * list is rebuilt, so loading items does not alter the flags. Next is refused while any machine
 * has no disk marked to convert.
 */
namespace LorreTro.Migration.EasyConvertor.Wizard.Common
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Globalization;
	using System.Linq;
	using System.Windows.Forms;
	using LorreTro.Migration.EasyConvertor.AssemblyResources;
	using LorreTro.Migration.EasyConvertor.Controls;
	using LorreTro.Migration.ManagementModelV2;

	/// <summary>
	/// Page where the user picks, per machine, the hard disks to convert; it sets each disk's
	/// Convert flag, and the converters drop the disks left unticked.
	/// </summary>
	internal sealed class SelectDrives : WizardPage
	{
		private ComboBox cbxSelectForReview;
		private ListView lvDisks;
		private ListViewHeader header;
		/// <summary>
		/// True only while OnSelectedVmChanged refills the list, so ItemChecked events raised by
		/// adding pre-checked items are ignored.
		/// </summary>
		private bool filling;

		public SelectDrives()
		{
			InitializeComponent();

			StepName = MultipleResource.ConvertWizardSelectDisksHeader;
			header = new ListViewHeader(lvDisks, new[] { 2, 4, 2 }, new[] { MultipleResource.NameHeader, MultipleResource.LocationHeader, MultipleResource.DiskSizeHeader });
			header.InitializeListViewHeader();

			cbxSelectForReview.SelectedIndexChanged += OnSelectedVmChanged;
			lvDisks.ItemChecked += OnDiskChecked;
		}

		public V2VWizard Wizard
		{
			get { return base.Wizard as V2VWizard; }
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// Setting Size in InitializeComponent raises this before the header is created, hence
			// the null check.
			if (header != null)
				header.AdjustColumnWidths();
		}

		protected override void OnPageActivated()
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null)
				return;

			// The combo's index matches the index into TargetVmsConfiguration, which
			// OnSelectedVmChanged relies on; names are only displayed, so duplicates do no harm.
			cbxSelectForReview.DataSource = context.TargetVmsConfiguration.Select(config => config.Name).ToArray();
			OnSelectedVmChanged(cbxSelectForReview, EventArgs.Empty);
			// Continue is always allowed here; the disk check happens in OnNextPage.
			Wizard.SetCanContinue(true, false);
		}

		/// <summary>
		/// Every machine keeps at least one disk; otherwise the page names the first that has none.
		/// </summary>
		protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null)
			{
				e.Cancel = isCancelable;
				return;
			}

			// A machine with no hard disks at all also fails, since Any on an empty sequence is
			// false.
			GuestConfiguration withoutDisks = context.TargetVmsConfiguration.FirstOrDefault(config => !GetHardDisks(config).Any(disk => disk.Convert));
			if (withoutDisks != null)
			{
				ShowMessage(String.Format("Select at least one disk of '{0}' to convert.", withoutDisks.Name));
				e.Cancel = isCancelable;
			}
		}

		private static IEnumerable<DiskDrive> GetHardDisks(GuestConfiguration config)
		{
			// Null controller arrays count as empty; IDE disks come before SCSI disks, and only
			// GuestHardDiskDrive entries are kept.
			return (config.IDEControllers ?? new Controller[0]).Concat(config.SCSIControllers ?? new Controller[0])
				.SelectMany(controller => controller.Disks).Where(disk => disk is GuestHardDiskDrive);
		}

		private void OnSelectedVmChanged(object sender, EventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null || cbxSelectForReview.SelectedIndex < 0)
				return;

			filling = true;
			lvDisks.BeginUpdate();
			try
			{
				lvDisks.Items.Clear();
				foreach (DiskDrive disk in GetHardDisks(context.TargetVmsConfiguration[cbxSelectForReview.SelectedIndex]))
				{
					// For example 2,097,152 KB divided by 1024 shows as "2,048 MB" under an
					// English culture; Tag keeps the disk object for OnDiskChecked.
					lvDisks.Items.Add(new ListViewItem(new[] { disk.Name, disk.Connection,
						String.Format(CultureInfo.CurrentCulture, "{0:n0} MB", disk.capacityInKB / 1024) }) { Tag = disk, Checked = disk.Convert });
				}
			}
			finally
			{
				lvDisks.EndUpdate();
				header.AdjustColumnWidths();
				// Reset in finally, so a failure while filling does not block write-back for good.
				filling = false;
			}
		}

		private void OnDiskChecked(object sender, ItemCheckedEventArgs e)
		{
			DiskDrive disk = e.Item.Tag as DiskDrive;
			if (!filling && disk != null)
				disk.Convert = e.Item.Checked;
		}

		private void InitializeComponent()
		{
			Font font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
			cbxSelectForReview = new ComboBox { Location = new Point(130, 110), Size = new Size(350, 24), DropDownStyle = ComboBoxStyle.DropDownList, Name = "cbxSelectForReview" };
			lvDisks = new ListView { Location = new Point(0, 170), Size = new Size(480, 220), CheckBoxes = true, FullRowSelect = true, View = View.Details,
				HeaderStyle = ColumnHeaderStyle.Nonclickable, HideSelection = false, Font = font, Name = "lvDisks" };
			Controls.AddRange(new Control[] {
				new Label { Text = "Select Disks", Location = new Point(-6, 29), Size = new Size(413, 37), Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel) },
				new Label { Text = "Select the virtual disks that you would like to convert", Location = new Point(-3, 65), AutoSize = true, Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel) },
				new Label { Text = "Select for review:", Location = new Point(0, 113), AutoSize = true, Font = font }, cbxSelectForReview,
				new Label { Text = "Disks to convert:", Location = new Point(0, 148), AutoSize = true, Font = font }, lvDisks });
			BackColor = Color.White;
			Margin = new Padding(0);
			Name = "SelectDrives";
			Size = new Size(480, 456);
		}
	}
}
