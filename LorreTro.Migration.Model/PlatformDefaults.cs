/*
 * Holds a platform's default virtual disk format and its default guest and disk locations.
 */
namespace LorreTro.Migration
{
	public class PlatformDefaults
	{
		public DiskFormat VirtualDiskFormat { get; set; }
		public string DefaultGuestLocation { get; set; }
		public string DefaultGuestDiskLocation { get; set; }
	}
}
