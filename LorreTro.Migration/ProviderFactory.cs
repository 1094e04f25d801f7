/*
 * Builds a ProviderSession for a platform: it picks the provider class for the platform value,
 * authenticates it with the given address and credentials, and wraps it with the address. A
 * session is returned only after Authenticate succeeds.
 */
using System;

using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
    internal static class ProviderFactory
    {
        public static ProviderSession CreateSession(Platform platform, string address, string userName, string password)
        {
            IPlatformProvider instance = null;

            // Unknown platforms leave instance null and raise NotImplementedException.
            switch (platform)
            {
                case Platform.VMware:
                    instance = new LorreTro.Migration.VMware.VMwareProvider ();
                    break;
                case Platform.HyperV:
                    instance = new LorreTro.Migration.HyperV.HyperVProvider();
                    break;
                case Platform.Aws:
                    instance = new LorreTro.Migration.Aws.AmazonProvider();
                    break;
                case Platform.Azure:
                    instance = new LorreTro.Migration.Azure.AzureProvider();
                    break;
            }

            if (instance == null)
            {
                ExceptionPolicy.RaiseException(new NotImplementedException(
                    String.Format("Provider for platform '{0}' is not supported.", platform))
                    );
            }

            // Authentication happens before the session exists, so a failure disposes the
            // provider here.
            try
            {
                instance.Authenticate(address, userName, password);
            }
            catch
            {
                // Dispose runs before the rethrow, so the caller receives the authentication
                // exception with its original stack trace and no session.
                instance.Dispose();
                throw;
            }

            // Only an authenticated provider reaches this point.
            return new ProviderSession(address, instance);
        }
    }
}
