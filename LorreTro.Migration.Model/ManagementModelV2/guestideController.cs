/*
 * Models a Hyper-V emulated IDE controller with two channels. The constructor sets no name, so
 * Name stays null until SetNameForInstance builds one, for example "IDE Controller 0" from
 * instance 0.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class GuestIDEController : Controller
	{
		public GuestIDEController ()
		{
		}

		public static string GetResourceSubtype ()
		{
			return "Microsoft:Hyper-V:Emulated IDE Controller";
		}

		public override string ResourceSubtype {
			get { return GetResourceSubtype (); }
		}

		public override ResourceType ResourceType {
			get { return ResourceType.IDEController; }
		}

		public void SetNameForInstance(int instanceNumber)
		{
			Name = string.Format ("{0} {1}", ResourceName, instanceNumber);
		}

		public override int MaxChannels {
			get { return 2; }
		}

		public override string ResourceName {
			get { return "IDE Controller"; }
		}
	}
}
