/*
 * Tests for the wizard's Windows Forms behaviour. Each test builds a real form, shows it and pumps
 * its message queue with Application.DoEvents so that click handlers and timers run before the
 * assertions. Together they check four things: choosing a platform replaces the wizard's steps;
 * clicking the banner passes its link to the system opener; the background action dialog returns
 * OK, No or Cancel; and the side panel tracks the current step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.Wizard;
using LorreTro.Migration.EasyConvertor.Wizard.Common;
using Xunit;

namespace LorreTro.Migration.Tests
{
	public class WizardFrameTests
	{
		/// <summary>
		/// Searches the whole control tree for the first control with this name and expects it to
		/// be a Button. DoEvents then runs the messages the click queued, so callers can assert
		/// straight afterwards.
		/// </summary>
		static void Click(Form form, string name)
		{
			((Button)form.Controls.Find(name, true)[0]).PerformClick();
			Application.DoEvents();
		}

		[Fact]
		public void FirstWindowSwitchesToTheChosenFlowAndBack()
		{
			using (ESXToHyperVSimpleWizard wizard = Program.CreateWizard())
			{
				wizard.Show();
				MigrationContext context = wizard.Context;
				SelectPlatform platform = (SelectPlatform)wizard.Definition.Steps[0];
				Assert.NotNull(context.Engine);
				// Before any choice is made, the definition holds only the platform step.
				Assert.Single(wizard.Definition.Steps);

				platform.Selected = WizardType.MigrateFromESXToAws;
				Click(wizard, "butNext");
				WizardPage[] steps = wizard.Definition.Steps;
				Assert.Same(platform, steps[0]);
				Assert.IsType<EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple.AmazonCredentials>(steps[3]);
				Assert.True(steps[1].Visible);
				Assert.Same(context, wizard.Context);

				Click(wizard, "butPrevious");
				Assert.True(platform.Visible);

				// A second choice replaces the first flow's pages.
				platform.Selected = WizardType.MigrateFromHyperVToAzure;
				Click(wizard, "butNext");
				Assert.IsType<EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple.SelectSource>(wizard.Definition.Steps[1]);
				Assert.IsType<EasyConvertor.Wizard.Azure.AzureSummary>(wizard.Definition.Steps[9]);
				Assert.True(wizard.Definition.Steps[1].Visible);
				Assert.True(steps[1].IsDisposed);
			}
		}

		[Fact]
		public void BannerClickHandsTheShownBannersLinkToTheOpener()
		{
			// Builds a temporary directory holding a fake xdg-open script that appends its first
			// argument to a log file. The directory is put at the front of PATH, so a lookup by
			// name finds the script first; the finally block restores PATH and deletes the
			// directory.
			string bin = Path.Combine(Path.GetTempPath(), "opener-" + Guid.NewGuid().ToString("N"));
			string log = Path.Combine(bin, "log");
			Directory.CreateDirectory(bin);
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + log + "'\n");
			Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				using (ESXToHyperVSimpleWizard wizard = Program.CreateWizard())
				{
					wizard.Show();
					// OnClick is protected, so reflection is used to raise the PictureBox's Click
					// without a real mouse event.
					MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
					string[] links = { "/cloud-manager-overview/", "/cloud-security-overview/" };
					System.Drawing.Image banner = null;
					for (int shown = 0; shown < links.Length; shown++)
					{
						// The banner timer shows the next banner.
						for (int n = 0; shown > 0 && n < 300 && wizard.pb.Image == banner; n++)
						{
							Thread.Sleep(50);
							Application.DoEvents();
						}
						banner = wizard.pb.Image;
						onClick.Invoke(wizard.pb, new object[] { EventArgs.Empty });
						// Polls for up to 100 × 50 ms = 5 s until the log has more than `shown`
						// lines, meaning this click's line has been written; the log is written in
						// click order.
						for (int n = 0; n < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length <= shown); n++)
							Thread.Sleep(50);
						Assert.EndsWith(links[shown], File.ReadAllLines(log)[shown]);
						Assert.True(wizard.Visible);
					}
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				Directory.Delete(bin, true);
			}
		}

		/// <summary>
		/// Opens the dialog modally. The timer's first tick, 200 ms later, fires inside
		/// ShowDialog's message loop; it stops the timer, so whileRunning runs once while the
		/// action is going. Errors is read after the dialog closes.
		/// </summary>
		static DialogResult Run(HyperVMultipleActionDelegate action, object context, Action<BackgroundHyperVMultipleActionDlg> whileRunning, out string errors)
		{
			using (BackgroundHyperVMultipleActionDlg dlg = new BackgroundHyperVMultipleActionDlg())
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
			{
				dlg.SetAction(action, context, 3, "working");
				timer.Tick += (s, e) => { timer.Stop(); whileRunning(dlg); };
				timer.Start();
				DialogResult result = dlg.ShowDialog();
				errors = dlg.Errors;
				return result;
			}
		}

		[Fact]
		public void BackgroundActionGivesOkNoOrCancel()
		{
			string errors;
			Action<BackgroundHyperVMultipleActionDlg> nothing = dlg => { };

			// The action receives the context and the 3 given to SetAction; returning true gives
			// OK. Returning false gives No, and so does throwing, whose message ends up in Errors.
			Assert.Equal(DialogResult.OK, Run((c, i) => i == 3 && "ctx".Equals(c), "ctx", nothing, out errors));
			Assert.Equal(DialogResult.No, Run((c, i) => false, null, nothing, out errors));
			Assert.Equal(DialogResult.No, Run((c, i) => { throw new InvalidOperationException("host refused"); }, null, nothing, out errors));
			Assert.Equal("host refused", errors);

			// Cancel reaches the action through its tracker; the action then ends.
			ConverterContext tracker = new ConverterContext { CanCancel = true };
			// Reports progress through the tracker's worker, then polls for up to 250 × 20 ms = 5
			// s for the cancel request. The result is Cancel even though the action returns false.
			HyperVMultipleActionDelegate waitForCancel = (c, i) =>
			{
				tracker.Worker.ReportProgress(10, "step");
				for (int n = 0; n < 250 && !tracker.BackgroundJob.WasCancelRequested; n++)
					Thread.Sleep(20);
				return false;
			};
			Assert.Equal(DialogResult.Cancel, Run(waitForCancel, tracker, dlg => ((Button)dlg.Controls.Find("butCancel", true)[0]).PerformClick(), out errors));
		}

		[Fact]
		public void SidePanelHighlightsEachStepAfterAPlatformStepThatIsNotFirst()
		{
			// The platform step, named by its resource header, is second, so the intro before it
			// gets no side panel.
			WizardPage[] steps = { new WizardPage { StepName = "Intro" }, new WizardPage { StepName = EasyConvertor.AssemblyResources.MultipleResource.ConvertWizardSelectePlatformHeader },
				new WizardPage { StepName = "Source" }, new WizardPage { StepName = "Summary" } };
			using (V2VWizard wizard = new V2VWizard(new WizardDefinition { Steps = steps }))
			{
				wizard.Show();
				for (int step = 1; step < steps.Length; step++)
				{
					Click(wizard, "butNext");
					Assert.True(steps[step].Visible);
					// Only the platform step and those after it have a panel; the current one shows its arrow.
					Panel shown = wizard.Controls.Find("pState", true)[0].Controls.OfType<Panel>().Single(panel => panel.Controls.Find("pictureBox", true)[0].Visible);
					Assert.Equal(steps[step].StepName, shown.Controls.Find("label", true)[0].Text);
				}
			}
		}
	}
}
