/*
 * Lets the user choose a volume for temporary conversion files and stores the chosen folder in the
 * wizard's MigrationContext. Each time the page is shown, it totals the size of the disks marked
 * for conversion, shows that total in GB, queries WMI for logical disks and lists each one with a
 * rating image from 0 to 5. Picking a row sets the path to that volume's V2V folder and creates
 * the folder; the folder browser can replace the path afterwards. Leaving the page writes the path
 * to TempPath.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;

using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Controls;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple
{
	internal sealed class SelectTempPath : WizardPage
	{
		public SelectTempPath()
		{
			InitializeComponent();

			// Images are added in rating order, because GetDiskRating's result (0 to 5) is used
			// directly as the image index of each row.
			imageList.Images.Add( MultipleResource.RatingZeroImage );
			imageList.Images.Add( MultipleResource.RatingOneImage );
			imageList.Images.Add( MultipleResource.RatingTwoImage );
			imageList.Images.Add( MultipleResource.RatingThreeImage );
			imageList.Images.Add( MultipleResource.RatingFourImage );
			imageList.Images.Add( MultipleResource.RatingFiveImage );

			StepName = MultipleResource.ConvertWizardSelectTempDiskHeader;
			lPrompt.Text = MultipleResource.ConvertWizardSelectTempDiskPrompt;
			lSelectTempDisk.Text = MultipleResource.ConvertWizardSelectTempDiskLabel;
			lSelectedPath.Text = MultipleResource.ConvertWizardSelectTempDiskSelectedPath;
			fbdSelectTempFolder.Description = MultipleResource.ConvertWizardSelectTempDiskSelectFolder;
			btnChangePath.Click += new EventHandler( OnChangePathClick );
			lvAvailalbleTempDisks.SelectedIndexChanged += new EventHandler( OnSelectedTempDiskChanged );

			// The headings follow the order of the four subitems each row gets in
			// GetAvailableDisks: rating, volume, size, free space.
			tempDiskHeader = new ListViewHeader( lvAvailalbleTempDisks,
				new int[] { 4, 4, 3, 5 },
				new string[] { MultipleResource.RatingHeader, MultipleResource.DiskVolumeHeader,
								 MultipleResource.DiskSizeHeader, MultipleResource.DiskFreeSpaceHeader } );
			tempDiskHeader.InitializeListViewHeader();
			neededFreeSpaceFormat = lNeededFreeSpace.Text;
		}

		/// <summary>
		/// Holds the designer text of lNeededFreeSpace, which carries the {0:n0} placeholder. The
		/// label's text is overwritten on each activation, so later activations format from this
		/// copy.
		/// </summary>
		private readonly string neededFreeSpaceFormat;

		public V2VWizard Wizard
		{
			get
			{
				return base.Wizard as V2VWizard;
			}
		}



		protected override void OnSizeChanged( EventArgs e )
		{
			base.OnSizeChanged( e );

			// OnSizeChanged can fire while InitializeComponent lays out the page, before the
			// header helper exists.
			if ( tempDiskHeader != null )
				tempDiskHeader.AdjustColumnWidths();
		}

		/// <summary>
		/// Lists the local volumes, rated by the room the disks to convert take (in KB).
		/// </summary>
		protected override void OnPageActivated()
		{
			MigrationContext context = ( Wizard == null ? null : Wizard.Context );
			if ( context == null )
				return;

			// Sums capacityInKB over the IDE and SCSI controllers of every target VM, counting
			// only disks whose Convert flag is set. For example, two disks of 10,485,760 KB give
			// 20,971,520 KB, shown as 20 GB.
			double needKB = context.TargetVmsConfiguration.SelectMany( config => config.IDEControllers.Concat( config.SCSIControllers ) )
				.SelectMany( controller => controller.Disks ).Where( disk => disk.Convert ).Sum( disk => ( double )disk.capacityInKB );
			lNeededFreeSpace.Text = String.Format( neededFreeSpaceFormat, needKB / 1048576 );
			// Rows are built again on each activation, so the list is cleared first to avoid
			// duplicates.
			lvAvailalbleTempDisks.Items.Clear();
			// GetDiskRating divides by this value, so it is kept at 1 or more. With no disk to
			// convert, any volume with free space rates 5.
			GetAvailableDisks( Math.Max( 1UL, ( ulong )needKB ) );
			// After the clear nothing is selected, so this turns Next off until a row is picked;
			// the path text from an earlier visit stays shown.
			OnSelectedTempDiskChanged( lvAvailalbleTempDisks, EventArgs.Empty );
		}

		protected override void OnNextPage( bool isCancelable, CancelEventArgs e )
		{
			MigrationContext context = ( Wizard == null ? null : Wizard.Context );
			if ( Wizard == null || context == null || lvAvailalbleTempDisks == null ||
								 lvAvailalbleTempDisks.SelectedItems.Count == 0 || tbSelectedPath.Text == null )
			{
				// Leaving is blocked only when the wizard allows cancelling. Otherwise the page is
				// left without saving a path.
				e.Cancel = isCancelable;

				return;
			}

			string _selectedTempPath = tbSelectedPath.Text;
			// The conversion reads its temporary folder from the context, so this value must be
			// set before the page is left.
			context.TempPath = _selectedTempPath;

			Tracer.TraceInformation( "selectedTempPath: " + _selectedTempPath );
		}

		private void GetAvailableDisks( ulong needFreeSpace )
		{
			// DriveType 3 and 4 are local and network drives in Win32_LogicalDisk.
			using ( ManagementObjectSearcher search = new ManagementObjectSearcher(
				"SELECT * FROM Win32_LogicalDisk WHERE DriveType='3' OR DriveType='4'" ) )
			using ( ManagementObjectCollection logicalDisks = search.Get() )
			foreach ( ManagementObject moLogicalDisk in logicalDisks )
			{
				int rating = GetDiskRating( moLogicalDisk, needFreeSpace );

				// Column 0 has empty text because the rating shows as the row's image, and the
				// image index is the rating. Size and FreeSpace are bytes divided by 1024 three
				// times and rounded to two decimals, then shown with no decimals, so
				// 536,870,912,000 bytes reads as 500 GB.
				lvAvailalbleTempDisks.Items.Add(
					new ListViewItem( new ListViewItem.ListViewSubItem[]{
					            new ListViewItem.ListViewSubItem(null, ""),
								new ListViewItem.ListViewSubItem(null, moLogicalDisk["Name"].ToString()),
								new ListViewItem.ListViewSubItem(null, String.Format(
															System.Globalization.CultureInfo.CurrentCulture, "{0:n0} GB",
															Math.Round(Convert.ToDouble(moLogicalDisk["Size"])/1024/1024/1024, 2))),
								new ListViewItem.ListViewSubItem(null, String.Format(
															System.Globalization.CultureInfo.CurrentCulture, "{0:n0} GB",
															Math.Round(Convert.ToDouble(moLogicalDisk["FreeSpace"])/1024/1024/1024, 2)))},
								rating )
					{	Tag = moLogicalDisk["Name"].ToString() }
				);

				// Each WMI object is disposed once its properties are read; the using blocks
				// dispose the collection and the searcher.
				moLogicalDisk.Dispose();
			}

			tempDiskHeader.AdjustColumnWidths();
		}

		static private int GetDiskRating( ManagementObject moLogicalDisk, ulong needFreeSpace )
		{
			if ( moLogicalDisk == null )
				return 0;

			// The rating is FreeSpace / 1024 divided by needFreeSpace, capped at 5. For example,
			// 10,485,760 bytes gives 10240, and with needFreeSpace 4096 the rating is 2.
			ulong rating = 1;
			// FreeSpace in bytes becomes KB, and the ulong cast drops the fraction left by the
			// two-decimal rounding.
			ulong kbFreeSpace = ( ulong )( Math.Round( Convert.ToDouble( moLogicalDisk[ "FreeSpace" ] ) / 1024, 2 ) );
			// A volume without free space rates 0, so it is never ranked above one with some.
			if ( kbFreeSpace > 0 )
				rating = rating * kbFreeSpace / needFreeSpace;
			else
				rating = 0;

			// The cap keeps the result within the six images added in the constructor, indices 0
			// to 5.
			if ( rating > 5 )
				rating = 5;

			return ( int )rating;
		}

		private void OnChangePathClick( object sender, EventArgs e )
		{
			// The dialog opens at the current path, and the text changes only when the user
			// confirms with OK.
			fbdSelectTempFolder.SelectedPath = tbSelectedPath.Text;
			// A folder picked here is neither created nor checked; OnNextPage saves the text as it
			// stands.
			if ( fbdSelectTempFolder.ShowDialog() == DialogResult.OK )
				tbSelectedPath.Text = fbdSelectTempFolder.SelectedPath;
		}

		/// <summary>
		/// Called by the list and by OnPageActivated, so it also runs when no row is selected.
		/// </summary>
		private void OnSelectedTempDiskChanged( object sender, EventArgs e )
		{
			if ( lvAvailalbleTempDisks.SelectedIndices.Count > 0 )
			{
				// Tag holds the WMI drive Name (for example "C:"), so the chosen path becomes
				// C:\V2V.
				tbSelectedPath.Text = ( string )lvAvailalbleTempDisks.SelectedItems[ 0 ].Tag + "\\V2V";

				try
				{
					DirectoryInfo tempDirectory = new DirectoryInfo( tbSelectedPath.Text );
					if ( !tempDirectory.Exists )
						tempDirectory.Create();
					tempDirectory.Create();
				}
				catch ( Exception ex )
				{
					// A volume where the folder can't be made (read-only, no rights) keeps Next off.
					ShowMessage( ex.Message );
					Wizard.SetCanContinue( false, false );
					return;
				}
			}

			// Next is enabled only while a volume row is selected. Choosing a folder through the
			// browser does not enable it by itself.
			Wizard.SetCanContinue( lvAvailalbleTempDisks.SelectedIndices.Count > 0, false );
		}



        #region Windows Form Designer generated code

		/// <summary>
		/// Besides the layout, this sets imageList as the list's SmallImageList, which the
		/// constructor fills afterwards. It also gives lNeededFreeSpace the text with the {0:n0}
		/// placeholder that the constructor saves, so any edit to that text must keep the
		/// placeholder.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.lPrompt = new System.Windows.Forms.Label();
			this.lSelectTempDisk = new System.Windows.Forms.Label();
			this.lvAvailalbleTempDisks = new System.Windows.Forms.ListView();
			this.imageList = new System.Windows.Forms.ImageList( this.components );
			this.fbdSelectTempFolder = new System.Windows.Forms.FolderBrowserDialog();
			this.lSelectedPath = new System.Windows.Forms.Label();
			this.tbSelectedPath = new System.Windows.Forms.TextBox();
			this.btnChangePath = new System.Windows.Forms.Button();
			this.lNeededFreeSpace = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lPrompt
			// 
			this.lPrompt.AutoSize = true;
			this.lPrompt.Font = new System.Drawing.Font( "Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 0 ) ) );
			this.lPrompt.ForeColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ) );
			this.lPrompt.Location = new System.Drawing.Point( -3, 65 );
			this.lPrompt.Margin = new System.Windows.Forms.Padding( 2, 0, 2, 0 );
			this.lPrompt.Name = "lPrompt";
			this.lPrompt.Size = new System.Drawing.Size( 355, 20 );
			this.lPrompt.TabIndex = 0;
			this.lPrompt.Text = "Specify local resources to use for conversion process";
			// 
			// lSelectTempDisk
			// 
			this.lSelectTempDisk.Font = new System.Drawing.Font( "Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.lSelectTempDisk.Location = new System.Drawing.Point( -2, 206 );
			this.lSelectTempDisk.Margin = new System.Windows.Forms.Padding( 2, 0, 2, 0 );
			this.lSelectTempDisk.Name = "lSelectTempDisk";
			this.lSelectTempDisk.Size = new System.Drawing.Size( 406, 17 );
			this.lSelectTempDisk.TabIndex = 1;
			this.lSelectTempDisk.Text = "Select the volume that you would like to use:";
			this.lSelectTempDisk.Click += new System.EventHandler( this.lSelectTempDisk_Click );
			// 
			// lvAvailalbleTempDisks
			// 
			this.lvAvailalbleTempDisks.Font = new System.Drawing.Font( "Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.lvAvailalbleTempDisks.FullRowSelect = true;
			this.lvAvailalbleTempDisks.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvAvailalbleTempDisks.HideSelection = false;
			this.lvAvailalbleTempDisks.Location = new System.Drawing.Point( 0, 230 );
			this.lvAvailalbleTempDisks.Margin = new System.Windows.Forms.Padding( 2 );
			this.lvAvailalbleTempDisks.Name = "lvAvailalbleTempDisks";
			this.lvAvailalbleTempDisks.Size = new System.Drawing.Size( 480, 129 );
			this.lvAvailalbleTempDisks.SmallImageList = this.imageList;
			this.lvAvailalbleTempDisks.TabIndex = 2;
			this.lvAvailalbleTempDisks.UseCompatibleStateImageBehavior = false;
			this.lvAvailalbleTempDisks.View = System.Windows.Forms.View.Details;
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imageList.ImageSize = new System.Drawing.Size( 80, 16 );
			this.imageList.TransparentColor = System.Drawing.Color.Magenta;
			// 
			// fbdSelectTempFolder
			// 
			this.fbdSelectTempFolder.Description = "Select or create a temporary folder";
			this.fbdSelectTempFolder.RootFolder = System.Environment.SpecialFolder.MyComputer;
			// 
			// lSelectedPath
			// 
			this.lSelectedPath.Font = new System.Drawing.Font( "Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.lSelectedPath.Location = new System.Drawing.Point( -2, 380 );
			this.lSelectedPath.Margin = new System.Windows.Forms.Padding( 2, 0, 2, 0 );
			this.lSelectedPath.Name = "lSelectedPath";
			this.lSelectedPath.Size = new System.Drawing.Size( 145, 17 );
			this.lSelectedPath.TabIndex = 3;
			this.lSelectedPath.Text = "Name of temporary folder:";
			this.lSelectedPath.Click += new System.EventHandler( this.lSelectedPath_Click );
			// 
			// tbSelectedPath
			// 
			this.tbSelectedPath.BackColor = System.Drawing.SystemColors.Info;
			this.tbSelectedPath.Font = new System.Drawing.Font( "Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.tbSelectedPath.Location = new System.Drawing.Point( 0, 405 );
			this.tbSelectedPath.Margin = new System.Windows.Forms.Padding( 2 );
			this.tbSelectedPath.Name = "tbSelectedPath";
			this.tbSelectedPath.ReadOnly = true;
			this.tbSelectedPath.Size = new System.Drawing.Size( 380, 27 );
			this.tbSelectedPath.TabIndex = 2;
			this.tbSelectedPath.TextChanged += new System.EventHandler( this.tbSelectedPath_TextChanged );
			// 
			// btnChangePath
			// 
			this.btnChangePath.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnChangePath.Font = new System.Drawing.Font( "Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.btnChangePath.Location = new System.Drawing.Point( 386, 404 );
			this.btnChangePath.Margin = new System.Windows.Forms.Padding( 2 );
			this.btnChangePath.Name = "btnChangePath";
			this.btnChangePath.Size = new System.Drawing.Size( 94, 29 );
			this.btnChangePath.TabIndex = 3;
			this.btnChangePath.Text = "Change...";
			this.btnChangePath.UseVisualStyleBackColor = true;
			this.btnChangePath.Click += new System.EventHandler( this.btnChangePath_Click );
			// 
			// lNeededFreeSpace
			// 
			this.lNeededFreeSpace.Font = new System.Drawing.Font( "Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 204 ) ) );
			this.lNeededFreeSpace.ForeColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ) );
			this.lNeededFreeSpace.Location = new System.Drawing.Point( -3, 115 );
			this.lNeededFreeSpace.Name = "lNeededFreeSpace";
			this.lNeededFreeSpace.Size = new System.Drawing.Size( 443, 70 );
			this.lNeededFreeSpace.TabIndex = 4;
			this.lNeededFreeSpace.Text = "(Need about {0:n0} GB of free space to store temporary files during conversion. Th" +
    "is space should be doubled if your destination VM virtual disk is stored " +
    "on the same drive.)";
			this.lNeededFreeSpace.Click += new System.EventHandler( this.lNeededFreeSpace_Click );
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font( "Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ( ( byte )( 0 ) ) );
			this.label1.ForeColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ), ( ( int )( ( ( byte )( 37 ) ) ) ) );
			this.label1.Location = new System.Drawing.Point( -6, 30 );
			this.label1.Margin = new System.Windows.Forms.Padding( 0 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 413, 37 );
			this.label1.TabIndex = 11;
			this.label1.Text = "Temporary Path";
			// 
			// SelectTempPath
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 96F, 96F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add( this.label1 );
			this.Controls.Add( this.lNeededFreeSpace );
			this.Controls.Add( this.lPrompt );
			this.Controls.Add( this.lSelectTempDisk );
			this.Controls.Add( this.lvAvailalbleTempDisks );
			this.Controls.Add( this.lSelectedPath );
			this.Controls.Add( this.tbSelectedPath );
			this.Controls.Add( this.btnChangePath );
			this.Margin = new System.Windows.Forms.Padding( 0 );
			this.Name = "SelectTempPath";
			this.Size = new System.Drawing.Size( 480, 456 );
			this.ResumeLayout( false );
			this.PerformLayout();

		}

		private void lNeededFreeSpace_Click( object sender, EventArgs e )
		{

		}

		private void lSelectTempDisk_Click( object sender, EventArgs e )
		{

		}

		private void lSelectedPath_Click( object sender, EventArgs e )
		{

		}

		private void tbSelectedPath_TextChanged( object sender, EventArgs e )
		{

		}

		private void btnChangePath_Click( object sender, EventArgs e )
		{

		}


        #endregion

		private IContainer components;

		private System.Windows.Forms.Label lPrompt;
		private System.Windows.Forms.Label lSelectTempDisk;
		private System.Windows.Forms.ListView lvAvailalbleTempDisks;
		private ImageList imageList;
		private ListViewHeader tempDiskHeader;
		private FolderBrowserDialog fbdSelectTempFolder;
		private Label lSelectedPath;
		private TextBox tbSelectedPath;
		private Button btnChangePath;
		private Label label1;
		private Label lNeededFreeSpace;
	}
}
