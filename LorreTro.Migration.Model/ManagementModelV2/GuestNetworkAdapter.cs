/*
 * Models a Hyper-V synthetic network adapter with a fixed display name and subtype. The static
 * GetResourceSubtype returns the subtype without needing an instance.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class GuestNetworkAdapter: NetworkAdapter
	{
		public GuestNetworkAdapter()
		{
			Name = "Network Adapter";
		}

		public static string GetResourceSubtype() { return "Microsoft:Hyper-V:Synthetic Ethernet Port"; }
		public override string ResourceSubtype { get { return GetResourceSubtype(); } }
		public override ResourceType ResourceType { get { return ResourceType.EthernetAdapter; } }
	}
}
