using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Amazon.EC2;
using Amazon.EC2.Model;
using System.Configuration;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using LorreTro.Migration.Aws;
using LorreTro.Migration.EasyConvertor;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard;
using LorreTro.Migration.ManagementModelV2;
using Xunit;

namespace LorreTro.Migration.Tests
{
	/// <summary>
	/// One wizard window driven as a user would: text typed into the current page, Next and Finish
	/// pressed, the modal windows answered (a running source machine is shut down) and the text of
	/// every message box kept.
	/// </summary>
	sealed class WizardRun : IDisposable
	{
		/// <summary>
		/// Handed to the wizard definition, so tests can read the sessions and machine
		/// configurations the pages fill in.
		/// </summary>
		public readonly MigrationContext Context = new MigrationContext();
		public readonly V2VWizard Wizard;
		/// <summary>
		/// Filled in the order the boxes appear; tests use the last entry as the conversion result
		/// and join all entries into failure texts.
		/// </summary>
		public readonly List<string> Messages = new List<string>();
		/// <summary>
		/// The modal loop of a dialog opened inside PerformClick still dispatches this WinForms
		/// timer's ticks, so such dialogs get answered even while the click has not returned.
		/// </summary>
		readonly Timer timer = new Timer { Interval = 100 };

		public WizardRun(WizardType type)
		{
			Wizard = new V2VWizard(WizardFactory.GetWizardDefinition(type, Context));
			// Show returns at once, unlike ShowDialog, so the test thread goes on driving the
			// pages.
			Wizard.Show();
			timer.Tick += AnswerDialogs;
			timer.Start();
		}

		public WizardPage Page
		{
			// currentStep is a private field found on the wizard or one of its base types.
			get { return (WizardPage)Field(Wizard, "currentStep"); }
		}

		public T Control<T>(string name)
		{
			// Adds the collected message texts to the error, so a failing lookup shows why the
			// expected page was not reached, for example an error box that kept the wizard on an
			// earlier page.
			try { return (T)Field(Page, name); } catch (MissingFieldException e) { throw new Exception(string.Join(" | ", Messages), e); }
		}

		public WizardRun Type(string textBox, string text)
		{
			Control<TextBox>(textBox).Text = text;
			// Returning the run lets calls chain, as in Type(...).Type(...).Next().
			return this;
		}

		/// <summary>
		/// Types into an editable combo key by key (Mono raises no TextChanged when a bound combo's
		/// text is set at once to its selected item).
		/// </summary>
		public void Enter(string comboBox, string text)
		{
			// Entering "ab" sets the text to "a" and then to "ab", which gives one change per
			// character.
			for (int i = 1; i <= text.Length; i++)
				Control<ComboBox>(comboBox).Text = text.Substring(0, i);
		}

		public void Next()
		{
			Press("butNext");
		}

		public void Finish()
		{
			Press("butFinish");
		}

		/// <summary>
		/// Ticks every item of the page's list; with a review combo, for every machine in it.
		/// </summary>
		public void CheckAll(string listView, string reviewCombo = null)
		{
			ComboBox review = reviewCombo == null ? null : Control<ComboBox>(reviewCombo);
			// Without a review combo there is one pass; with a combo of two machines there are two
			// passes, selecting index 0 and then 1. The list is looked up again on each pass.
			for (int i = 0; i < (review == null ? 1 : review.Items.Count); i++)
			{
				if (review != null)
					review.SelectedIndex = i;
				foreach (ListViewItem item in Control<ListView>(listView).Items)
					item.Checked = true;
			}
		}

		void Press(string button)
		{
			Button b = (Button)Field(Wizard, button);
			// PerformClick does nothing on a disabled button, so this assert turns a silent no-op
			// into a failure that names the page and the messages.
			Assert.True(b.Enabled, button + " is off on " + Page.GetType().Name + ": " + string.Join(" | ", Messages));
			b.PerformClick();
		}

		void AnswerDialogs(object sender, EventArgs e)
		{
			// A snapshot is taken because closing a form changes Application.OpenForms during the
			// loop.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			{
				if (form is ShutdownOrConnectVCenterDlg)
				{
					((Button)form.Controls["butShutdown"]).PerformClick();
				}
				else if (form.GetType().Name == "MessageBoxForm")
				{
					// The text comes from the private msgbox_text field of the form, which is
					// matched by its type name.
					Messages.Add((string)Field(form, "msgbox_text"));
					form.Close();
				}
			}
		}

		static object Field(object target, string name)
		{
			// GetField with NonPublic does not return private fields declared on base classes, so
			// each base type is searched in turn.
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (field != null)
					return field.GetValue(target);
			}
			// Control catches this and adds the messages to it.
			throw new MissingFieldException(target.GetType().Name, name);
		}

		public void Dispose()
		{
			// The timer goes first, so no tick can reach a disposed wizard.
			timer.Dispose();
			Wizard.Dispose();
		}
	}

	public class CloudFlowTests : IClassFixture<MotoServer>, IClassFixture<EsxDatastoreFixture>, IClassFixture<AzuriteFixture>, IDisposable
	{
		const string EsxHost = "http://127.0.0.1:28902";
		const string Key = "AKIDTEST";
		const string Secret = "secret";
		const string Bucket = "migration";

		const string Container = "cloudflow";
		// The storage account key of stubs/Azure/azure-state.json (Azurite's development account).
		const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

		public CloudFlowTests(MotoServer moto, EsxDatastoreFixture datastore, AzuriteFixture azurite)
		{
			var provider = new AmazonProvider();
			provider.Authenticate("USEast1", Key, Secret);
			// xUnit builds a new instance for every test, so the bucket is created only when the
			// listing lacks it.
			if (!((List<string>)provider.GetPropertyValue(PlatformProperties.Buckets)).Contains(Bucket))
				provider.CreateBucket(Bucket);
		}

		/// <summary>
		/// The stand-ins live in the test process: a source machine shut down by a flow runs again,
		/// </summary>
		public void Dispose()
		{
			using (var esx = new VMware.VMwareProvider())
			{
				esx.Authenticate(EsxHost, "root", "Esx-Passw0rd");
				esx.SetGuestState(esx.FindGuest(null, "web01"), GuestState.Running);
			}
			// The Hyper-V source is reached through an engine session on localhost, and the using
			// block disposes of it.
			using (var session = ConversionEngine.GetInstance().CreateSession(Platform.HyperV, "localhost", null, null))
				session.provider.SetGuestState(session.provider.FindGuest(null, "web01"), GuestState.Running);
			// and the machines and network interfaces made in Azure go.
			foreach (object group in AzureGroups())
			{
				((List<Microsoft.Azure.Management.Compute.Models.VirtualMachine>)Member(group, "VirtualMachines")).RemoveAll(vm => vm.Name.StartsWith("esx-") || vm.Name.StartsWith("hv-"));
				((List<Microsoft.Azure.Management.Network.Models.NetworkInterface>)Member(group, "NetworkInterfaces")).RemoveAll(nic => nic.Name.StartsWith("esx-") || nic.Name.StartsWith("hv-"));
			}
		}

		/// <summary>
		/// Counts instances in the running state across all reservations; tests compare counts
		/// before and after, so instances left by earlier tests do not matter.
		/// </summary>
		static List<Instance> RunningInstances()
		{
			using (var ec2 = new AmazonEC2Client(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
				return ec2.DescribeInstances(new DescribeInstancesRequest()).Reservations.SelectMany(r => r.Instances)
					.Where(i => i.State.Name.Value == "running").ToList();
		}

		static void SignInToAws(WizardRun run)
		{
			// An empty secret is refused and the page stays.
			run.Type("txtAccessKey", Key).Next();
			// A Next with only the access key must show the access error and create no target
			// session.
			Assert.Contains(MultipleResource.ConvertWizardAmazonAccessError, run.Messages);
			Assert.Null(run.Context.TargetSession);
			run.Type("txtSecretKey", Secret).Next();
		}

		/// <summary>
		/// Ticks every disk of every machine, takes the first temporary disk, and goes on to
		/// Finish.
		/// </summary>
		static void FinishOnTempFolder(WizardRun run)
		{
			run.CheckAll("lvDisks", "cbxSelectForReview");
			run.Next();
			run.Control<ListView>("lvAvailalbleTempDisks").Items[0].Selected = true;
			run.Next();
			run.Finish();
		}

		static void AssertConverted(WizardRun run, params string[] names)
		{
			// Each name must appear in the last message box as formatted by
			// ConversionSuccessFormat; on failure that message is shown.
			foreach (string name in names)
				Assert.True(run.Messages.Last().Contains(string.Format(MultipleResource.ConversionSuccessFormat, name)), run.Messages.Last());
		}

		[Fact]
		public void EsxToAwsImportsAndRunsEveryMachine()
		{
			int before = RunningInstances().Count;
			using (var run = new WizardRun(WizardType.MigrateFromESXToAws))
			{
				run.Type("txtAddress", EsxHost).Type("txtUserName", "root").Type("txtPassword", "Esx-Passw0rd").Next();
				run.CheckAll("lvVMs");
				run.Next();
				SignInToAws(run);
				run.Next();
				FinishOnTempFolder(run);

				AssertConverted(run, "web01", "db01");
				// Two more running instances, one each for web01 and db01.
				Assert.Equal(before + 2, RunningInstances().Count);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void HyperVToAwsImportsTheMachineFromASnapshotOrShutDown(bool snapshot)
		{
			int before = RunningInstances().Count;
			using (var run = new WizardRun(WizardType.MigrateFromHyperVToAws))
			{
				run.Type("txtAddress", "localhost").Next();
				Assert.Equal("localhost", run.Context.ESXSourceHost);
				run.Control<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(item => item.Text == "web01").Checked = true;
				run.Next();
				run.Control<RadioButton>(snapshot ? "rbSnapshot" : "rbShutdown").Checked = true;
				run.Next();
				SignInToAws(run);
				run.Next();
				FinishOnTempFolder(run);

				AssertConverted(run, "web01");
				Assert.Equal(before + 1, RunningInstances().Count);
				// Exported from a snapshot, the source keeps its state; else it was shut down.
				GuestConfiguration source = run.Context.TargetVmsConfiguration[0];
				// With a snapshot, the source keeps the state it had when it was read; otherwise
				// it must now be Off.
				Assert.Equal(snapshot ? source.State : GuestState.Off, run.Context.Engine.GetGuestConfiguration(run.Context.SourceSession, source.Id).State);
			}
		}
	
		/// <summary>
		/// Azure sign-in (a wrong secret first), the one subscription, resource group and storage
		/// account, then per machine its new name (prefix + source name), a container and a new
		/// network interface.
		/// </summary>
		static void ConfigureAzure(WizardRun run, string prefix)
		{
			// The wrong secret keeps the connection page and leaves TargetSession null.
			run.Type("txtTenant", AzuriteFixture.Tenant).Type("txtClientId", AzuriteFixture.ClientId).Type("txtSecret", "wrong").Next();
			Assert.IsType<EasyConvertor.Wizard.Azure.AzureConnection>(run.Page);
			Assert.Null(run.Context.TargetSession);
			run.Type("txtSecret", AzuriteFixture.Secret).Next();
			run.Next();
			run.Next();
			ComboBox review = run.Control<ComboBox>("_comboBoxSelectForReview");
			// Each pass selects one machine and fills its name, container and network interface
			// for that selection.
			for (int i = 0; i < review.Items.Count; i++)
			{
				review.SelectedIndex = i;
				run.Control<TextBox>("_textBoxName").Text = prefix + review.Text;
				// Enter is used so that TextChanged fires; it is skipped when the container is
				// already shown.
				if (run.Control<ComboBox>("_comboBoxStorageContainer").Text != Container)
					run.Enter("_comboBoxStorageContainer", Container);
				// With prefix "esx-" and machine web01 the interface is named "esx-web01-nic".
				run.Enter("_comboBoxNICs", prefix + review.Text + "-nic");
			}
			run.Next();
			run.CheckAll("lvDisks", "cbxSelectForReview");
			run.Next();
		}

		/// <summary>
		/// Each machine's disks are page blobs in Azurite, and the Azure stand-in holds it by its new name.
		/// </summary>
		static void AssertInAzure(string prefix, params string[] names)
		{
			// The blob endpoint comes from the AzureBlobUriTemplate setting after environment
			// variables are expanded, formatted with the account name.
			var blobs = new CloudBlobClient(new Uri(string.Format(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AzureBlobUriTemplate"]), "devstoreaccount1")),
				new StorageCredentials("devstoreaccount1", AzureKey)).GetContainerReference(Container).ListBlobs().OfType<CloudPageBlob>().Select(blob => blob.Name).ToList();
			var machines = AzureGroups().SelectMany(g => (IEnumerable<Microsoft.Azure.Management.Compute.Models.VirtualMachine>)Member(g, "VirtualMachines")).Select(vm => vm.Name).ToList();
			foreach (string name in names)
			{
				// A blob only has to contain the source machine's name in its name.
				Assert.Contains(blobs, blob => blob.Contains(name));
				Assert.Contains(prefix + name, machines);
			}
		}

		/// <summary>
		/// The resource groups of the Azure stand-in's state (none before it is loaded).
		/// </summary>
		static IEnumerable<object> AzureGroups()
		{
			// Looked up by name across the loaded assemblies; when none holds it, the result is
			// empty instead of an error.
			Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("LorreTro.Stubs.Azure.AzureState")).FirstOrDefault(t => t != null);
			return type == null ? new object[0] : ((IEnumerable<object>)Member(type.GetProperty("Current").GetValue(null), "Subscriptions"))
				.SelectMany(s => (IEnumerable<object>)Member(s, "ResourceGroups"));
		}

		static object Member(object target, string name)
		{
			// GetField(name) finds only public instance fields.
			return target.GetType().GetField(name).GetValue(target);
		}

		[Fact]
		public void EsxToAzureUploadsTheDisksAndBuildsAMachineOnThem()
		{
			using (var run = new WizardRun(WizardType.MigrateFromESXToAzure))
			{
				run.Type("txtAddress", EsxHost).Type("txtUserName", "root").Type("txtPassword", "Esx-Passw0rd").Next();
				run.CheckAll("lvVMs");
				run.Next();
				ConfigureAzure(run, "esx-");
				run.Control<ListView>("lvAvailalbleTempDisks").Items[0].Selected = true;
				run.Next();
				run.Finish();

				// Success messages name the machines by their new, prefixed names.
				AssertConverted(run, "esx-web01", "esx-db01");
				AssertInAzure("esx-", "web01", "db01");
			}
		}

		[Fact]
		public void HyperVToAzureUploadsASnapshotOfTheMachine()
		{
			using (var run = new WizardRun(WizardType.MigrateFromHyperVToAzure))
			{
				run.Type("txtAddress", "localhost").Next();
				run.Control<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(item => item.Text == "web01").Checked = true;
				run.Next();
				run.Next();
				ConfigureAzure(run, "hv-");
				run.Finish();

				AssertConverted(run, "hv-web01");
				AssertInAzure("hv-", "web01");
				// No radio button is set on the source-state page, and the machine still ends up
				// marked for a snapshot.
				Assert.True(run.Context.TargetVmsConfiguration[0].MakeSnapshot);
			}
		}

		/// <summary>
		/// Hyper-V -> AWS with both machines: on the Amazon page each keeps the subnet shown for it and
		/// the adapters shown checked, and the first its adapters through the summary and back.
		/// </summary>
		[Fact]
		public void AwsConfigurationKeepsEachMachinesChoicesThroughTheSummaryAndBack()
		{
			using (var run = new WizardRun(WizardType.MigrateFromHyperVToAws))
			{
				run.Type("txtAddress", "localhost").Next();
				foreach (ListViewItem item in run.Control<ListView>("lvVMs").Items)
					item.Checked = item.Text == "web01" || item.Text == "db01";
				run.Next();
				run.Control<RadioButton>("rbSnapshot").Checked = true;
				run.Next();
				SignInToAws(run);
				List<GuestConfiguration> machines = run.Context.TargetVmsConfiguration;
				ComboBox subnets = run.Control<ComboBox>("comboBoxSubnets");
				CheckBox adapters = run.Control<CheckBox>("checkBoxUseNetworkAdapters");
				ListView rows = run.Control<ListView>("lvNetworks");
				// Checking a row, then unticking and ticking the box again, must leave machine 0
				// with as many adapters as there are checked rows.
				adapters.Checked = true;
				rows.Items[0].Checked = true;
				adapters.Checked = false;
				adapters.Checked = true;
				Assert.Equal(rows.CheckedItems.Count, machines[0].AwsNetworkAdapters == null ? 0 : machines[0].AwsNetworkAdapters.Length);
				rows.Items[0].Checked = true;
				// Selecting the second machine shows its subnet, which must equal the one held in
				// its configuration.
				run.Control<ComboBox>("cbxSelectForReview").SelectedIndex = 1;
				Assert.Equal(subnets.Text, machines[1].EC2Subnet);
				run.Control<ComboBox>("cbxSelectForReview").SelectedIndex = 0;

				run.Next();
				run.CheckAll("lvDisks", "cbxSelectForReview");
				run.Next();
				run.Control<ListView>("lvAvailalbleTempDisks").Items[0].Selected = true;
				run.Next();
				// Three Previous clicks step back from the summary to the Amazon page, where the
				// box and machine 0's single adapter must still be set.
				for (int i = 0; i < 3; i++)
					((Button)run.Wizard.Controls.Find("butPrevious", true)[0]).PerformClick();
				Assert.True(adapters.Checked);
				Assert.Single(machines[0].AwsNetworkAdapters);
			}
		}

		[Fact]
		public void AMachineWithoutAConfigurationKeepsTheAzureResourcesPageFromGoingOn()
		{
			using (var run = new WizardRun(WizardType.MigrateFromESXToAzure))
			{
				run.Type("txtAddress", EsxHost).Type("txtUserName", "root").Type("txtPassword", "Esx-Passw0rd").Next();
				run.Control<ListView>("lvVMs").Items.Cast<ListViewItem>().Single(item => item.Text == "db01").Checked = true;
				run.Next();
				run.Type("txtTenant", AzuriteFixture.Tenant).Type("txtClientId", AzuriteFixture.ClientId).Type("txtSecret", AzuriteFixture.Secret).Next();
				run.Next();
				// The provider is swapped after sign-in and before Next loads the resources page;
				// the page must then stay, with no configurations and Next disabled.
				run.Context.SourceSession.provider = NoConfiguration.For(run.Context.SourceSession.provider);
				run.Next();

				Assert.IsType<EasyConvertor.Wizard.Azure.AzureResources>(run.Page);
				Assert.Empty(run.Context.TargetVmsConfiguration);
				Assert.False(run.Wizard.Controls.Find("butNext", true)[0].Enabled);
			}
		}
}
}
