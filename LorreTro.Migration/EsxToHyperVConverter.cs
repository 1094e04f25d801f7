/*
 * Migrates a guest whose disks are VMDK files onto a Hyper-V target. Convert reads both hosts'
 * default settings and builds the guest's folder on the target. It then has the source provider
 * fetch the disks into a local temporary folder, and ConvertDisks converts each disk onto the
 * target's share. After that the guest is cleaned up on the source, fixed up for the target and
 * deployed. ConvertDisks walks the IDE controllers and then the SCSI controllers through
 * ConvertControllerDisks, which names each output file with GetRelativeOutputPath and rewrites
 * each disk's connection. The GuestConfiguration is shared state: Convert changes its Location and
 * the disk steps change its disks' connections, and the later fixup and deploy calls read those
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.IO;

using LorreTro.Migration.ManagementModelV2;
using LorreTro.Migration.Storage;

using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration
{
    internal sealed class EsxToHyperVConverter
    {
        /// <summary>
        /// Guest being migrated. The reference is readonly, but Convert and ConvertControllerDisks
        /// change its Location and its disks' Connection values in place, and the target's fixup
        /// and deploy calls then read them.
        /// </summary>
        private readonly GuestConfiguration config = null;
        
        /// <summary>
        /// The source session supplies the source disk format, fetches the guest's disks and cleans
        /// up the configuration. The target session supplies the output format, impersonation,
        /// share mapping, disk-conversion credentials and deployment.
        /// </summary>
        private readonly ProviderSession sessionSourceProvider = null;
        private readonly ProviderSession sessionTargetProvider = null;

        /// <summary>
        /// Folder on the target host for the converted disks. When it is null or empty, Convert
        /// derives a folder from the guest location and creates it, and only in that case deletes
        /// it again after a failed conversion.
        /// </summary>
        private string virtualDiskLocation = null;
        private string tempLocalPath = null;
        private BackgroundWorker worker = null;
        /// <summary>
        /// useVHDX replaces the target's default disk format with VHDX, and useDynamicDisks then
        /// picks the thin variant over the thick one. useDynamicDisks has no effect without
        /// useVHDX.
        /// </summary>
        private bool useVHDX = false;
        private bool useDynamicDisks = false;
        
        /// <summary>
        /// Private, so instances come only from the public constructor, which chains to it.
        /// </summary>
        private EsxToHyperVConverter()
        { }

        public EsxToHyperVConverter(GuestConfiguration config, 
            string virtualDiskLocation,
            ProviderSession sessionSourceProvider, ProviderSession sessionTargetProvider,
            string tempPath = null,
            BackgroundWorker worker = null,
            bool useVHDX = false,
            bool useDynamicDisks = false)
            : this()
        {
            this.config = config;
            this.virtualDiskLocation = virtualDiskLocation;
            this.sessionSourceProvider = sessionSourceProvider;
            this.sessionTargetProvider = sessionTargetProvider;
            // A null or empty tempPath falls back to the system temporary folder from
            // Path.GetTempPath.
            this.tempLocalPath = String.IsNullOrEmpty(tempPath)? Path.GetTempPath() : tempPath;
            this.worker = worker;
            this.useVHDX = useVHDX;
            this.useDynamicDisks = useDynamicDisks;
        }

        /// <summary>
        /// Returns true once the guest is deployed on the target. On a handled failure it returns
        /// false with a message in errors; an exception for which ExceptionPolicy.HandleException
        /// returns true is rethrown. The impersonation taken inside the try block is reverted in
        /// its finally block on every path that reached it.
        /// </summary>
        public bool Convert(out string errors)
        {
            errors = String.Empty;

            string progressStringInfo = String.Empty;

            // Without a worker, this class reports no progress and makes no cancellation checks.
            if (worker != null)
            {
                progressStringInfo = "Examining Source and Target";

                worker.ReportProgress(40, progressStringInfo);
                Tracer.TraceInformation(progressStringInfo);

                // This check runs before any host is contacted, so a cancel here leaves nothing to
                // undo; the request is handed to ExceptionPolicy.RaiseException.
                if (worker.CancellationPending)
                {
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Canceled"));
                }
            }

            // The target (Hyper-V) defaults supply the target disk format and default guest location.
            PlatformDefaults targetDefaults = sessionTargetProvider.Provider.GetDefaultSettings();
            // The defaults are needed below for the target disk format and the default guest
            // location; a null set is handed to ExceptionPolicy.RaiseException.
            if (targetDefaults == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to obtain target host defaults"));
            }

            // With useVHDX the format is fixed here, for example useDynamicDisks true gives
            // VHDX_THIN. Otherwise the target's own default is kept and must be one of the four
            // VHD or VHDX formats that ConvertDisks accepts.
            if (useVHDX)
            {
                targetDefaults.VirtualDiskFormat = useDynamicDisks ?
                    DiskFormat.VHDX_THIN: DiskFormat.VHDX_THICK;
            }

            // The source default format becomes fromFormat in ConvertDisks, which accepts only
            // VMDK_THICK or VMDK_THIN.
            PlatformDefaults sourceDefaults = sessionSourceProvider.Provider.GetDefaultSettings();
            if (sourceDefaults == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to obtain source host defaults"));
            }

            ImpersonationContext hostContext = null;

            string uncRemoteSharePath = null;

            try
            {
                // File-system work on the target's share below runs under this context.
                hostContext = sessionTargetProvider.Provider.Impersonate();

                // A guest with no location is placed under the target's default guest folder.
                if (String.IsNullOrEmpty(config.Location))
                {
                    config.Location = targetDefaults.DefaultGuestLocation;
                }

                // The trailing backslash lets the folder name be appended directly, for example
                // D:\VMs becomes D:\VMs\ before the name is added.
                if (!config.Location.EndsWith(@"\"))
                {
                    config.Location += @"\";
                }

                // guest folder name with invalid path characters escaped
                string guestFolderName = String.Format("{0}", config.Name);
                // Characters invalid in file names or paths are replaced with their
                // percent-encoded form, so a guest named web:01 gets the folder web%3A01. The two
                // sets overlap, but a character already replaced is not found again on its second
                // pass.
                string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                foreach (char invalidChar in invalidChars)
                {
                    guestFolderName = guestFolderName.Replace(invalidChar.ToString(), Uri.EscapeDataString(invalidChar.ToString()));
                }

                config.Location += guestFolderName;

                // Stays false unless the disk stage finishes with no failure and no cancellation.
                // It is checked after that stage so that a failed run never touches the guest
                // configuration on either host.
                bool disksConverted = false;

                uncRemoteSharePath = null;

                // destinationPath is the folder as the target host sees it and goes into the
                // disks' connections. uncRemoteSharePath is the same folder as returned by
                // GetRemoteSharePath, and the converted files are written there.
                String destinationPath = virtualDiskLocation;

                DirectoryInfo guestTempDirectory = null;

                // A direct cast, so a target provider of any other type raises
                // InvalidCastException, which the outer catch receives.
                HyperV.HyperVProvider hvProvider = (HyperV.HyperVProvider)sessionTargetProvider.Provider;

                // Without a caller-given disk location, the guest's own folder is used and a new
                // directory is always created for it.
                if (String.IsNullOrEmpty(destinationPath))
                {
                    destinationPath = config.Location;

                    uncRemoteSharePath = hvProvider.GetRemoteSharePath(destinationPath);

                    int di = 0;
                    String _uncRemoteSharePath = uncRemoteSharePath;

                    // Existing folders are skipped by adding a numeric suffix. If ...\web and
                    // ...\web_1 already exist, di ends at 2 and ...\web_2 is created.
                    while (new DirectoryInfo(_uncRemoteSharePath).Exists)
                    {
                        di++;

                        _uncRemoteSharePath = uncRemoteSharePath + "_" + di.ToString();
                    }

                    new DirectoryInfo(_uncRemoteSharePath).Create();

                    uncRemoteSharePath = _uncRemoteSharePath;

                    // Modificate the configuration location here!
                    if (di > 0)
                    {
                        // The same suffix is added to destinationPath and to config.Location, so
                        // the deployed guest's location matches the disk folder actually created.
                        destinationPath = destinationPath + "_" + di.ToString();

                        config.Location = destinationPath;
                    }
                }
                else
                {
                    // A caller-given folder is only mapped to its share path; it is neither
                    // created nor checked here.
                    uncRemoteSharePath = hvProvider.GetRemoteSharePath(destinationPath);
                }

                if (worker != null)
                {
                    progressStringInfo = "Preparing Temporary Path";

                    worker.ReportProgress(50, progressStringInfo);
                    Tracer.TraceInformation(progressStringInfo);
                }

                string guestTempPath = "";

                // create temporary path
                guestTempPath = tempLocalPath 
                    + @"\" + Uri.EscapeDataString(config.Name);

                // The local temporary folder is named from the guest name through
                // Uri.EscapeDataString, for example My VM becomes My%20VM, and an existing folder
                // is reused.
                guestTempDirectory = new DirectoryInfo(guestTempPath);

                if (!guestTempDirectory.Exists)
                {
                    guestTempDirectory.Create();
                }

                Tracer.TraceInformation("Temp Path created in {0}", guestTempPath);

                // Convert virtual hard disks into temporary local path
                {
                    if (worker != null)
                    {
                        progressStringInfo = "Starting disks conversion";

                        worker.ReportProgress(60, progressStringInfo);
                        Tracer.TraceInformation(progressStringInfo);
                    }

                    // Set before the stage. Each failure path below, and a late cancellation, sets
                    // it back to false.
                    disksConverted = true;

                    try
                    {
                        // The source provider receives the configuration, the temporary folder and
                        // the worker. A false return ends the stage without any conversion.
                        if (!sessionSourceProvider.Provider.GetGuestHardDisks(config, guestTempPath, worker))
                        {
                            errors = "Failed to obtain and convert virtual hard disks.";
                            Tracer.TraceError(errors);

                            // Delete remote disksConvertedPath to keep the scope of guest's rule
                            try
                            {
                                // On failure the share folder made above is removed with all
                                // contents; a folder the caller gave is kept.
                                if (String.IsNullOrEmpty(virtualDiskLocation))
                                    Directory.Delete(uncRemoteSharePath, true);
                            }
                            catch (Exception ex1)
                            {
                                Tracer.TraceError(
                                    "Failed to delete remote share dir: " + uncRemoteSharePath
                                    + ". Error: " + ex1.ToString());
                            }

                            disksConverted = false;
                        }
                        else
                        {
                            // Conversion only runs after the source step succeeds. It goes from
                            // the source default format to the chosen target format, writes to the
                            // share folder and reconnects disks under destinationPath.
                            Tracer.TraceInformation("remoteSharePath: " + uncRemoteSharePath);
                            Tracer.TraceInformation("pathDisks: " + destinationPath);

                            // # Convert every single disk
                            if(!ConvertDisks(sourceDefaults.VirtualDiskFormat, targetDefaults.VirtualDiskFormat,
                                uncRemoteSharePath, destinationPath, worker))
                            {
                                errors = "Failed to obtain and convert virtual hard disks.";
                                Tracer.TraceError(errors);

                                // Delete remote disksConvertedPath to keep the scope of guest's rule
                                try
                                {
                                    if (String.IsNullOrEmpty(virtualDiskLocation))
                                        Directory.Delete(uncRemoteSharePath, true);
                                }
                                catch (Exception ex1)
                                {
                                    Tracer.TraceError("Failed to delete remote share dir: " + uncRemoteSharePath
                                        + ". Error: " + ex1.ToString());
                                }

                                disksConverted = false;
                            }
                            Tracer.TraceInformation("After conversion");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Uses the inner exception's message when it is present and not empty, and
                        // the exception's own message otherwise; the full exception text goes to
                        // the error trace.
                        errors = String.Format( "Failed to convert virtual hard disks: {0}"
                            , (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.Message))?
                                ex.InnerException.Message : ex.Message);

                        Tracer.TraceError(errors);
                        Tracer.TraceError(ex.ToString());

                        disksConverted = false;
                    }
                    finally
                    {
                        try
                        {
                            // The temporary folder is deleted with all its contents whatever the
                            // outcome; a failed delete is only logged.
                            guestTempDirectory.Delete(true);
                        }
                        catch (Exception ex1)
                        {
                            Tracer.TraceError(
                                    "Failed to delete temporary dir: " + guestTempDirectory.FullName
                                    + ". Error: " + ex1.ToString());
                        }

                        if (worker != null)
                        {
                            progressStringInfo = "Cleaning up Temporary Path";

                            worker.ReportProgress(85, progressStringInfo);
                            Tracer.TraceInformation(progressStringInfo);

                            // A cancel requested by this point marks the stage failed even when
                            // the conversion succeeded, so the guest is neither cleaned up nor
                            // deployed.
                            if (worker.CancellationPending)
                            {
                                errors = "Canceled!!!";
                                Tracer.TraceError(errors);

                                disksConverted = false;
                            }
                        }
                    }
                }

                // errors already holds the message from the failing step. The steps after this run
                // in order: clean up on the source, fix up for the target, then deploy, and any
                // false return stops the run.
                if(!disksConverted)
                {
                    return false;
                }

                // # Cleanup from the source
                if (!sessionSourceProvider.Provider.CleanupGuestConfiguration(config))
                {
                    errors = "Failed to cleanup guest configuration.";
                    Tracer.TraceError(errors);
                    return false;
                }

                if (worker != null)
                {
                    progressStringInfo = String.Format("Creating Generation {0} VM", config.Generation);

                    worker.ReportProgress(90, progressStringInfo);
                    Tracer.TraceInformation(progressStringInfo);
                }

                // # Fixup its for a common representation
                if (!sessionTargetProvider.Provider.FixupGuestConfiguration(config))
                {
                    errors = "Failed to fixup guest configuration.";
                    Tracer.TraceError(errors);
                    return false;
                }

                // # Deploy on the target
                if (!sessionTargetProvider.Provider.DeployGuest(config))
                {
                    errors = "Failed to provision a new virtual machine";
                    Tracer.TraceError(errors);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown inside the try block reach here. When HandleException
                // returns true, throw rethrows with the original stack; otherwise the message is
                // returned in errors.
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }

                errors = ex.Message;
                return false;
            }
            finally
            {
                // Reverted only if Impersonate returned a context.
                if (hostContext != null)
                {
                    sessionTargetProvider.Provider.RevertImpersonation(hostContext);
                }
            };

            return true;
        }

        /// <summary>
        /// Converts each qualifying disk from fromFormat to toFormat into targetPath and reconnects
        /// it under localHostPath. Returns false on a cancel before starting or at the first disk
        /// that fails; disks converted before that failure keep their new files and connections.
        /// </summary>
        private bool ConvertDisks(DiskFormat fromFormat, DiskFormat toFormat, string targetPath, string localHostPath,
            BackgroundWorker worker)
        {
            string progressStringInfo = String.Empty;

            if (config == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid guest configuration."));
            }

            // Only VMDK sources and VHD or VHDX targets pass; other values are handed to
            // ExceptionPolicy.RaiseException.
            if ((fromFormat != DiskFormat.VMDK_THICK) && (fromFormat != DiskFormat.VMDK_THIN))
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("fromFormat"));
            }

            if ((toFormat != DiskFormat.VHD_THICK) && (toFormat != DiskFormat.VHD_THIN) &&
                (toFormat != DiskFormat.VHDX_THICK) && (toFormat != DiskFormat.VHDX_THIN))
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("toFormat"));
            }

            // Only targetPath is checked, because the output files are written there.
            if (String.IsNullOrEmpty(targetPath))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid path", "targetPath"));
            }

            if (worker != null)
            {
                progressStringInfo = "Conversion...";

                worker.ReportProgress(70, progressStringInfo);
                Tracer.TraceInformation(progressStringInfo);

                // A cancel at this point comes before any disk is converted, so all source files
                // stay in place.
                if (worker.CancellationPending)
                {
                    Tracer.TraceError("Canceled!!!");
                    return false;
                }
            }

            // converter must invoke on Target host
            DiskManager converter = new DiskManager(sessionTargetProvider.HostAddress,
                sessionTargetProvider.Provider.GetUsername(),
                sessionTargetProvider.Provider.GetPassword());

            // HYPERV ONLY: hyper-v server guarantee that passed .VHD filename have to be added 'seq' as prefix
            //              'seq' is sequential number of disks per VM
            int seq = 0;

            // seq is passed by reference so numbering continues from the IDE disks into the SCSI
            // disks. With two IDE disks converted, the first SCSI disk gets seq 2.
            if (!ConvertControllerDisks(converter, config.IDEControllers, fromFormat, toFormat,
                targetPath, localHostPath, worker, ref seq))
            {
                Tracer.TraceError("ConversionEngine.ConvertDisks: failed to convert disks.");
                return false;
            }

            if (!ConvertControllerDisks(converter, config.SCSIControllers, fromFormat, toFormat,
                targetPath, localHostPath, worker, ref seq))
            {
                Tracer.TraceError("ConversionEngine.ConvertDisks: failed to convert disks.");
                return false;
            }

            if (worker != null)
            {
                progressStringInfo = "Conversion completed";

                worker.ReportProgress(80, progressStringInfo);
                Tracer.TraceInformation(progressStringInfo);

                // A cancel that arrives after all disks are converted is only logged and the
                // result stays true; Convert checks cancellation again afterwards.
                if (worker.CancellationPending)
                {
                    Tracer.TraceError("Ignore canceled action!!!");
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles one controller list in order and advances the shared seq once for each disk it
        /// converts. Null or empty controller lists and disk lists are skipped and count as
        /// success.
        /// </summary>
        private static bool ConvertControllerDisks(DiskManager diskManager, Controller[] controllers,
            DiskFormat fromFormat, DiskFormat toFormat, string targetPath, string localHostPath,
            BackgroundWorker worker,
            ref int seq)
        {
            if (controllers == null || controllers.Length == 0)
            {
                return true;
            }

            foreach (Controller controller in controllers)
            {
                if (controller.Disks == null || controller.Disks.Count == 0)
                {
                    continue;
                }

                foreach (DiskDrive disk in controller.Disks)
                {
                    // Only file-backed virtual hard disk drives are converted. Physical disks,
                    // other drive types and disks without a connection keep their settings and use
                    // no sequence number.
                    if (!(disk is GuestHardDiskDrive) || disk.IsPhysicalDisk || String.IsNullOrEmpty(disk.Connection))
                    {
                        continue;
                    }

                    // The first converted disk keeps the plain name and later ones get a
                    // five-digit prefix: seq 0 gives disk.vhdx and seq 3 gives 00003-disk.vhdx.
                    // seq advances before the conversion, so a failed disk still uses up its
                    // number.
                    string relativeOutputPath = String.Format(seq == 0? "{0}" : "{1:D5}-{0}",GetRelativeOutputPath(disk.Connection, toFormat), seq);

                    string fullOutputPath = targetPath + @"\" + relativeOutputPath;

                    seq++;

                    Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: converting '{0}' from {1} to {2}.", disk.Connection, fromFormat, toFormat);
                    
                    // On failure the source files are left in place and the disk keeps its old
                    // connection.
                    if (!diskManager.Convert(fromFormat, toFormat, disk.Connection, fullOutputPath, worker))
                    {
                        Tracer.TraceError("ConversionEngine.ConvertControllerDisks: failed to convert '{0}'.", disk.Connection);
                        return false;
                    }

                    // delete vmdk file because we don't need it now!
                    try
                    {
                        // After a successful conversion, the source files are deleted: the list in
                        // disk.Value when it is a List<string>, otherwise the single connection
                        // file. A failed delete goes to ExceptionPolicy.HandleException, its
                        // result is not used, and the disk's connection is still set to
                        // localHostPath plus the output name.
                        List<string> resourceList = disk.Value as List<string>;

                        if (resourceList != null)
                        {
                            foreach (string deleteThisFile in resourceList)
                            {
                                Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: deleting '{0}'.", deleteThisFile);
                                File.Delete(deleteThisFile);
                            }

                            // Clearing Value drops the file list once those files are gone.
                            disk.Value = null;
                        }
                        else
                        {
                            Tracer.TraceVerbose("ConversionEngine.ConvertControllerDisks: deleting '{0}'.", disk.Connection);
                            File.Delete(disk.Connection);
                        }
                    }
                    catch (Exception ex)
                    {
                        // pass
                        ExceptionPolicy.HandleException(ex);
                    }

                    // generate local host path
                    disk.Connection = localHostPath + "\\" + relativeOutputPath;
                }
            }

            return true;
        }

        /// <summary>
        /// Get the file name of the converted disk, like "disk.vhd"
        /// </summary>
        /// <param name="fileUrl">Path of the source disk.</param>
        /// <param name="toFormat">Target disk format.</param>
        /// <returns>File name with the extension of the target format.</returns>
        private static string GetRelativeOutputPath(string fileUrl, DiskFormat toFormat)
        {
            // Target formats other than the four VHD and VHDX ones are handed to
            // ExceptionPolicy.RaiseException.
            if (toFormat != DiskFormat.VHD_THIN &&
                toFormat != DiskFormat.VHD_THICK &&
                toFormat != DiskFormat.VHDX_THIN &&
                toFormat != DiskFormat.VHDX_THICK)
            {
                ExceptionPolicy.RaiseException(new NotImplementedException(string.Format("Conversion to format '{0}' is not supported.", toFormat)));
            }

            // A path with no dot, or with only a leading dot, is refused. Everything up to the
            // last dot is kept, so for a VHD format C:\vm\disk.flat.vmdk becomes
            // C:\vm\disk.flat.vhd.
            int dotPos = fileUrl.LastIndexOf('.');
            if (dotPos <= 0)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid input file URL", "fileUrl"));
            }

            // VHD_THIN and VHD_THICK keep .vhd; VHDX_THIN and VHDX_THICK switch it to .vhdx.
            string extVHD = ".vhd";
            if ((toFormat == DiskFormat.VHD_THIN) ||
                (toFormat == DiskFormat.VHD_THICK))
            { // v1.0
                extVHD = ".vhd";
            }
            if ((toFormat == DiskFormat.VHDX_THIN) ||
                (toFormat == DiskFormat.VHDX_THICK))
            { // v2.0
                extVHD = ".vhdx";
            }

            string fileNameVHD = fileUrl.Substring(0, dotPos) + extVHD;

            // The path must contain a directory separator after the first character; only the part
            // after the last one is returned, such as "C:\vm\disk.vmdk" giving "disk.vhdx".
            int seperatorPos = fileNameVHD.LastIndexOf(Path.DirectorySeparatorChar);
            if (seperatorPos <= 0)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid input file URL", "fileUrl"));
            }

            return
                fileNameVHD.Substring(seperatorPos + 1)
                    ;
        }
    }
}
