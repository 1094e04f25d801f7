using System;
using Amazon;
using Amazon.Runtime;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.Aws
{
    /// <summary>
    /// The base of managers.
    /// </summary>
    public abstract class AmazonManagerBase<T> : IDisposable
        where T : AmazonServiceClient
    {
        /// <summary>
        /// Client of service.
        /// </summary>
        protected T Client;

        /// <summary>
        /// Validates the credentials. The derived class must assign Client, because Dispose
        /// releases it.
        /// </summary>
        protected AmazonManagerBase(string accessKeyId, string secretKey, RegionEndpoint region)
        {
            // SDK v4 leaves request and response lists null unless told otherwise; the managers
            // add to request lists and enumerate response lists.
            AWSConfigs.InitializeCollections = true;
            if (string.IsNullOrEmpty(accessKeyId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS Access Key ID", "accessKeyId"));
            }
            if (string.IsNullOrEmpty(secretKey))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS Secret Key", "secretKey"));
            }
        }

        #region IDisposable implementation

        /// <summary>
        /// Implements IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup is done, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalized implementation
        /// </summary>
        ~AmazonManagerBase()
        {
            // Passes false so the finalizer never touches Client, which is a managed object.
            Dispose(false);
        }

        /// <summary>
        /// Implement IDisposable
        /// </summary>
        /// <param name="disposing"></param>
        /// <remarks>
        ///  1. free other managed objects that implement
        ///     IDisposable only
        ///  2. release any unmanaged objects
        ///  3. set object references to null
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // Client is released only on an explicit Dispose. Nulling it makes a second Dispose do
            // nothing.
            if (disposing)
            {
                // Release references
                if (Client != null)
                {
                    Client.Dispose();
                    Client = null;
                }
            }
        }
        #endregion
    }
}
