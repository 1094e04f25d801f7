/*
 * Converts an ESX guest's VMDK virtual disks into VHD or VHDX files in one folder, shared by the
 * converters that start from ESX. IDE controllers are processed before SCSI controllers, with one
 * sequence counter carried through both so output names stay distinct. After each disk converts,
 * its source files are deleted and the disk's Connection is rewritten to the new file. Later steps
 * in the derived converters therefore read the converted disks from the same configuration object.
 * Derived classes must set _config before calling ConvertDisks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using LorreTro.Migration.Diagnostic;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Storage;

namespace LorreTro.Migration
{
    internal abstract class EsxConverterBase
    {
        /// <summary>
        /// Set by the derived converter's constructor. ConvertDisks reads the controllers from it
        /// and edits each converted disk's Connection and Value in place.
        /// </summary>
        protected GuestConfiguration _config;

        /// <remarks>
        /// Assume disks in the same folder with config.Name
        /// </remarks>
        protected bool ConvertDisks(
            DiskFormat fromFormat,
            DiskFormat toFormat,
            string targetPath,
            string localHostPath,
            BackgroundWorker worker)
        {
            string msg = string.Empty;

            if (_config == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid guest configuration."));
            }

            // expected only (partial) compatible, thin provisioning or not
            if (fromFormat != DiskFormat.VMDK_THICK &&
                fromFormat != DiskFormat.VMDK_THIN)
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("fromFormat"));
            }

            // expected only (partial) compatible, thin provisioning or not
            if (toFormat != DiskFormat.VHD_THIN &&
                toFormat != DiskFormat.VHD_THICK &&
                toFormat != DiskFormat.VHDX_THIN &&
                toFormat != DiskFormat.VHDX_THICK)
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("toFormat"));
            }

            if (string.IsNullOrEmpty(targetPath))
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid path", "targetPath"));
            }

            // A null worker is allowed, in which case progress and cancellation are skipped;
            // progress is reported at fixed points, 70 before conversion and 80 after.
            if (worker != null)
            {
                msg = "Conversion...";
                worker.ReportProgress(70, msg);
                Tracer.TraceInformation(msg);

                // Cancellation is honored only here, before any disk is touched.
                if (worker.CancellationPending)
                {
                    Tracer.TraceError("Canceled!!!");
                    return false;
                }
            }

            // One local disk manager serves every disk of both controller groups.
            var diskManager = new DiskManager("localhost");

            // Counts converted disks across IDE and SCSI together; it is passed by ref so the SCSI
            // pass continues where the IDE pass stopped.
            int seqPrefix = 0;

            // Converts IDE controllers disks
            if (!ConvertControllerDisks(diskManager, _config.IDEControllers,
                fromFormat, toFormat, targetPath, localHostPath,
                worker, ref seqPrefix))
            {
                Tracer.TraceError("ConversionEngine.ConvertDisks: failed to convert disks.");
                return false;
            }

            // Converts SCSI controllers disks
            if (!ConvertControllerDisks(diskManager, _config.SCSIControllers,
                fromFormat, toFormat, targetPath, localHostPath,
                worker, ref seqPrefix))
            {
                Tracer.TraceError("ConversionEngine.ConvertDisks: failed to convert disks.");
                return false;
            }

            if (worker != null)
            {
                msg = "Conversion completed";
                worker.ReportProgress(80, msg);
                Tracer.TraceInformation(msg);

                // All disks are converted and their sources deleted by now, so a late cancel is
                // only logged and the result stays true.
                if (worker.CancellationPending)
                {
                    Tracer.TraceError("Ignore canceled action!!!");
                    return true;
                }
            }

            return true;
        }

        private static bool ConvertControllerDisks(
            DiskManager diskManager,
            Controller[] controllers, 
            DiskFormat fromFormat,
            DiskFormat toFormat,
            string targetPath,
            string localHostPath,
            BackgroundWorker worker,
            ref int seq)
        {
            // A missing or empty controller array counts as success, so a guest with no SCSI
            // controllers still converts.
            if (controllers == null || controllers.Length == 0)
            {
                return true;
            }

            foreach (var ctrl in controllers)
            {
                if (ctrl.Disks == null || ctrl.Disks.Count == 0)
                {
                    continue;
                }
                 
                foreach (var device in ctrl.Disks)
                {
                    // Only virtual hard disk files are converted; physical disks, other device
                    // types and disks without a path keep their entries and don't advance seq.
                    if (!(device is GuestHardDiskDrive) ||
                        device.IsPhysicalDisk || 
                        string.IsNullOrEmpty(device.Connection))
                    {
                        continue;
                    }

                    // The first converted disk keeps its name and later ones get a five-digit
                    // prefix: disk1.vmdk at seq 0 gives disk1.vhd, and disk2.vmdk at seq 1 gives
                    // 00001-disk2.vhd. This keeps two disks with the same file name from writing
                    // to the same output file.
                    string relativePath = string.Format(
                        (seq == 0) ? "{0}" : "{1:D5}-{0}",
                        GetRelativeOutputPath(device.Connection, toFormat), seq);

                    string fileName = Path.Combine(targetPath, relativePath);
                    seq += 1;

                    Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: converting '{0}' from {1} to {2}.", device.Connection, fromFormat, toFormat);
                    if (!diskManager.Convert(
                        fromFormat,
                        toFormat,
                        device.Connection,
                        fileName,
                        worker))
                    {
                        Tracer.TraceError("ConversionEngine.ConvertControllerDisks: failed to convert '{0}'.", device.Connection);
                        // One failed disk stops the whole pass, and disks converted before it keep
                        // their rewritten Connection.
                        return false;
                    }

                    try
                    {
                        // deletes original disk file
                        var downloadedFiles = device.Value as List<string>;
                        // When Value holds a list of downloaded files, each one is deleted and
                        // Value is cleared. Otherwise the single file named by Connection is
                        // deleted.
                        if (downloadedFiles != null)
                        {
                            foreach (var f in downloadedFiles)
                            {
                                Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: deleting '{0}'.", f);
                                File.Delete(f);
                            }

                            device.Value = null;
                        }
                        else
                        {
                            Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: deleting '{0}'.", device.Connection);
                            File.Delete(device.Connection);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete leaves the source file on disk but does not fail the
                        // conversion.
                        ExceptionPolicy.HandleException(ex);
                        // nothing: not critical error
                    }

                    // Rewritten even when deletion failed. The new path joins localHostPath with
                    // the same relative name that was written under targetPath.
                    device.Connection = Path.Combine(localHostPath, relativePath);
                }
            }

            return true;
        }

        private static string GetRelativeOutputPath(string fileUrl, DiskFormat toFormat)
        {
            // expected only (partial) compatible, thin provisioning or not
            if (toFormat != DiskFormat.VHD_THICK &&
                toFormat != DiskFormat.VHD_THIN &&
                toFormat != DiskFormat.VHDX_THICK &&
                toFormat != DiskFormat.VHDX_THIN)
            {
                ExceptionPolicy.RaiseException(
                    new NotImplementedException(
                    string.Format(
                    "Conversion to format '{0}' is not supported.", toFormat)));
            }

            // The last dot marks the extension; a path with no dot, or one whose only dot is its
            // first character, is rejected.
            int extIndex = fileUrl.LastIndexOf('.');
            if (extIndex <= 0)
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid input file URL", "fileUrl"));
            }

            // Defaults to .vhd, and the VHDX formats switch it to .vhdx.
            string vhdExtension = ".vhd";
            if (toFormat == DiskFormat.VHD_THIN ||
                toFormat == DiskFormat.VHD_THICK)
            {
                vhdExtension = ".vhd";
            }

            if (toFormat == DiskFormat.VHDX_THIN ||
                toFormat == DiskFormat.VHDX_THICK)
            {
                vhdExtension = ".vhdx";
            }

            // With a backslash separator, C:\tmp\web01\disk1.vmdk and VHD_THICK give
            // C:\tmp\web01\disk1.vhd, which the step below cuts to disk1.vhd.
            string outputFileUrl = fileUrl.Substring(0, extIndex) + vhdExtension;

            // Reuses extIndex for the last directory separator; a bare file name has none and is
            // rejected.
            extIndex = outputFileUrl.LastIndexOf(Path.DirectorySeparatorChar);

            if (extIndex <= 0)
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid input file URL", "fileUrl"));
            }

            // Only the file name is returned; the caller adds the folder and any sequence prefix.
            return outputFileUrl.Substring(extIndex+1);
        }
    }
}
