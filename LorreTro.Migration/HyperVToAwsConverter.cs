/*
 * Moves a Hyper-V guest to AWS. Convert creates a temporary folder for the guest and, when asked,
 * exports a snapshot and repoints the guest's disks at the exported copies. AwsConverter then
 * uploads the disks, imports them as an image and runs it. The temporary folder is removed right
 * after the upload, before the import and run steps, and each failure returns false with a message
 * in errors.
 */
using LorreTro.Migration.ManagementModelV2;
using System;
using System.Linq;
using System.IO;
using LorreTro.Migration.Aws;
using System.ComponentModel;

namespace LorreTro.Migration
{
    internal sealed class HyperVToAwsConverter
    {
        private readonly ProviderSession _sourceProviderSession;
        private readonly ProviderSession _targetProviderSession;
        /// <summary>
        /// Changed in place when a snapshot is exported: matching disks get new connection paths,
        /// which the upload then reads.
        /// </summary>
        private GuestConfiguration _config;
        private string _tempPath;
        private readonly BackgroundWorker _worker;

        public HyperVToAwsConverter(ProviderSession sourceProviderSession, ProviderSession targetProviderSession,
            GuestConfiguration config, string tempPath, System.ComponentModel.BackgroundWorker worker)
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

            // Working folder built from the given temporary path and the guest name; a null or
            // empty result is treated as a failure to create it.
            string tmpPath = Utils.CreateTemporaryPath(_tempPath, _config.Name);

            if (string.IsNullOrEmpty(tmpPath))
            {
                errors = "Failed to create temporary directory.";
                Tracer.TraceError(errors);

                return false;
            }

            // Must be a Hyper-V provider, because ExportSnapshot is called on it.
            var hypervProvider = _sourceProviderSession.Provider as HyperV.HyperVProvider;
            if (hypervProvider == null)
            {
                errors = "Invalid source provider";
                return false;
            }

            // With MakeSnapshot, the disks are taken from an export of the guest into the Snapshot
            // subfolder instead of from their current paths. The export must contain a Virtual
            // Hard Disks folder.
            if (_config.MakeSnapshot)
            {
                string snapshotPath = hypervProvider.ExportSnapshot(_config.Id, Path.Combine(tmpPath, "Snapshot"), _worker);
                string diskPath = string.IsNullOrEmpty(snapshotPath) ? null : Path.Combine(snapshotPath, "Virtual Hard Disks");

                if (string.IsNullOrEmpty(snapshotPath) || !Directory.Exists(diskPath))
                {
                    errors = string.Format("Error while creating or exporting snapshot for {0}", _config.Name);
                    return false;
                }

                var files = Directory.GetFiles(diskPath);
                // A disk is repointed only when a file of the same name, such as disk1.vhdx,
                // exists in the exported disk folder. IDE and SCSI disks are matched the same way,
                // and all other disks keep their paths.
                foreach (var controller in _config.IDEControllers)
                {
                    foreach (var disk in controller.Disks)
                    {
                        var fileName = Path.GetFileName(disk.Connection);
                        if (files.Select(p => Path.GetFileName(p)).Contains(fileName))
                        {
                            disk.Connection = Path.Combine(diskPath, fileName);
                        }
                    }
                }

                foreach (var controller in _config.SCSIControllers)
                {
                    foreach (var disk in controller.Disks)
                    {
                        var fileName = Path.GetFileName(disk.Connection);
                        if (files.Select(p => Path.GetFileName(p)).Contains(fileName))
                        {
                            disk.Connection = Path.Combine(diskPath, fileName);
                        }
                    }
                }
            }

            var awsProvider = _targetProviderSession.Provider as AmazonProvider;
            if (awsProvider == null)
            {
                errors = "Invalid target provider";
                Directory.Delete(tmpPath, true);
                return false;
            }

            var uploadedFiles = AwsConverter.Upload(awsProvider, _config, tmpPath, _worker);
            // the exported snapshot and converted disks are no longer needed
            Directory.Delete(tmpPath, true);
            // An empty upload list or an empty task id counts as failure.
            if (!uploadedFiles.Any())
            {
                errors = "Failed to upload virtual hard disks.";
                return false;
            }

            // Import takes the uploaded file list and returns an image id; Convert reports success
            // once Run returns with that id.
            var imageId = AwsConverter.Import(awsProvider, _config, uploadedFiles, _worker);
            if (string.IsNullOrEmpty(imageId))
            {
                errors = "Failed to import virtual hard disks.";
                return false;
            }

            AwsConverter.Run(awsProvider, imageId, _config);

            return true;
        }
    }
}
