/*
 * Models a Hyper-V DVD drive; both the drive subtype and the extent subtype are the synthetic DVD
 * subtype. Setting HostResource also copies the value into Connection, and each flags Modified
 * only if it changed.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class GuestDVDDrive : DiskDrive
	{
		public GuestDVDDrive ()
		{
			Name = "DVD Drive";
		}

		public static string GetResourceSubtype ()
		{
			return "Microsoft:Hyper-V:Synthetic DVD Drive";
		}

		public override string ResourceSubtype {
			get { return GetResourceSubtype (); }
		}

		public override string ExtentResourceSubtype {
			get {
				return "Microsoft:Hyper-V:Synthetic DVD Drive";
			}
		}

		public override ResourceType ResourceType {
			get { return ResourceType.DVDDrive; }
		}

		protected override void SetHostResourceCore (string value)
		{
			base.SetHostResourceCore (value);
			Connection = value;
		}
	}
}
