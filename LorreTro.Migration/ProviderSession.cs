/*
 * Pairs a platform provider with its host address, so that callers can pass, clone and dispose
 * both as one session object. Dispose releases the provider.
 */
using System;

using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
    /// <summary>
    /// Generic wrapper for <see cref="IPlatformProvider"/>.
    /// 
    /// Requirements:
    /// - session must be cloneable
    /// - each session must have a unique ID
    /// 
    /// </summary>
    public sealed class ProviderSession : IDisposable, ICloneable
    {
        private readonly string hostAddress;    // We use hostAddress as ID.
        /// <summary>
        /// The internal Provider property returns this same reference; Dispose sets it to null.
        /// </summary>
        public IPlatformProvider provider;     // provider object

        private bool isDisposed = false;

        private ProviderSession()
        { }

        /// <summary>
        /// Once a dispose succeeds, later calls return at once. Any exception is swallowed; if
        /// provider.Dispose throws, isDisposed stays false and a later call tries again.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (isDisposed == true)
                {
                    return;
                }
                if (provider != null)
                {
                    provider.Dispose();
                    provider = null;
                }
                isDisposed = true;
            }
            catch
            {
                // pass
            }
        }

        /// <summary>
        /// MemberwiseClone is a shallow copy: the clone holds the same provider object and the same
        /// isDisposed value, so disposing either session disposes the provider both use.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        internal IPlatformProvider Provider
        {
            get { return provider; }
        }

        internal string HostAddress
        {
            get { return hostAddress; }
        }

        internal ProviderSession(string hostAddress, IPlatformProvider provider)
            : this()
        {
            // A null provider is handed to ExceptionPolicy.RaiseException; hostAddress is stored
            // unchecked.
            if (provider == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("provider"));

            this.provider = provider;
            this.hostAddress = hostAddress;
        }
    }
}
