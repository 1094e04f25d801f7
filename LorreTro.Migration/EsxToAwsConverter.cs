/*
 * Moves an ESX guest to AWS in a fixed sequence. It makes a temporary folder for the guest and
 * downloads the guest's disks into it from the source host. It then converts them to thick VHD,
 * uploads them to S3, imports the uploaded keys as an image and launches an instance. Each step
 * needs the one before it, and a failure returns false with a message in errors. The temporary
 * folder is removed on each failing path that follows its creation and right after upload, because
 * import and launch work from the S3 keys rather than local files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using LorreTro.Migration;
using LorreTro.Migration.Aws;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Diagnostic;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using System.Linq;

namespace LorreTro.Migration
{
    internal sealed class EsxToAwsConverter : EsxConverterBase
    {       
        #region Variables

        private readonly ProviderSession _sourceProviderSession;
        private readonly ProviderSession _targetProviderSession;
        private string _tempPath;
        private readonly BackgroundWorker _worker;

        #endregion Variables

        #region Public methods

        /// <summary>
        /// _config is the base class field that ConvertDisks reads and updates.
        /// </summary>
        public EsxToAwsConverter(ProviderSession sourceProviderSession,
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

            // Checked after the folder exists, so this failure also has to delete it.
            var awsProvider = _targetProviderSession.Provider as AmazonProvider;
            if (awsProvider == null)
            {
                errors = "Invalid target provider";
                Tracer.TraceError(errors);
                // Delete temporary directory.
                Directory.Delete(temporaryPath, true);
                return false;
            }

            // The source provider writes the disk files into the folder, and ConvertDisks then
            // reads and replaces them there.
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

            // The source format comes from the host defaults. The same folder serves as the write
            // target and as the path recorded in each disk's Connection, which is the path Upload
            // later reads.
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

            List<string> s3Keys =
                AwsConverter.Upload(awsProvider, _config, temporaryPath, _worker);

            // Deleted before the result is checked, whether the upload succeeded or not.
            Directory.Delete(temporaryPath, true);

            // Upload signals failure with an empty key list.
            if (!s3Keys.Any())
            {
                errors = "Failed to upload virtual hard disks.";
                return false;
            }

            string importResultId =
                AwsConverter.Import(awsProvider, _config, s3Keys, _worker);

            if (string.IsNullOrEmpty(importResultId))
            {
                errors = "Failed to import virtual hard disks.";
                return false;
            }

            // Reaching this call counts as success; the instance id it returns is not used here.
            AwsConverter.Run(awsProvider, importResultId,_config);

            return true;
        }

        #endregion Public methods
    }
}
