/*
 * Moves an ESX guest to Azure. The guest's disks are downloaded from the source host into a
 * temporary folder, converted there to thick VHD, and then handed with the guest configuration to
 * the Azure provider's Import. It follows the same steps and error messages as the AWS path up to
 * conversion, and Import does the rest. The temporary folder is deleted on each path that returns
 * false after the folder is created, and after Import whether Import returns or throws.
 */
using System;
using System.ComponentModel;
using System.IO;

using LorreTro.Migration.Azure;
using LorreTro.Migration.Azure.BlobConnector;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Diagnostic;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
    internal sealed class EsxToAzureConverter : EsxConverterBase
    {       
        #region Variables

        private readonly ProviderSession _sourceProviderSession;
        private readonly ProviderSession _targetProviderSession;
        private string _tempPath;
        private readonly BackgroundWorker _worker;

        #endregion Variables

        #region Public methods

        public EsxToAzureConverter(ProviderSession sourceProviderSession,
            ProviderSession targetProviderSession, GuestConfiguration config,
            string tempPath, BackgroundWorker worker)
        {
            _sourceProviderSession = sourceProviderSession;
            _targetProviderSession = targetProviderSession;
            _config = config;
            _tempPath = tempPath;
            _worker = worker;
        }

        public bool Convert(out string errors)
        {
            errors = string.Empty;

            string temporaryPath =
                Utils.CreateTemporaryPath(_tempPath, _config.Name);

            if (string.IsNullOrEmpty(temporaryPath))
            {
                errors = "Failed to create temporary directory.";
                Tracer.TraceError(errors);
                return false;
            }

            // Any other provider type is rejected before the disk download starts.
            var provider = _targetProviderSession.Provider as AzureProvider;
            if (provider == null)
            {
                errors = "Invalid target provider";
                Tracer.TraceError(errors);
                // Delete temporary directory.
                Directory.Delete(temporaryPath, true);
                return false;
            }

            if (!_sourceProviderSession.Provider.GetGuestHardDisks(_config, temporaryPath, _worker))
            {
                errors = "Failed to obtain virtual hard disks.";
                Tracer.TraceError(errors);
                // Delete temporary directory.
                Directory.Delete(temporaryPath, true);
                return false;
            }

            PlatformDefaults sourceHostSettings =
                _sourceProviderSession.Provider.GetDefaultSettings();

            if (sourceHostSettings == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to obtain source host defaults"));
            }

            // After this call, each converted disk's Connection points at its .vhd in the
            // temporary folder, and Import receives that through _config.
            if (!ConvertDisks(
                sourceHostSettings.VirtualDiskFormat,
                DiskFormat.VHD_THICK,
                temporaryPath,
                temporaryPath,
                _worker))
            {
                errors = "Failed to convert virtual hard disks.";
                Tracer.TraceError(errors);
                // Delete temporary directory.
                Directory.Delete(temporaryPath, true);
                return false;
            }

            // Import throws on failure; the converted disks are removed either way.
            try
            {
                provider.Import(_config, _worker);
            }
            finally
            {
                Directory.Delete(temporaryPath, true);
            }

            // True only means that Import returned, since its failures surface as exceptions.
            return true;
        }

       #endregion Public methods
    }
}
