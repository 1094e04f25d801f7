/*
 * Checks model types in memory without any host: how renames are tracked, how controllers track
 * disk changes and total size, how the exception policy behaves, and how a virtual network reports
 * its binding.
 */
using System;
using LorreTro.Migration;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;
using Xunit;

namespace LorreTro.Migration.Tests
{
	public class ModelTests
	{
		[Fact]
		public void RenameKeepsTheFirstNameAndUnsetValuesReadAsDefault()
		{
			// OldName keeps the first name set, however many renames follow; State reads Unknown
			// until it is set.
			var config = new GuestConfiguration("id") { Name = "web" };
			config.Name = "web-2";
			config.Name = "web-3";

			Assert.Equal("web", config.OldName);
			Assert.Equal("web-3", config.Name);
			Assert.Equal(GuestState.Unknown, config.State);
			Assert.Null(config.S3Bucket);
		}

		[Fact]
		public void ControllerTracksDiskChangesUntilConfirmed()
		{
			var controller = new GuestSCSIController();
			// 10485760 KB is 10 × 1024 × 1024, so each disk counts as 10 in GetTotalSize, and two
			// disks give 20.
			var kept = new GuestHardDiskDrive { Status = DeviceStatus.Existing, capacityInKB = 10485760 };
			var added = new GuestHardDiskDrive { capacityInKB = 10485760 };
			controller.AddDisk(kept);
			controller.AddDisk(added);
			var config = new GuestConfiguration("id") { IDEControllers = new Controller[0], SCSIControllers = new[] { controller } };
			Assert.Equal(20d, config.GetTotalSize());

			// A removed existing disk stays listed until the change is confirmed.
			controller.RemoveDisk(kept);
			Assert.Equal(2, controller.Disks.Count);
			controller.ConfirmDiskChangesSaved(2);

			// After confirmation the removed disk is gone, the added one counts as Existing, and
			// the controller carries the Modified flag.
			Assert.Single(controller.Disks);
			Assert.Equal(DeviceStatus.Existing, added.Status);
			Assert.True((controller.Status & DeviceStatus.Modified) == DeviceStatus.Modified);
		}

		[Fact]
		public void AnExistingDiskRemovedAndAddedBackIsListedOnce()
		{
			var controller = new GuestSCSIController();
			var kept = new GuestHardDiskDrive { Status = DeviceStatus.Existing, capacityInKB = 10485760 };
			// Removing and re-adding the same existing disk leaves one entry and a total of 10,
			// not 20.
			controller.AddDisk(kept);
			controller.RemoveDisk(kept);
			controller.AddDisk(kept);

			Assert.Single(controller.Disks);
			var config = new GuestConfiguration("id") { IDEControllers = new Controller[0], SCSIControllers = new[] { controller } };
			Assert.Equal(10d, config.GetTotalSize());
		}

		[Fact]
		public void RaiseExceptionAlwaysThrowsAndHandleExceptionLetsTheCallerGoOn()
		{
			var error = new InvalidOperationException("Canceled");
			// RaiseException rethrows the very same instance; HandleException returns false.
			Assert.Same(error, Assert.Throws<InvalidOperationException>(() => ExceptionPolicy.RaiseException(error)));
			Assert.False(ExceptionPolicy.HandleException(error));
		}

		[Fact]
		public void SwitchBindingFollowsItsPorts()
		{
			// A network whose only port has no connection type gives a null binding; with an
			// internal and an external port, External is reported.
			Assert.Null(new VirtualNetwork(new[] { new VirtualSwitchPort() }).GetBindingInfo());
			var external = new VirtualNetwork(new[] {
				new VirtualSwitchPort { ConnectionType = VPortConnectionType.Internal },
				new VirtualSwitchPort { ConnectionType = VPortConnectionType.External } });
			Assert.Equal(VPortConnectionType.External, external.GetBindingInfo().ConnectionType);
		}
	}
}
