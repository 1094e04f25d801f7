namespace LorreTro.Migration.Azure
{
    /// <summary>
    /// Messages shown to the user when the Azure sign-in is incomplete.
    /// </summary>
    internal static class EndUserMessages
    {
        public const string EmptyTenant = "Enter the Azure Active Directory tenant (directory) name or ID.";
        public const string EmptyClientID = "Enter the application (client) ID.";
        public const string EmptyClientSecret = "Enter the client secret.";
    }
}
