/*
 * Wizard page where the user types a Hyper-V host address, presses Assess to connect to and rate
 * that host, then picks one rated host as the migration target. OnAssess turns "." or "localhost"
 * into the machine name and asks the engine for a session. If access is denied, it asks for
 * credentials and tries again. AddHost then loads the host configuration, skips hosts already
 * listed, and appends a row whose image is the host's rating and whose Tag is its session.
 * OnPageActivated clears the context's target session, and OnNextPage copies the selected row's
 * session back into it. Next stays enabled only while a row is selected.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using Resource = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	/// <summary>
	/// Represents the inside page on <see cref="ESXToHyperVSimpleWizard"/> for selecting a target Hyper-V host.
	/// </summary>
	internal sealed class SelectHost : WizardPage
	{
		private Label lHostAddress;
		private ComboBox cbxHostAddress;
		private Button butAssess;
		/// <summary>
		/// Each row's Tag holds the ProviderSession it was assessed with; OnNextPage and
		/// IsSessionItem both read it back from there.
		/// </summary>
		private ListView lvAvailalbleHosts;
		private Label lAvailableHosts;
		private Label lPrompt;
		private ImageList imageList;
		private System.ComponentModel.IContainer components;
		private ListViewHeader hostHeader;

		/// <summary>
		/// Initializes SelectHost class instance.
		/// </summary>
		public SelectHost()
		{
			// Initialize components
			InitializeComponent();

			// Initialize image list
			imageList.Images.Add(Resource.RatingZeroImage);
			// With the zero image added first, these are added in rating order, so each image's
			// index equals the rating 0 to 5 that AddHost passes as the row's image index.
			imageList.Images.Add(Resource.RatingOneImage);
			imageList.Images.Add(Resource.RatingTwoImage);
			imageList.Images.Add(Resource.RatingThreeImage);
			imageList.Images.Add(Resource.RatingFourImage);
			imageList.Images.Add(Resource.RatingFiveImage);

			// Set Step name
			StepName = Resource.ConvertWizardSelectHostHeader;

			// Localized page etxt
			lPrompt.Text = Resource.ConvertWizardSelectHostPrompt;
			lHostAddress.Text = Resource.ConvertWizardSelectHostAddress;
			butAssess.Text = Resource.ConvertWizardSelectHostAssess;
			lAvailableHosts.Text = Resource.ConvertWizardSelectHostAvailalbleHosts;

			// Events
			butAssess.Click += new EventHandler(OnAssess);
			cbxHostAddress.TextChanged += new EventHandler(OnHostAddressChanged);
			lvAvailalbleHosts.SelectedIndexChanged += new EventHandler(OnSelectedHostChanged);

			// Initialize header
			hostHeader = new ListViewHeader(lvAvailalbleHosts, new int[] { 4, 4, 5, 3 },
				new string[] { Resource.RatingHeader, Resource.NameHeader, Resource.OSHeader, Resource.AvailabalbeSpaceHeader }
			);

			// The four column titles line up with the four subitems AddHost builds per row; the
			// first subitem is left empty so only the rating image shows in that column.
			hostHeader.InitializeListViewHeader();
		}

		/// <summary>
		/// Gets the current <see cref="ESXToHyperVSimpleWizard"/>.
		/// </summary>
		public ESXToHyperVSimpleWizard Wizard
		{
			get
			{
				return base.Wizard as ESXToHyperVSimpleWizard;
			}
		}

		#region Overrides
		/// <summary>
		/// Size is set inside InitializeComponent before hostHeader is created, which is why the
		/// header is checked for null before its columns are resized.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			// Adjust host header
			if (hostHeader != null) hostHeader.AdjustColumnWidths();
		}
		/// <summary>
		/// Rows already in the list are kept; only the chosen target and the typed address are
		/// reset. Next is then re-enabled only if a row is still selected.
		/// </summary>
		protected override void OnPageActivated()
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;

			// do nothing if wizzard or clonning engine are not initialized
			if (context == null) return;

			// Clear target session
			context.TargetSession = null;

			// Clear host address
			if (cbxHostAddress != null) cbxHostAddress.Text = string.Empty;

			// Update wizard state
			OnSelectedHostChanged(lvAvailalbleHosts, EventArgs.Empty);
		}
		/// <summary>
		/// The selected row's session becomes the context's target. When the move cannot be
		/// cancelled and nothing valid is selected, the wizard moves on with TargetSession left
		/// null, as OnPageActivated set it.
		/// </summary>
		protected override void OnNextPage(bool isCancelable, System.ComponentModel.CancelEventArgs e)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;

			ProviderSession session;
			// Store selected session
			if (context == null || lvAvailalbleHosts == null || lvAvailalbleHosts.SelectedItems.Count == 0 ||
			    (session = lvAvailalbleHosts.SelectedItems[0].Tag as ProviderSession) == null)
			{
				e.Cancel = isCancelable;
			}
			else
			{
				context.TargetSession = session;
			}
		}
		#endregion

		#region Private methods
		private void AddHost(string hostAddress, ProviderSession session)
		{
			MigrationContext context = Wizard == null ? null : Wizard.Context;

			// Get host configuration
			ManagedEntity host;
			HostConfiguration hostConfiguration;
			// Each assignment inside the condition runs only if the earlier checks passed. Any
			// null along the chain ends the call with no row added and no message shown.
			if (context == null || context.Engine == null || string.IsNullOrEmpty(hostAddress) || session == null ||
				(host = context.Engine.GetHostConfiguration(session)) == null ||
				(hostConfiguration = Utils.GetManagedEntityProperty(host, "HostConfiguration") as HostConfiguration) == null)
			{
				return;
			}

			// Add only unique hosts
			if (lvAvailalbleHosts.Items.Cast<ListViewItem>().Where(item => IsSessionItem(context.Engine, item, host)).Any())
				return;

			// Add host updresses
			if (!cbxHostAddress.Items.Contains(hostAddress))
				cbxHostAddress.Items.Add(hostAddress);

			// Host rating
			int hostRating = GetHostRating(hostConfiguration);

			// Add host
			ListViewItem hostItem = new ListViewItem(new ListViewItem.ListViewSubItem[] {
				new ListViewItem.ListViewSubItem( null , string.Empty ),
				new ListViewItem.ListViewSubItem( null , hostConfiguration.Name ),
				new ListViewItem.ListViewSubItem( null , hostConfiguration.OSCaption),
				new ListViewItem.ListViewSubItem( null , string.Format(CultureInfo.CurrentCulture, "{0:n0} MB", hostConfiguration.AvailableSpaceMB))} ,
					hostRating ) { Tag = session };
			// The last constructor argument is the row's image index, which is the rating. For
			// example, 204800 MB of available space shows as "204,800 MB" under an English
			// culture.
			lvAvailalbleHosts.Items.Add(hostItem);

			// Adjust host header
			hostHeader.AdjustColumnWidths();
		}

		/// <summary>
		/// Get host rating based on the host resources.
		/// </summary>
		/// <param name="hostConfiguration"></param>
		/// <returns></returns>
		private static int GetHostRating(HostConfiguration hostConfiguration)
		{
			// Rating starts at 1 and is multiplied by whole 100 GB units of free space and by half
			// the cores when there are more than 2. For example, 307200 MB gives 3 and 8 cores
			// give 4, so 3 × 4 = 12 is capped to 5. With 50000 MB and 2 cores the result stays 1.
			// A non-null configuration therefore rates 1 to 5; only null gives 0.
			if (hostConfiguration == null) return 0;

			// Init rationg
			int rating = 1;
			// Add rating for available space
			int spaceRating = (int)(hostConfiguration.AvailableSpaceMB / 102400f);
			if (spaceRating > 0) rating *= spaceRating;

			// Add rating for available CPU
			if (hostConfiguration.TotalPhysicalCores > 2)
			{
				rating *= (hostConfiguration.TotalPhysicalCores / 2);
			}

			// Max rating is 5
			if (rating > 5)
			{
				rating = 5;
			}

			return rating;
		}

		/// <summary>
		/// Compares host entity Ids, not addresses, so a host reached once by name and once by IP
		/// is listed only once. Each call asks the engine for the row's configuration again.
		/// </summary>
		private static bool IsSessionItem(ConversionEngine engine, ListViewItem item, ManagedEntity hostConfiguration)
		{
			if (item == null || hostConfiguration == null) return false;
			ProviderSession session = item.Tag as ProviderSession;
			ManagedEntity currentConfiguration;
			if (session == null || (currentConfiguration = engine.GetHostConfiguration(session)) == null) return false;

			return currentConfiguration.Id == hostConfiguration.Id;
		}

		/// <summary>
		/// Returns false when the dialog is not confirmed, leaving user and password as they were.
		/// </summary>
		private bool GetCredentials(string host, ref string user, ref string password)
		{
			// Show Hyper-V credentials dialog
			using (GetHyperVCredentialsDlg dlg = new GetHyperVCredentialsDlg()
			{
				Host = host,
				StartPosition = FormStartPosition.CenterParent
			})
			{
				// Get user and password
				if (dlg.ShowDialog(Wizard) != DialogResult.OK) return false;
				user = dlg.User;
				password = dlg.Password;
				return true;
			}
		}
		#endregion

		#region Event handlers
		/// <summary>
		/// Callers reach this through the Assess button, which OnHostAddressChanged keeps disabled
		/// for empty text.
		/// </summary>
		private void OnAssess(object sender, EventArgs e)
		{
			// do nothig if no host address
			if (cbxHostAddress.Text.Length == 0) return;

			// do nothing if no context
			MigrationContext context = Wizard == null ? null : Wizard.Context;
			if (context == null || context.Engine == null) return;

			// Show wait cursor
			Cursor wc = Wizard.Cursor;

			// Prepare to connect
			string user = null;
			string password = null;
			bool defined = false;
			ProviderSession session = null;
			string hostAddress = cbxHostAddress.Text;
			// The machine name replaces these aliases before connecting, so the name, not the
			// alias, is what AddHost stores in the address list.
			if (hostAddress == "." || string.Equals(hostAddress, "localhost", StringComparison.OrdinalIgnoreCase))
			{
				hostAddress = Environment.MachineName;
			}

			// Create management session
			while (true)
			{
				try
				{
					// Show wait cursir
					Wizard.Cursor = Cursors.WaitCursor;
					// session is still null on every pass that reaches here. The first pass
					// creates it with null credentials, and each pass after an access denial uses
					// the credentials typed in the dialog. The loop ends on success, on a
					// cancelled dialog, or on any other error.
					if (session == null || defined)
					{
						// Create session to update host configuration
						session = context.Engine.CreateSession(Platform.HyperV, hostAddress, user, password);
					}

					// All done
					break;
				}
				catch (UnauthorizedAccessException)
				{
					// Get credentials
					if (!GetCredentials(hostAddress, ref user, ref password)) return;

					// We need to try again with credentials defined by user
					defined = true;
					continue;
				}
				catch
				{
					// Show error message
					ShowMessage(AssemblyResources.Resource.CanNotConnectHyperVHostError, MessageBoxButtons.OK, MessageBoxIcon.Error);

					// Can't connect, done
					return;
				}
				finally
				{
					// Restore the wizard cursor
					Wizard.Cursor = wc;
				}
			}

			Control status = null;
			if (session != null)
			{
				// Show wait cursor
				wc = Wizard.Cursor;
				Wizard.Cursor = Cursors.WaitCursor;
				// The finally block hides the status message and restores the cursor even when
				// AddHost throws; the exception itself still leaves this handler.
				try
				{
					// Show background status
					status = Wizard.ShowBackgroundMessage(Resource.BackgroundStatusCheckingHostConfiguration);

					// Load and add host
					AddHost(hostAddress, session);
				}
				finally
				{
					// Restore the wizard cursor
					Wizard.Cursor = wc;
					if (status != null) Wizard.HideBackgroundMessage(status);
				}
			}
		}

		private void OnHostAddressChanged(object sender, EventArgs e)
		{
			// Update Assess button state
			butAssess.Enabled = cbxHostAddress.Text.Length > 0;
		}

		private void OnSelectedHostChanged(object sender, EventArgs e)
		{
			// Check if wizard has been initialized
			if (Wizard == null || lvAvailalbleHosts == null) return;

			// Enable Next button if we have host selected
			Wizard.SetCanContinue(lvAvailalbleHosts.SelectedIndices.Count > 0, false);
		}
		#endregion

		#region Component initialization
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			lPrompt = new Label();
			lHostAddress = new Label();
			cbxHostAddress = new ComboBox();
			butAssess = new Button();
			lvAvailalbleHosts = new ListView();
			lAvailableHosts = new Label();
			imageList = new ImageList(components);
			SuspendLayout();
			// 
			// lPrompt
			// 
			lPrompt.AutoSize = true;
			lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lPrompt.ForeColor = System.Drawing.SystemColors.HotTrack;
			lPrompt.Location = new System.Drawing.Point(20, 20);
			lPrompt.Name = "lPrompt";
			lPrompt.Size = new System.Drawing.Size(380, 24);
			lPrompt.TabIndex = 0;
			lPrompt.Text = "Select a Hyper-V host for the virtual machine";
			// 
			// lHostAddress
			// 
			lHostAddress.AutoSize = true;
			lHostAddress.Location = new System.Drawing.Point(20, 57);
			lHostAddress.Name = "lHostAddress";
			lHostAddress.Size = new System.Drawing.Size(268, 17);
			lHostAddress.TabIndex = 1;
			lHostAddress.Text = "Target Hyper-V host name or IP address:";
			// 
			// cbxHostAddress
			// 
			cbxHostAddress.FormattingEnabled = true;
			cbxHostAddress.Location = new System.Drawing.Point(23, 78);
			cbxHostAddress.Name = "cbxHostAddress";
			cbxHostAddress.Size = new System.Drawing.Size(402, 24);
			cbxHostAddress.TabIndex = 2;
			// 
			// butAssess
			// 
			butAssess.FlatStyle = FlatStyle.System;
			butAssess.Location = new System.Drawing.Point(447, 74);
			butAssess.Name = "butAssess";
			butAssess.Size = new System.Drawing.Size(83, 32);
			butAssess.TabIndex = 3;
			butAssess.Text = "Assess";
			butAssess.UseVisualStyleBackColor = true;
			// 
			// lvAvailalbleHosts
			// 
			lvAvailalbleHosts.FullRowSelect = true;
			lvAvailalbleHosts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			lvAvailalbleHosts.HideSelection = false;
			lvAvailalbleHosts.Location = new System.Drawing.Point(23, 166);
			lvAvailalbleHosts.Name = "lvAvailalbleHosts";
			lvAvailalbleHosts.Size = new System.Drawing.Size(507, 192);
			lvAvailalbleHosts.TabIndex = 5;
			lvAvailalbleHosts.UseCompatibleStateImageBehavior = false;
			lvAvailalbleHosts.View = View.Details;
			lvAvailalbleHosts.SmallImageList = imageList;
			// 
			// lAvailableHosts
			// 
			lAvailableHosts.Location = new System.Drawing.Point(23, 121);
			lAvailableHosts.Name = "lAvailableHosts";
			lAvailableHosts.Size = new System.Drawing.Size(507, 42);
			lAvailableHosts.TabIndex = 4;
			lAvailableHosts.Text = "Availalble hosts rating (based on avaialble resources and the virtual machine requirements):";
			// 
			// imageList
			// 
			imageList.ColorDepth = ColorDepth.Depth24Bit;
			imageList.ImageSize = new System.Drawing.Size(80, 16);
			imageList.TransparentColor = System.Drawing.Color.Magenta;
			// 
			// SelectHost
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
			AutoScaleMode = AutoScaleMode.Dpi;
			Controls.Add(lvAvailalbleHosts);
			Controls.Add(lAvailableHosts);
			Controls.Add(butAssess);
			Controls.Add(cbxHostAddress);
			Controls.Add(lHostAddress);
			Controls.Add(lPrompt);
			Margin = new Padding(0);
			Name = "SelectHost";
			Size = new System.Drawing.Size(578, 423);
			ResumeLayout(false);
			PerformLayout();
		}
		#endregion
	}
}
