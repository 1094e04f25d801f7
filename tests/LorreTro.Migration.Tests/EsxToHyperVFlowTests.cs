/*
 * Drives the ESX to Hyper-V conversion wizards through their visible controls, the way a user
 * would. Each test opens a wizard over one shared MigrationContext, fills fields and presses Next
 * through helpers that look controls up by name on the page shown. It then checks the context, the
 * collected messages and the disk files that result. A WinForms timer started in the constructor
 * answers every modal dialog once, and message box texts are collected for the asserts. Disk sizes
 * are read back by running qemu-img on the files produced. NoConfiguration wraps a provider in a
 * remoting proxy so that configuration reads come back null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard;
using LorreTro.Migration.EasyConvertor.Wizard.Common;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.VMware;
using Xunit;

namespace LorreTro.Migration.Tests
{
	// The ESX -> Hyper-V wizards driven through the program's window as a user does: the ESX stand-in
	// (stubs/Vim25Api) is the source, the Hyper-V stand-in (stubs/System.Management) on this machine the
	// target. The dialogs the flows open are answered from a UI timer.
	public class EsxToHyperVFlowTests : IClassFixture<EsxDatastoreFixture>, IDisposable
	{
		/// <summary>
		/// Built once per test instance from a port that was free when FreePort ran; SignIn types
		/// it into the address field.
		/// </summary>
		readonly string esx = "http://127.0.0.1:" + FreePort();
		/// <summary>
		/// Six hex characters of a fresh GUID, appended to machine and folder names so that names
		/// made by one run don't clash with those already on the host.
		/// </summary>
		readonly string suffix = "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
		/// <summary>
		/// One context per test instance; the wizard, the asserts and the finally block all read
		/// this same object.
		/// </summary>
		readonly MigrationContext context = new MigrationContext();
		/// <summary>
		/// Texts of the message boxes OnAnswer closed, in the order they appeared, plus an
		/// "unexpected &lt;type&gt;" entry for each dialog it doesn't know.
		/// </summary>
		readonly List<string> messages = new List<string>();
		/// <summary>
		/// Forms already handled: HashSet.Add returns false for a dialog that is still open on a
		/// later tick, so it isn't answered twice.
		/// </summary>
		readonly HashSet<Form> answered = new HashSet<Form>();
		/// <summary>
		/// A WinForms timer ticks on the UI thread, and the message loops of modal dialogs keep
		/// pumping it, so dialogs get answered while a PerformClick is still blocked.
		/// </summary>
		readonly Timer answer = new Timer { Interval = 200 };
		/// <summary>
		/// Set by Open or directly by a test; Dispose frees it only when it was set.
		/// </summary>
		ESXToHyperVSimpleWizard wizard;

		/// <summary>
		/// Taking the fixture makes sure the datastore folder exists and VIM25_DATASTORE is set
		/// before any wizard connects.
		/// </summary>
		public EsxToHyperVFlowTests(EsxDatastoreFixture datastore)
		{
			answer.Tick += OnAnswer;
			answer.Start();
		}

		public void Dispose()
		{
			// The timer goes first so no tick runs against a wizard that is already disposed.
			answer.Dispose();
			if (wizard != null)
				wizard.Dispose();
		}

		/// <summary>
		/// The first password is refused, so the page reports ConvertWizardSelectSourceError once
		/// and stays on step 0. Both machines are then converted, but db01 keeps only its first
		/// disk, so each machine ends with one file: 8192 KB for web01 and 4096 KB for db01.
		/// </summary>
		[Fact]
		public void ConvertsTwoMachinesOneRunningThroughTheMultipleWizard()
		{
			Open(WizardType.MigrateFromESXToHyperVMultiple);
			try
			{
				// This password has a trailing '!' that the source refuses.
				SignIn("Esx-Passw0rd!");
				Assert.Equal(MultipleResource.ConvertWizardSelectSourceError, messages.Single());
				Assert.True(wizard.Definition.Steps[0].Visible);
				SignIn("Esx-Passw0rd");

				foreach (ListViewItem vm in Find<ListView>("lvVMs").Items)
					vm.Checked = true;
				Next();	// web01 runs: the dialog answers "Shut down"

				// Picking each machine in the review box loads it into the page, so the suffix is
				// added to both names and both targets are new on the host.
				for (int i = 0; i < 2; i++)
				{
					Find<ComboBox>("cbxSelectForReview").SelectedIndex = i;
					Find<TextBox>("txtName").Text += suffix;
				}
				Next();

				// Review looks db01 up by its suffixed name rather than by position.
				Review("db01" + suffix);
				// Unchecking the disk whose datastore path ends in db01_1.vmdk leaves db01 with
				// its first disk only.
				Find<ListView>("lvDisks").Items.Cast<ListViewItem>().Single(disk => disk.SubItems[1].Text.EndsWith("db01_1.vmdk")).Checked = false;
				Next();

				SelectHost();
				// Each machine needs a network of its own, so the first one listed is checked for
				// both.
				for (int i = 0; i < 2; i++)
				{
					Find<ComboBox>("cbxSelectForReview").SelectedIndex = i;
					Find<ListView>("lvNetworks").Items[0].Checked = true;
				}
				Next();

				// The first volume offered is taken for temporary files.
				Find<ListView>("lvAvailalbleTempDisks").Items[0].Selected = true;
				Next();
				Find<Button>("butFinish").PerformClick();

				// MessageAfterMigration must hold one success line per machine, web01 before db01.
				Assert.Equal(new[] { "web01", "db01" }.Select(name => string.Format(MultipleResource.ConversionSuccessFormat, name + suffix)), context.MessageAfterMigration);
				// Sizes are virtual sizes in KB, so 8192 is an 8 MB disk.
				Assert.Equal(new ulong[] { 8192 }, Disks("web01", "*.vhdx"));
				Assert.Equal(new ulong[] { 4096 }, Disks("db01", "*.vhdx"));
			}
			finally
			{
				// The dialog shut web01 down, so this block powers it back on. SourceSession is
				// null if sign-in never succeeded, and then there is nothing to restore.
				VMwareProvider source = context.SourceSession == null ? null : context.SourceSession.provider as VMwareProvider;
				if (source != null)
					source.SetGuestState(source.FindGuest(null, "web01"), GuestState.Running);
			}
		}

		/// <summary>
		/// Here both db01 disks are converted into a folder that the browse dialogs create on the
		/// host. They come back sorted as 2048 and 4096 KB, the capacities VMwareTests reads for
		/// db01.
		/// </summary>
		[Fact]
		public void ConvertsOneMachineThroughTheSimpleWizardIntoAFolderMadeOnTheHost()
		{
			Open(WizardType.MigrateFromESXToHyperVSimple);
			SignIn("Esx-Passw0rd");
			Find<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(vm => vm.Text == "db01").Selected = true;
			Next();
			Find<TextBox>("txtName").Text = "db01" + suffix;
			Next();
			SelectHost();

			Find<ListView>("lvNetworks").Items[0].Checked = true;
			Find<Button>("butBrowseVMDiskLocation").PerformClick();	// makes the folder "disks-<suffix>" on the host
			string folder = Find<TextBox>("txtStoreVMDiskPath").Text;
			// The path must end in the name OnAnswer typed into EnterFolderNameDlg.
			Assert.EndsWith("disks" + suffix, folder);
			Next();
			Next();	// the default temporary folder
			Find<Button>("butFinish").PerformClick();

			Assert.Equal(string.Format(MultipleResource.ConversionSuccessFormat, "db01" + suffix), messages.Last());
			// The new machine has to be findable on the target under its suffixed name.
			Assert.NotNull(context.Engine.FindGuest(context.TargetSession, null, "db01" + suffix));
			Assert.Equal(new ulong[] { 2048, 4096 }, Sizes(Directory.GetFiles(folder, "*.vhd")));
		}

		/// <summary>
		/// The context is built by hand with one machine "a" holding a single SCSI disk, and only
		/// the disk page plus an empty page are shown. Unchecking the only disk clears Convert,
		/// shows a message naming 'a' and keeps the page; checking it again lets Next move on.
		/// </summary>
		[Fact]
		public void SelectDrivesKeepsAMachineWithoutDisksOnItsPage()
		{
			GuestHardDiskDrive disk = new GuestHardDiskDrive { Connection = "[datastore1] a/a.vmdk", capacityInKB = 1024 };
			GuestSCSIController scsi = new GuestSCSIController();
			scsi.AddDisk(disk);
			context.TargetVmsConfiguration.Add(new GuestConfiguration("a") { Name = "a", SCSIControllers = new Controller[] { scsi } });
			SelectDrives drives = new SelectDrives();
			wizard = new ESXToHyperVSimpleWizard(new WizardDefinition { Context = context, Steps = new WizardPage[] { drives, new WizardPage() } });
			wizard.Show();

			Find<ListView>("lvDisks").Items[0].Checked = false;
			Next();
			Assert.False(disk.Convert);
			Assert.True(drives.Visible);
			// The message names the machine in single quotes.
			Assert.Contains("'a'", messages.Single());

			Find<ListView>("lvDisks").Items[0].Checked = true;
			Next();
			Assert.False(drives.Visible);
		}

		/// <summary>
		/// The conversion callback throws for every job, so ConvertFromWizard returns false with
		/// result false. With one configured machine, exactly one message is expected, and it
		/// carries the exception's text.
		/// </summary>
		[Fact]
		public void AFailedMachineKeepsTheWizardOpen()
		{
			context.TargetVmsConfiguration.Add(new GuestConfiguration("a") { Name = "a" });
			Open(WizardType.MigrateFromESXToHyperVMultiple);
			object result;
			Assert.False(Converter.ConvertFromWizard(wizard, (job, i) => { throw new InvalidOperationException("disk lost"); }, out result));
			Assert.Equal(false, result);
			Assert.Contains("disk lost", context.MessageAfterMigration.Single());
		}

		// The ESX stand-in serves its datastore on the port of the address entered.
		static int FreePort()
		{
			// Binding to port 0 lets the OS pick a free port; stopping the listener releases it
			// for the source to bind.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// WizardFactory builds the pages for the wizard type over the shared context; Show makes
		/// the first page visible so Find can reach its controls.
		/// </summary>
		void Open(WizardType type)
		{
			wizard = new ESXToHyperVSimpleWizard(WizardFactory.GetWizardDefinition(type, context));
			wizard.Show();
		}

		/// <summary>
		/// Fills in the source address and credentials and presses Next; the callers check whether
		/// the page moved on.
		/// </summary>
		void SignIn(string password)
		{
			Find<TextBox>("txtAddress").Text = esx;
			Find<TextBox>("txtUserName").Text = "root";
			Find<TextBox>("txtPassword").Text = password;
			Next();
		}

		/// <summary>
		/// Assess fills the host list from the address typed in; the first host found is selected
		/// before Next.
		/// </summary>
		void SelectHost()
		{
			Find<ComboBox>("cbxHostAddress").Text = "localhost";
			Find<Button>("butAssess").PerformClick();
			Find<ListView>("lvAvailalbleHosts").Items[0].Selected = true;
			Next();
		}

		void Review(string name)
		{
			ComboBox review = Find<ComboBox>("cbxSelectForReview");
			// IndexOf gives -1 when the name is missing, which clears the selection instead of
			// throwing.
			review.SelectedIndex = review.Items.Cast<string>().ToList().IndexOf(name);
		}

		void Next()
		{
			// PerformClick runs the click handlers synchronously, so any modal dialog they open
			// blocks here until OnAnswer closes it.
			Find<Button>("butNext").PerformClick();
		}

		// The control of that name on the page shown.
		T Find<T>(string name) where T : Control
		{
			// Controls.Find searches every nested control, including pages that are not shown and
			// reuse the same names, so the first visible match is taken; First throws when none is
			// visible.
			return (T)wizard.Controls.Find(name, true).First(control => control.Visible);
		}

		// Virtual sizes (KB) of the disk files in the new machine's folder on the host.
		ulong[] Disks(string vm, string pattern)
		{
			// Single throws when the wizard made no configuration with the suffixed name, or more
			// than one.
			GuestConfiguration config = context.TargetVmsConfiguration.Single(c => c.Name == vm + suffix);
			Assert.NotNull(context.Engine.FindGuest(context.TargetSession, null, config.Name));
			// Backslashes in Location become forward slashes so the path opens on the Unix file
			// system these tests run on (they use sh and /proc).
			return Sizes(Directory.GetFiles(config.Location.Replace('\\', '/'), pattern));
		}

		static ulong[] Sizes(string[] files)
		{
			// qemu-img's JSON holds the size in bytes after "virtual-size":, up to the next comma.
			// It is divided by 1024 and sorted so file order doesn't matter; for example, 8388608
			// gives 8192.
			return files.Select(file => EsxDatastoreFixture.Run("qemu-img", "info --output=json " + file))
				.Select(json => ulong.Parse(json.Split(new[] { "\"virtual-size\":" }, StringSplitOptions.None)[1].Split(',')[0].Trim()) / 1024)
				.OrderBy(size => size).ToArray();
		}

		// Answers each dialog once, as the user would: message boxes are read and closed, running
		// machines shut down, and the host folder browser makes a folder and takes it.
		void OnAnswer(object sender, EventArgs e)
		{
			// Only modal, visible forms not answered before are taken. ToList copies them first so
			// the open-forms list can't change while it is walked.
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && answered.Add(f)).ToList())
			{
				// A form with a private msgbox_text field is treated as a message box; its text is
				// recorded before it is closed.
				FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					messages.Add((string)text.GetValue(form));
					// BeginInvoke posts the close to the form's own loop instead of closing it
					// from inside the tick.
					form.BeginInvoke((Action)form.Close);
				}
				else if (form is ShutdownOrConnectVCenterDlg)
					Click(form, "butShutdown");
				else if (form is EnterFolderNameDlg)
				{
					form.Controls.Find("txtFolder", true)[0].Text = "disks" + suffix;
					Click(form, "butOK");
				}
				else if (form is SelectFileDlg)
					form.BeginInvoke((Action)(() =>
					{
						TreeView folders = (TreeView)form.Controls.Find("tvFolders", true)[0];
						folders.SelectedNode = folders.Nodes[0];
						((Button)form.Controls.Find("butNewFolder", true)[0]).PerformClick();
						((Button)form.Controls.Find("butOK", true)[0]).PerformClick();
					}));
				else if (!(form is BackgroundHyperVMultipleActionDlg))
				{
					// Any other dialog is recorded and closed, so the test fails on its message
					// asserts instead of hanging.
					messages.Add("unexpected " + form.GetType().Name);
					form.BeginInvoke((Action)form.Close);
				}
			}
		}

		static void Click(Form form, string button)
		{
			// Posts the press so it runs once the dialog's own message loop has control.
			form.BeginInvoke((Action)((Button)form.Controls.Find(button, true)[0]).PerformClick);
		}

		// A source larger than the page allows (1-4 processors, at most 32768 MB) shows at the maximum;
		// the processors and memory set on the page go to the new machine.
		[Fact]
		public void TheSimpleWizardTakesProcessorsAndMemoryFromItsPage()
		{
			Open(WizardType.MigrateFromESXToHyperVSimple);
			SignIn("Esx-Passw0rd");
			ListViewItem db01 = Find<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(vm => vm.Text == "db01");
			db01.Selected = true;
			// The item's Tag holds the ManagedEntity. Its configuration is raised to 8 processors
			// and 65536 MB and stored back in the entity's properties, where the next page finds
			// it.
			ManagedEntity vm = (ManagedEntity)db01.Tag;
			GuestConfiguration source = context.Engine.GetGuestConfiguration(context.SourceSession, vm.Id);
			source.CPU.LogicalProcessors = 8;
			source.Memory = 65536;
			vm.Properties["GuestConfiguration"] = source;
			Next();

			// The page shows its maxima, 4 and 32768, in place of 8 and 65536.
			Assert.Equal(4, Find<NumericUpDown>("nupProcessors").Value);
			Assert.Equal(32768, Find<NumericUpDown>("nupMemory").Value);
			Find<NumericUpDown>("nupProcessors").Value = 2;
			Find<NumericUpDown>("nupMemory").Value = 1024;
			// After Next, the target configuration carries the values set on the page, 2 and 1024.
			Next();
			Assert.Equal(2, context.TargetVmConfiguration.CPU.LogicalProcessors);
			Assert.Equal(1024, context.TargetVmConfiguration.Memory);
		}

		[Fact]
		public void AMachineWithMoreProcessorsAndMemoryThanThePageOffersIsReviewedAtItsLimits()
		{
			Open(WizardType.MigrateFromESXToHyperVMultiple);
			SignIn("Esx-Passw0rd");
			foreach (ListViewItem vm in Find<ListView>("lvVMs").Items)
				vm.Checked = true;
			Next();

			// The second configuration is raised after the page was filled. Selecting it in the
			// review box loads it, shows the clamped values and writes them back, as the last two
			// asserts check.
			GuestConfiguration second = context.TargetVmsConfiguration[1];
			second.CPU.LogicalProcessors = 8;
			second.Memory = 65536;
			Find<ComboBox>("cbxSelectForReview").SelectedIndex = 1;
			Assert.Equal(4, Find<NumericUpDown>("nupProcessors").Value);
			Assert.Equal(32768, Find<NumericUpDown>("nupMemory").Value);
			Assert.Equal(4, second.CPU.LogicalProcessors);
			Assert.Equal(32768, second.Memory);
		}

		[Fact]
		public void AVolumeWhereTheTemporaryFolderCantBeMadeIsReportedAndKeepsNextOff()
		{
			// The temporary path page is shown alone, followed by an empty page.
			wizard = new ESXToHyperVSimpleWizard(new WizardDefinition { Context = context,
				Steps = new WizardPage[] { new EasyConvertor.Wizard.MigrateFromESXToHyperVMultiple.SelectTempPath(), new WizardPage() } });
			wizard.Show();

			// /proc takes no new folder, not even from root.
			Find<ListView>("lvAvailalbleTempDisks").Items.Add(new ListViewItem("/proc") { Tag = "/proc/lorretro" }).Selected = true;
			// Selecting the /proc item makes the page try to create the folder in its Tag; the
			// failure gives one message and leaves Next disabled.
			Assert.Single(messages);
			Assert.False(Find<Button>("butNext").Enabled);
		}

		[Fact]
		public void AMachineWithoutAConfigurationKeepsTheConfigurationPageFromGoingOn()
		{
			Open(WizardType.MigrateFromESXToHyperVMultiple);
			SignIn("Esx-Passw0rd");
			Find<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(vm => vm.Text == "db01").Checked = true;
			// The provider is swapped after db01 is checked, so the configuration read on Next
			// returns null; no target configuration is made and Next stays off.
			context.SourceSession.provider = NoConfiguration.For(context.SourceSession.provider);
			Next();

			Assert.Empty(context.TargetVmsConfiguration);
			Assert.False(Find<Button>("butNext").Enabled);
		}
	}

	// A source that gives no machine's configuration, as a host that fails to read it.
	sealed class NoConfiguration : RealProxy
	{
		/// <summary>
		/// Every call other than GetGuestConfiguration is passed on to this provider.
		/// </summary>
		readonly IPlatformProvider provider;

		/// <summary>
		/// Passing the interface type makes the transparent proxy implement IPlatformProvider.
		/// </summary>
		NoConfiguration(IPlatformProvider provider) : base(typeof(IPlatformProvider))
		{
			this.provider = provider;
		}

		public static IPlatformProvider For(IPlatformProvider provider)
		{
			return (IPlatformProvider)new NoConfiguration(provider).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage)message;
			// GetGuestConfiguration returns null without reaching the provider; any other call
			// runs on the wrapped provider by reflection with the same arguments.
			object result = call.MethodName == "GetGuestConfiguration" ? null : call.MethodBase.Invoke(provider, call.Args);
			return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
		}
	}
}
