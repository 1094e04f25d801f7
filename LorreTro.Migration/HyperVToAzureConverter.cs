/*
 * Converts a Hyper-V guest to Azure: Convert first checks, with no side effects, that the source
 * session holds a Hyper-V provider and the target an Azure provider. When MakeSnapshot is set, it
 * exports a snapshot and calls ReplaceDiskPaths on the IDE and then the SCSI controllers, so disks
 * whose file names match exported files point at those copies. It then passes the configuration to
 * the Azure provider's Import. Any exception inside that span becomes a false return with a
 * message, and the export folder is handed to DeleteExportDirectory afterwards.
 */
using System;
using System.Collections.Generic;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Azure;
using System.IO;
using System.ComponentModel;

namespace LorreTro.Migration
{
    /// <summary>
    /// Exports a Hyper-V guest to Azure, optionally from an exported snapshot, which is always
    /// removed afterwards.
    /// </summary>
    internal sealed class HyperVToAzureConverter
    {
        private readonly ProviderSession _sourceProviderSession;
        private readonly ProviderSession _targetProviderSession;
        private GuestConfiguration _config;
        private string _tempPath;
        private readonly BackgroundWorker _worker;

        public HyperVToAzureConverter(ProviderSession sourceProviderSession, ProviderSession targetProviderSession,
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
            string snapshotPath = null;

            // As-casts give null rather than throwing on the wrong provider type, and these early
            // returns come before the try block, so no export cleanup runs for them.
            var sourceProvider = _sourceProviderSession.Provider as HyperV.HyperVProvider;
            if (sourceProvider == null)
            {
                errors = "Invalid source provider";
                return false;
            }

            var azureProvider = _targetProviderSession.Provider as AzureProvider;
            if (azureProvider == null)
            {
                errors = "Invalid target provider";
                return false;
            }

            try
            {
                if (_config.MakeSnapshot)
                {
                    // Unlike the AWS path, the snapshot is exported straight into _tempPath with
                    // no per-guest subfolder.
                    snapshotPath = sourceProvider.ExportSnapshot(_config.Id, _tempPath, _worker);

                    // If ExportSnapshot returned null, Path.Combine throws here, and the catch
                    // below turns that into the error message.
                    var diskPath = Path.Combine(snapshotPath, "Virtual Hard Disks");
                    // The exported file names are listed once and reused for both controller sets.
                    var diskFiles = sourceProvider.GetFiles(diskPath);

                    ReplaceDiskPaths(_config.IDEControllers, diskFiles, diskPath, sourceProvider);
                    ReplaceDiskPaths(_config.SCSIControllers, diskFiles, diskPath, sourceProvider);
                }

                // When a snapshot was made, Import sees the rewritten HostResource and Connection
                // values; otherwise it sees the original disk paths.
                azureProvider.Import(_config, _worker);
            }
            catch (Exception ex)
            {
                // The inner message is appended in parentheses with no space, so a message "A"
                // with an inner message "B" gives "A(B)".
                errors = ex.Message + (ex.InnerException == null ? string.Empty : string.Format("({0})", ex.InnerException.Message));
                return false;
            }
            finally
            {
                // Runs even when no snapshot was taken, in which case snapshotPath is null.
                sourceProvider.DeleteExportDirectory(snapshotPath);
            }

            return true;
        }

        /// <summary>
        /// Redirects disks to the exported copies by case-insensitive file-name match; Connection
        /// becomes the UNC share path of the new host resource.
        /// </summary>
        private static void ReplaceDiskPaths(IEnumerable<Controller> controller_set, IEnumerable<string> filename_set, string new_path, HyperV.HyperVProvider provider)
        {
            foreach (var controller in controller_set)
            {
                foreach (var disk in controller.Disks)
                {
                    // Only the file name is compared, so the original folder does not matter:
                    // "D:\VMs\web\disk1.vhdx" matches an exported "DISK1.VHDX".
                    string disk_filename = Path.GetFileName(disk.HostResource);

                    foreach (var filename in filename_set)
                    {
                        if (string.Compare(disk_filename, filename, true) == 0)
                        {
                            // The disk's own file name is used, not the exported entry's, so in
                            // the example above the path becomes new_path\disk1.vhdx with the
                            // original casing.
                            disk.HostResource = Path.Combine(new_path, disk_filename);
                            // Connection is derived from the HostResource set on the line above,
                            // so these two lines must stay in this order.
                            disk.Connection = provider.GetRemoteSharePath(disk.HostResource);
                            // Only the first match is applied; a disk with no matching exported
                            // file keeps both of its original paths.
                            break;
                        }
                    }
                }
            }
        }
    }
}
