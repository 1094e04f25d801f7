/*
 * Holds a description of a host: name and id, free space in MB, OS caption, physical core count,
 * default guest and virtual disk locations, and its virtual networks.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public class HostConfiguration
	{
		public string Name { get; set; }
		public string Id { get; set; }

		public float AvailableSpaceMB { get; set; }
		public string OSCaption { get; set; }
		public int TotalPhysicalCores { get; set; }

		public string DefaultVMLocation { get; set; }
		public string DefaultVHDLocation { get; set; }
		public VirtualNetwork[] VirtualNetworks { get; set; }
	}
}
