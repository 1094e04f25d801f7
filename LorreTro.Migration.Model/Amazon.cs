/*
 * Lists the EC2 instance types and regions the program offers, and gives each instance type a
 * label for display. The labels come from one shared collection that is built once and then looked
 * up by enum value.
 */
using System.Collections.Generic;

namespace LorreTro.Migration.Amazon
{
	/// <summary>
	/// Named as the fields of Amazon.EC2.InstanceType, which the AWS provider finds by name.
	/// </summary>
	public enum AmazonInstanceTypes
	{
		T2Micro,
		T2Small,
		T2Medium,
		T2Large,
		M4Large,
		M4Xlarge,
		C4Large,
		R4Large
	}

	/// <summary>
	/// Named as the fields of Amazon.RegionEndpoint.
	/// </summary>
	public enum AmazonRegions
	{
		USEast1,
		USEast2,
		USWest1,
		USWest2,
		EUWest1,
		EUCentral1,
		APSoutheast1,
		APNortheast1
	}

	public sealed class AmazonInstanceTypesCollection
	{
		/// <summary>
		/// The constructor is private, so this field is the only instance and the dictionary is
		/// filled just once.
		/// </summary>
		public static readonly AmazonInstanceTypesCollection Instance = new AmazonInstanceTypesCollection();

		private AmazonInstanceTypesCollection()
		{
			// Every AmazonInstanceTypes member has an entry here; a member added to the enum
			// without one would have no label.
			Dictionary = new Dictionary<AmazonInstanceTypes, string>
			{
				{ AmazonInstanceTypes.T2Micro, "t2.micro (1 vCPU, 1 GiB)" },
				{ AmazonInstanceTypes.T2Small, "t2.small (1 vCPU, 2 GiB)" },
				{ AmazonInstanceTypes.T2Medium, "t2.medium (2 vCPU, 4 GiB)" },
				{ AmazonInstanceTypes.T2Large, "t2.large (2 vCPU, 8 GiB)" },
				{ AmazonInstanceTypes.M4Large, "m4.large (2 vCPU, 8 GiB)" },
				{ AmazonInstanceTypes.M4Xlarge, "m4.xlarge (4 vCPU, 16 GiB)" },
				{ AmazonInstanceTypes.C4Large, "c4.large (2 vCPU, 3.75 GiB)" },
				{ AmazonInstanceTypes.R4Large, "r4.large (2 vCPU, 15.25 GiB)" }
			};
		}

		public IDictionary<AmazonInstanceTypes, string> Dictionary { get; private set; }
	}
}
