// Stand-in for the framework's System.Management (WMI), which Mono does not implement. See the README.
namespace System.Management
{
	public class ManagementScope
	{
	}
}
