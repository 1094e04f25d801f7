/*
 * Moves a guest's virtual disks into Amazon in three steps that callers chain in order. Upload
 * sends each IDE disk and then each SCSI disk to the configured S3 bucket, under a key built from
 * the guest name and the disk's position. Import turns that key list into an image id, and Run
 * starts an instance from that id. VHDX disks are first converted to VHD files in the temporary
 * folder. Progress and cancellation go through the supplied BackgroundWorker. Exceptions caught
 * here go to ExceptionPolicy, and if control returns, the result is the empty list or string set
 * up front.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;

using LorreTro.Migration.Aws;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Storage;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.Diagnostic;

namespace LorreTro.Migration
{
    public static class AwsConverter
    {
        #region Public methods

        /// <summary>
        /// Uploads local file to S3 bucket
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static List<string> Upload(AmazonProvider provider, 
            GuestConfiguration config, string tempFolder, BackgroundWorker worker)
        {
            string msg = string.Format("Uploading {0}...", config.Name);

            ReportProgress(0, msg, worker);
            Tracer.TraceInformation(msg);

            // Keys are collected in upload order, IDE disks before SCSI, and Import receives them
            // in that same order.
            var s3Keys = new List<string>();
            // Stays false unless a disk uploads, so a guest with no .vhd or .vhdx disk ends in an
            // empty list, just like a failure.
            bool isUploaded = false;

            try
            {
                // Runs once per call, before any disk is sent to the bucket.
                provider.CreateOrUpdateImportRole(config.S3Bucket);

                for (int ideCtrlIdx = 0; ideCtrlIdx < config.IDEControllers.Length; ideCtrlIdx++)
                {
                    for (int diskIdx = 0; diskIdx < config.IDEControllers[ideCtrlIdx].Disks.Count; diskIdx++)
                    {
                        string vhdPath = config.IDEControllers[ideCtrlIdx].Disks[diskIdx].Connection;
                        if (string.Equals(Path.GetExtension(vhdPath), ".vhdx",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // The converted copy lands in tempFolder under the same base name with
                            // a .vhd extension, so the check below picks it up. A failed
                            // conversion throws and ends in the catch.
                            vhdPath = ConvertVhdxToVhd(vhdPath, tempFolder, worker);
                        }

                        // Disks with any other extension are skipped and get no key.
                        if (string.Equals(Path.GetExtension(vhdPath), ".vhd", 
                            StringComparison.OrdinalIgnoreCase))
                        {
                            string key = config.Name;
                            // Positions are 1-based: guest "web01" with the second disk on the
                            // first IDE controller gives key "web01_IDE_1_2".
                            key = string.Format("{0}_IDE_{1}_{2}", key, ideCtrlIdx + 1, diskIdx + 1);
                                
                            // The key is recorded before the upload runs; a failed upload
                            // below returns no keys at all.
                            s3Keys.Add(key);

                            msg = string.Format("Uploading {0} IDE controller {1} volume {2}...",
                                config.Name, ideCtrlIdx + 1, diskIdx + 1);

                            FileInfo fileInfo = new FileInfo(vhdPath);
                            Tracer.TraceVerbose(msg + " SIZE " + fileInfo.Length);

                            // A disk that does not upload ends the upload with no keys, so
                            // a later disk's success can't hide it.
                            isUploaded = provider.Upload(
                                config.S3Bucket,
                                key,
                                vhdPath,
                                percents => ReportProgress(percents, msg, worker),
                                () => Cancel(worker));
                            if (!isUploaded)
                            {
                                return new List<string>();
                            }
                        }
                    }
                }

                for (int ctrlIdx = 0; ctrlIdx < config.SCSIControllers.Length; ctrlIdx++)
                {
                    for (int diskIdx = 0; diskIdx < config.SCSIControllers[ctrlIdx].Disks.Count; diskIdx++)
                    {
                        string vhdPath = config.SCSIControllers[ctrlIdx].Disks[diskIdx].Connection;
                        if (string.Equals(Path.GetExtension(vhdPath), ".vhdx",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            vhdPath = ConvertVhdxToVhd(vhdPath, tempFolder, worker);
                        }

                        if (string.Equals(Path.GetExtension(vhdPath), ".vhd", StringComparison.OrdinalIgnoreCase))
                        {
                            string key = config.Name;
                            // SCSI keys use the same 1-based scheme with a SCSI tag, such as
                            // "web01_SCSI_2_1", so they never clash with IDE keys of the same
                            // guest.
                            key = string.Format("{0}_SCSI_{1}_{2}", key, ctrlIdx + 1, diskIdx + 1);

                            s3Keys.Add(key);

                            msg = string.Format("Uploading {0} SCSI controller {1} volume {2}...",
                                config.Name, ctrlIdx + 1, diskIdx + 1);

                            FileInfo fileInfo = new FileInfo(vhdPath);
                            Tracer.TraceVerbose(msg + " SIZE " + fileInfo.Length);

                            isUploaded = provider.Upload(
                                config.S3Bucket,
                                key,
                                vhdPath,
                                percents => ReportProgress(percents, msg, worker),
                                () => Cancel(worker));
                            if (!isUploaded)
                            {
                                return new List<string>();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionPolicy.RaiseException(ex);
            }

            // An empty list is the failure signal that callers check, and it also covers a guest
            // with nothing uploaded.
            if (!isUploaded)
            {
                return new List<string>();
            }

            return s3Keys;
        }

        /// <summary>
        /// Imports local S3 bucket hosted files to AWS VM
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static string Import(AmazonProvider provider, GuestConfiguration config, 
            List<string> s3Keys, BackgroundWorker worker)
        {
            string msg = string.Format("Importing {0}...", config.Name);

            ReportProgress(0, msg, worker);
            Tracer.TraceInformation(msg);

            string imageId = string.Empty;

            try
            {
                // The format is fixed to "vhd", matching the files that Upload sends.
                imageId = provider.Import(
                    "vhd",
                    config.S3Bucket,
                    s3Keys,
                    percents => ReportProgress(percents, msg, worker),
                    () => Cancel(worker));
            }
            catch (Exception ex)
            {
                ExceptionPolicy.RaiseException(ex);
            }

            // Empty when the provider call raised an exception that was not rethrown; callers
            // treat an empty id as a failed import.
            return imageId;
        }

        public static string Run(AmazonProvider provider, 
            string imageId, GuestConfiguration config)
        {
            Tracer.TraceInformation(string.Format("Running {0} image", imageId));

            // A missing adapter list asks for zero network interfaces; a guest with three adapters
            // asks for 3.
            int NICcount = 
                config.AwsNetworkAdapters == null ? 0 : config.AwsNetworkAdapters.Length;
            string instanceId = string.Empty;

            try
            {
                instanceId = provider.RunInstance(
                    imageId, config.EC2InstanceType, config.EC2Subnet, NICcount);
            }
            catch (Exception ex)
            {
                ExceptionPolicy.RaiseException(ex);
            }

            // Empty if the launch raised an exception that did not propagate.
            return instanceId;
        }

        #endregion Public methods

        #region Private helper methods

        private static void ReportProgress(int percent, string message,
            BackgroundWorker worker)
        {
            worker.ReportProgress(percent, message);
        }

        /// <summary>
        /// Serves as the provider's cancel callback; a null worker never cancels.
        /// </summary>
        private static bool Cancel(BackgroundWorker worker)
        {
            if (worker == null)
            {
                return false;
            }

            return worker.CancellationPending;
        }

        private static string ConvertVhdxToVhd(
            string vhdxPath, string folder, BackgroundWorker worker)
        {
            var diskManager = new DiskManager("localhost");

            string vhdName = Path.GetFileNameWithoutExtension(vhdxPath) + ".vhd";
                
            // For example, C:\vms\db.vhdx converted into folder C:\tmp becomes C:\tmp\db.vhd.
            string vhdFullName = Path.Combine(folder, vhdName);

            Tracer.TraceInformation(
                "Converting image from VHDX to VHD format.");

            if (diskManager.Convert(
                DiskFormat.VHDX_THICK, DiskFormat.VHD_THICK,
                vhdxPath, vhdFullName, worker))
            {
                return vhdFullName;
            }

            // Throwing rather than returning lets Upload's catch pass the failure to
            // ExceptionPolicy.
            throw new Exception(
                string.Format("Faild to convert VHDX disk {0} to VHD format", vhdxPath));
        }

        #endregion Private helper methods
    }
}
