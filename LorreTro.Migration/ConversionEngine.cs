/*
 * Acts as the entry point for migration work. It opens provider sessions, forwards inventory and
 * guest-state queries to the session's provider, and starts each conversion direction it offers:
 * ESX to Hyper-V, Hyper-V or ESX to AWS, and Hyper-V or ESX to Azure. Every method that takes a
 * session runs it through ValidateSession first, so a null session or one without a provider is
 * reported through ExceptionPolicy before any provider work. The conversion methods also check the
 * guest configuration, then build a fresh converter for that direction and return its result, with
 * failure text in errors.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Collections.ObjectModel;

using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;
using System.Security.Permissions;

namespace LorreTro.Migration
{
    public sealed class ConversionEngine
    {
        /// <summary>
        /// Created when the type is first used; together with the private constructor, this means
        /// GetInstance always returns this same object.
        /// </summary>
        private static ConversionEngine engine = new ConversionEngine();
    
        private ConversionEngine() 
        {
        }

        public static ConversionEngine GetInstance()
        {       
        	return engine;
        }

        public ProviderSession CreateSession(Platform platform, string address,
            string userName, string password)
        {
            // Only the address is checked here; the user name and password reach the factory as
            // given, empty or not.
            if (String.IsNullOrEmpty(address))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid host address", "address"));
            }

            // The platform decides which provider backs the session, and that Provider is what
            // ValidateSession later requires.
            return ProviderFactory.CreateSession(platform, address, userName, password);
        }

        public ManagementScope GetManagementScope(ProviderSession session)
        {
            // Each query method follows this pattern, validating the session and then forwarding
            // unchanged, so results and errors come from the provider itself.
            ValidateSession(session);
            
            return session.Provider.GetManagementScope();
        }

        public ReadOnlyCollection<ManagedEntity> EnumManagementContainers(ProviderSession session)
        {
            ValidateSession(session);

            return session.Provider.EnumManagementContainers();
        }
  
        public string FindGuest(ProviderSession session, string path, string name)
        {
            ValidateSession(session);

            return session.Provider.FindGuest(path, name);
        }

        public GuestConfiguration GetGuestConfiguration(ProviderSession session, string guestId)
        {
            ValidateSession(session);

            return session.Provider.GetGuestConfiguration(guestId);
        }

        public ManagedEntity GetHostConfiguration(ProviderSession session)
        {
            ValidateSession(session);

            return session.Provider.GetHostConfiguration();
        }

        public bool SetGuestState(ProviderSession session, string guestId, GuestState state)
        {
            ValidateSession(session);

            // The bool is whatever the provider reports for the state change; guestId is not
            // checked here.
            return session.Provider.SetGuestState(guestId, state);
        }

        public object GetPropertyValue(ProviderSession session,
            PlatformProperties property, params object[] parameters)
        {
            ValidateSession(session);

            // parameters is forwarded as it is, and what it must contain depends on the property
            // requested.
            return session.Provider.GetPropertyValue(property, parameters);
        }

        public bool ConvertFromEsxToHyperV(GuestConfiguration config, 
            string virtualDiskLocation,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath, BackgroundWorker worker,
            bool useVHDX, bool useDynamicDisks,
            out string errors)
        {
            // config is checked before the sessions, so a null config is the first thing reported.
            if (config == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));
            }

            ValidateSession(sessionSourceProvider);
            ValidateSession(sessionTargetProvider);

            // A new converter is built for each call and the engine stores none of it, so separate
            // conversions share no settings. useVHDX and useDynamicDisks exist only on this
            // direction.
            var converter = new EsxToHyperVConverter(config, 
                virtualDiskLocation,
                sessionSourceProvider, sessionTargetProvider, tempPath, worker,
                useVHDX, useDynamicDisks);
                
            // The converter fills errors; the bool is the overall outcome.
            return converter.Convert(out errors);
        }

        public bool ConvertFromHyperVToAws(GuestConfiguration config,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath, BackgroundWorker worker, out string errors)
        {
            if (config == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));
            }

            ValidateSession(sessionSourceProvider);
            ValidateSession(sessionTargetProvider);

            // No disk format options are passed in here, unlike the ESX to Hyper-V path, and
            // sessions come before config in the argument order.
            var converter = new HyperVToAwsConverter(
                sessionSourceProvider, sessionTargetProvider, config, tempPath, worker);

            return converter.Convert(out errors);
        }

        public bool ConvertFromEsxToAws(GuestConfiguration config,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath, BackgroundWorker worker, out string errors)
        {
            if (config == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));
            }

            ValidateSession(sessionSourceProvider);
            ValidateSession(sessionTargetProvider);

            var converter = new EsxToAwsConverter(
                sessionSourceProvider, sessionTargetProvider, config, tempPath, worker);

            return converter.Convert(out errors);
        }

        public bool ConvertFromHyperVToAzure(GuestConfiguration config,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath, BackgroundWorker worker, out string errors)
        {
            if (config == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));
            }

            ValidateSession(sessionSourceProvider);
            ValidateSession(sessionTargetProvider);

            var converter = new HyperVToAzureConverter(
                sessionSourceProvider, sessionTargetProvider, config, tempPath, worker);

            return converter.Convert(out errors);
        }

        public bool ConvertFromEsxToAzure(GuestConfiguration config,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath, BackgroundWorker worker, out string errors)
        {
            if (config == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));
            }

            ValidateSession(sessionSourceProvider);
            ValidateSession(sessionTargetProvider);

            var converter = new EsxToAzureConverter(
                sessionSourceProvider, sessionTargetProvider, config, tempPath, worker);

            return converter.Convert(out errors);
        }
        #region Private helper methods

        /// <summary>
        /// Shared by every method that takes a session. A null session and a session without a
        /// provider are raised as different exception types, so callers can tell a missing argument
        /// from an unusable session.
        /// </summary>
        private static void ValidateSession(ProviderSession session)
        {
            if (session == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("session"));
            }

            // Checked second, because reading Provider needs a non-null session.
            if (session.Provider == null)
            {
                ExceptionPolicy.RaiseException(
                    new InvalidOperationException(
                    "Can't search using the specified session."));
            }
        }

        #endregion Private helper methods        
    }
}
