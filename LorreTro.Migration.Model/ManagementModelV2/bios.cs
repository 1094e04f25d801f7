/*
 * Holds a guest's BIOS settings: boot order, Num Lock, firmware, and boot entries with their
 * descriptions.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class BIOS
	{
		public BIOS ()
		{
		}

		public short[] BootOrder { get; set; }
		public bool NumLock { get; set; }
		public string Firmware { get; set; }
		public string[] BootEntries { get; set; }
		public string[] BootDescs { get; set; }
	}
}
