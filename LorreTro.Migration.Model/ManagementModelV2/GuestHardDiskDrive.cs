/*
 * Models a Hyper-V hard drive whose resource subtype follows IsPhysicalDisk: the physical-disk
 * subtype when true, otherwise the synthetic disk subtype. The extent subtype is always a virtual
 * hard disk.
 */
using System;

namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class GuestHardDiskDrive : DiskDrive
	{
		public const string VhdSubtype = "Microsoft:Hyper-V:Synthetic Disk Drive";
		public const string PassThruSubtype = "Microsoft:Hyper-V:Physical Disk Drive";

		public GuestHardDiskDrive ()
		{
			Name = "Hard Drive";
		}

		public override string ResourceSubtype {
			get { return IsPhysicalDisk ? PassThruSubtype : VhdSubtype; }
		}

		public override string ExtentResourceSubtype {
			get {
				return "Microsoft:Hyper-V:Virtual Hard Disk";
			}
		}

		public override ResourceType ResourceType {
			get { return ResourceType.Disk; }
		}

		/// <summary>
		/// This runs on every set, even when the flag does not change. Connection is cleared, and
		/// Modified is flagged again whenever the old connection differed, ignoring case.
		/// </summary>
		protected override void SetIsPhysicalDiskCore (bool value)
		{
			base.SetIsPhysicalDiskCore (value);
			Connection = String.Empty;
		}
	}
}
