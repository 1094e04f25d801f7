// Stand-in for Microsoft's Hyper-V sample helper Microsoft.Samples.HyperV.Common.WmiUtilities (sample
// code, not served as a package): only ValidateOutput, which the program calls.
using System.Management;
using System.Threading;

namespace Microsoft.Samples.HyperV.Common
{
	public static class WmiUtilities
	{
		/// <summary>
		/// True when the method completed, at once or as a job (4096) that ends Completed; any other
		/// outcome throws a ManagementException with the job's error description.
		/// </summary>
		public static bool ValidateOutput(ManagementBaseObject outputParameters, ManagementScope scope)
		{
			uint returnValue = (uint)outputParameters["ReturnValue"];
			if (returnValue == 4096)
			{
				using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outputParameters["Job"]), null))
				{
					job.Get();
					while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
					{
						Thread.Sleep(1000);
						job.Get();
					}
					if ((ushort)job["JobState"] != 7)
						throw new ManagementException((string)job["ErrorDescription"]);
				}
			}
			else if (returnValue != 0)
			{
				throw new ManagementException(string.Format("The method call failed with return value {0}.", returnValue));
			}
			return true;
		}
	}
}
