/*
 * Looks up a public field of the SDK's InstanceType or RegionEndpoint class by reflection, so an
 * enum value must be named exactly like the field; USWest2, for example, maps to
 * RegionEndpoint.USWest2.
 */
using Amazon;
using Amazon.EC2;
using LorreTro.Migration.Amazon;

namespace LorreTro.Migration.Aws
{
    internal static class InstanceTypeConverter
    {
        public static InstanceType ConvertTo(AmazonInstanceTypes source)
        {
            return ConvertTo(source.ToString());
        }

        public static InstanceType ConvertTo(string name)
        {
            // GetField returns null for a name with no public field, and the GetValue call then
            // throws NullReferenceException.
            var info = typeof(InstanceType).GetField(name);
            return (InstanceType)info.GetValue(null);
        }
    }

    internal static class RegionEndpointConverter
    {
        public static RegionEndpoint ConvertTo(AmazonRegions source)
        {
            return ConvertTo(source.ToString());
        }

        public static RegionEndpoint ConvertTo(string name)
        {
            var info = typeof(RegionEndpoint).GetField(name);
            return (RegionEndpoint)info.GetValue(null);
        }
    }
}
