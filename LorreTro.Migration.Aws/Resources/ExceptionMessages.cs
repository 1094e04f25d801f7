namespace LorreTro.Migration.Aws.Resources
{
    /// <summary>
    /// Messages of the argument checks in AmazonProvider.Authenticate.
    /// </summary>
    internal static class ExceptionMessages
    {
        public const string InvalidAmazonServiceURL = "Invalid Amazon service URL";
        public const string InvalidAmazonUserName = "Invalid Amazon user name";
        public const string EmptyAmazonPassword = "Empty Amazon password";
    }
}
