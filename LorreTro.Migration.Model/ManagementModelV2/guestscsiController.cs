/*
 * Models a Hyper-V synthetic SCSI controller with 64 channels. It takes its name from ResourceName
 * in the constructor, which works because that property returns a constant.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class GuestSCSIController : Controller
	{
		public GuestSCSIController ()
		{
			Name = ResourceName;
		}

		public static string GetResourceSubtype ()
		{
			return "Microsoft:Hyper-V:Synthetic SCSI Controller";
		}

		public override string ResourceSubtype {
			get { return GetResourceSubtype (); }
		}

		public override ResourceType ResourceType {
			get { return ResourceType.ParallelSCSIHBA; }
		}

		public override int MaxChannels {
			get { return 64; }
		}

		public override string ResourceName {
			get { return "SCSI Controller"; }
		}
	}
}
