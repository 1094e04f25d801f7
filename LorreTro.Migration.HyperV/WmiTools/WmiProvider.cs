/*
 * Wraps two WMI connections to one host: root\cimv2 for file and directory lookups, and
 * root\virtualization\v2 for finding a VM and for creating, exporting and destroying its
 * snapshots. Both scopes are connected in the constructor, and CheckConnection reconnects them
 * when needed. ProcessPath escapes paths before they go into WQL string literals or object paths.
 * Each snapshot method invokes a Hyper-V service method and passes its output parameters to
 * WaitForJob, which polls a started job once a second and reports progress.
 * GetLastVirtualSystemSnapshot returns the settings object that the export and destroy methods
 * take.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading;
using LorreTro.Migration.HyperV.WmiTools.Exceptions;

namespace LorreTro.Migration.HyperV.WmiTools
{
    public class WmiProvider
    {
        /// <summary>
        /// Host name or address that both scopes point at; it is also placed in the exception that
        /// GetFileSize throws.
        /// </summary>
        private readonly string address;

        /// <summary>
        /// Set once in a constructor and used by every WMI call in this class; CheckConnection
        /// reconnects a scope that is no longer connected.
        /// </summary>
        private ManagementScope cimv2_scope;
        private ManagementScope virt_scope;

        /// <summary>
        /// Connects with the caller's own identity; Connect throws if the host or namespace cannot
        /// be reached, so a bad address fails inside the constructor.
        /// </summary>
        private static ManagementScope GetScope(string address, string path)
        {
            var managementScope = new ManagementScope(new ManagementPath {NamespacePath = path, Server = address});
            managementScope.Connect();
            return managementScope;
        }

        /// <summary>
        /// A null or empty username or password leaves that option unset, so the connection falls
        /// back to the current identity, as the other overload does.
        /// </summary>
        private static ManagementScope GetScope(string address, string username, string password, string path)
        {
            var options = new ConnectionOptions();
            
            if (!string.IsNullOrEmpty(username))
            {
                options.Username = username;
            }
            
            if (!string.IsNullOrEmpty(password))
            {
                options.Password = password;
            }
                       
            var ms = new ManagementScope(
              new ManagementPath { NamespacePath = path, Server = address}, options);
            ms.Connect();

            return ms;
      
        }

        public WmiProvider(string address)
        {
            this.address = address;

            cimv2_scope = GetScope(address, "root\\cimv2");
            virt_scope = GetScope(address, "root\\virtualization\\v2");
        }

        /// <summary>
        /// Both constructors connect at once, so an instance never holds an unconnected scope.
        /// </summary>
        public WmiProvider(string address, string username, string password)
        {
            this.address = address;

            cimv2_scope = GetScope(address, username, password, @"root\cimv2");
            virt_scope = GetScope(address, username, password, @"root\virtualization\v2");
        }

        /// <summary>
        /// Called first by the file-system methods, GetVM and CreateSnapshot; the other snapshot
        /// methods use virt_scope as it stands.
        /// </summary>
        private static void CheckConnection(ManagementScope scope)
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
        }

        /// <summary>
        /// Order matters here. Slashes become backslashes before trimming, so a trailing slash is
        /// removed too, and quotes are escaped after backslashes are doubled, so the added escape
        /// is not doubled. For example, C:/VMs/a'b/ becomes C:\VMs\a'b and then C:\\VMs\\a\'b.
        /// </summary>
        private string ProcessPath(string path)
        {
            return path.Replace("/", "\\").TrimEnd('\\').Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Looks up one CIM_DataFile by its full name and returns its FileSize. If nothing matches,
        /// RemotePathNotAvailableException is thrown carrying the escaped path; if more than one
        /// matches, SingleOrDefault throws.
        /// </summary>
        public ulong GetFileSize(string path)
        {
            CheckConnection(cimv2_scope);
            
            path = ProcessPath(path);

            var query = string.Format("SELECT * FROM CIM_DataFile Where Name='{0}'", path);
            using (var searcher = new ManagementObjectSearcher(cimv2_scope, new ObjectQuery(query)))
            using (var results = searcher.Get())
            {
                var singleObject = results.Cast<ManagementObject>().SingleOrDefault();

                if (singleObject == null)
                {
                    throw new RemotePathNotAvailableException(address, path);
                }
                return (ulong)singleObject["FileSize"];
            }
        }

        /// <summary>
        /// Lists the files directly inside one directory by matching CIM_DataFile on Drive and Path
        /// separately, so files in subdirectories are not included.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> GetFiles(string path)
        {
            CheckConnection(cimv2_scope);
            
            // A drive letter and colon, e.g. "C:", is the drive; a path rooted at "/" has none.
            var driveLength = path.Length > 1 && path[1] == ':' ? 2 : 0;
            var drive = path.Substring(0, driveLength);
            // For C:/VMs the drive is C:, and the processed C:\\VMs minus its first two characters
            // leaves \\VMs. The query then appends an escaped trailing backslash to match the Path
            // form \VMs\.
            path = ProcessPath(path).Substring(driveLength);

            var query = string.Format(
                "SELECT * FROM CIM_DataFile WHERE Drive ='{0}' and Path ='{1}\\\\'", drive, path);

            using (var searcher = new ManagementObjectSearcher(cimv2_scope, new ObjectQuery(query)))
            {
                using (var results = searcher.Get())
                {
                    // ToList runs the enumeration before results is disposed. Each name is
                    // FileName plus a dot and Extension when there is one, so disk and vhdx give
                    // disk.vhdx.
                    return results.Cast<ManagementObject>().Select(file => file["FileName"] + (string.IsNullOrEmpty((string)file["Extension"]) ? "" : "." + file["Extension"])).ToList();
                }
            }
        }

        /// <summary>
        /// Returns the Win32_Directory with exactly this name, or null when none matches;
        /// DirectoryExist relies on that null.
        /// </summary>
        private ManagementObject GetDirectory(string path)
        {
            CheckConnection(cimv2_scope);
            
            path = ProcessPath(path);

            var query = string.Format("SELECT * FROM Win32_Directory Where Name='{0}'", path);
            using (var searcher = new ManagementObjectSearcher(cimv2_scope, new ObjectQuery(query)))
            using (var results = searcher.Get())
            {
                return results.Cast<ManagementObject>().SingleOrDefault();
            }
        }

        /// <summary>
        /// Binds directly to the directory through an object path instead of a query, calls its
        /// Delete method and returns that method's ReturnValue. A missing directory comes back as
        /// the numeric value of ManagementStatus.NotFound instead of an exception. Any other WMI
        /// error propagates.
        /// </summary>
        public uint DeleteDirectory(string path)
        {
            CheckConnection(cimv2_scope);
            
            path = ProcessPath(path);

            ManagementPath directoryPath = new ManagementPath("Win32_Directory.Name='" + path + "'");

            try
            {
                using (var directoryToDeleteObject = new ManagementObject(cimv2_scope, directoryPath, null))
                using (var result = directoryToDeleteObject.InvokeMethod("Delete", null, null))
                {
                    return (uint) result["ReturnValue"];
                }
            }
            catch (ManagementException ex)
            {
                if (ex.ErrorCode == ManagementStatus.NotFound)
                {
                    return (uint)ex.ErrorCode;
                }
                throw;
            }
        }

        public bool DirectoryExist(string path)
        {
            return GetDirectory(path) != null;
        }

        /// <summary>
        /// Escapes backslashes and quotes itself rather than calling ProcessPath, which would also
        /// rewrite slashes and trim the name. It returns null when no Msvm_ComputerSystem has this
        /// Name and throws if several do; a null name is searched as empty.
        /// </summary>
        public ManagementObject GetVM(string vm_name)
        {
            CheckConnection(virt_scope);
            
            string escapedName = (vm_name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string query = "SELECT * FROM Msvm_ComputerSystem WHERE Name = '" + escapedName + "'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(virt_scope, new ObjectQuery(query)))
            using (ManagementObjectCollection results = searcher.Get())
            {
                return results.Cast<ManagementObject>().SingleOrDefault();
            }
        }

        /// <summary>
        /// Returns the only instance of a WMI class, such as a Hyper-V service, or null when there
        /// is none; SingleOrDefault throws if the class has several instances.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            ManagementPath servicePath = new ManagementPath(serviceName);
            ManagementClass serviceClass = new ManagementClass(scope, servicePath, null);
            return serviceClass.GetInstances().Cast<ManagementObject>().SingleOrDefault();
        }

        /// <summary>
        /// Turns a method's output parameters into a success flag. Completed means the work is
        /// already done. Started means an asynchronous job whose path is in the Job parameter,
        /// polled until it leaves Starting and Running. Any other return value is traced and gives
        /// false.
        /// </summary>
        public static bool WaitForJob(ManagementBaseObject outParams, ManagementScope scope, Action<int> notify = null)
        {
            uint retVal = (uint)outParams["ReturnValue"];

            if (retVal == ReturnCode.Completed)
            {
                return true;
            }
            if (retVal == ReturnCode.Started)
            {
                string jobPath = (string)outParams["Job"];
                ManagementObject jobObject = new ManagementObject(scope, new ManagementPath(jobPath), null);
                // The job is fetched again on each pass; without Get the cached JobState would
                // never change and the loop would not end.
                jobObject.Get();
                while ((ushort)jobObject["JobState"] == (ushort)JobState.Starting ||
                       (ushort)jobObject["JobState"] == (ushort)JobState.Running)
                {
                    // Without a callback, progress goes to the console; with one, PercentComplete
                    // is passed on, for example to a BackgroundWorker.
                    if (notify == null)
                    {
                        //We show the In Progress message including the percent complete, and we wait for a second
                        Console.WriteLine("In progress... {0}% completed.", jobObject["PercentComplete"]);
                    }
                    else
                    {
                        notify((ushort) jobObject["PercentComplete"]);
                    }
                    // Polls once a second on the calling thread, so the whole call blocks until
                    // the job leaves its running states.
                    Thread.Sleep(1000);
                    jobObject.Get();
                }
                // A job that ends in any other state, such as Terminated or Exception, is traced
                // with its ErrorCode and ErrorDescription and gives false.
                if ((ushort)jobObject["JobState"] != (ushort)JobState.Completed)
                {
                    Tracer.TraceError("WaitForJob error. Error code: {0}. Error description: {1}.", jobObject["ErrorCode"], jobObject["ErrorDescription"]);
                    return false;
                }
                return true;
            }
            Tracer.TraceError("WaitForJob error: ReturnValue = {0}", retVal);
            return false;
        }

        /// <summary>
        /// Asks Msvm_VirtualSystemSnapshotService to snapshot the VM and blocks until the job ends,
        /// reporting progress through worker. The worker must therefore be non-null and have
        /// progress reporting enabled. Throws CreateSnapshotFailException when WaitForJob returns
        /// false.
        /// </summary>
        public void CreateSnapshot(ManagementObject vm, BackgroundWorker worker)
        {
            CheckConnection(virt_scope);
            ManagementObject virtualSystemSnapshotService = GetServiceObject(virt_scope, "Msvm_VirtualSystemSnapshotService");

            ManagementBaseObject snapshotParameters = virtualSystemSnapshotService.GetMethodParameters("CreateSnapshot");
            // WMI method parameters take the object path string, not the object itself.
            snapshotParameters["AffectedSystem"] = vm.Path.Path;
            snapshotParameters["SnapshotType"] = 2;
            snapshotParameters["SnapshotSettings"] = "";

            ManagementBaseObject createCoreSnapshotOutParams = virtualSystemSnapshotService.InvokeMethod("CreateSnapshot", snapshotParameters, null);
            Action<int> notify = percent => worker.ReportProgress(percent, "Creating snapshot of VM " + vm["ElementName"] + "...");

            if (WaitForJob(createCoreSnapshotOutParams, virt_scope, notify))
            {
                Tracer.TraceInformation("Snapshot was created successfully.");
            }
            else
                throw new CreateSnapshotFailException();

            snapshotParameters.Dispose();
            createCoreSnapshotOutParams.Dispose();
            virtualSystemSnapshotService.Dispose();
        }

        /// <summary>
        /// Follows the Msvm_MostCurrentSnapshotInBranch association from the VM, in the Antecedent
        /// role, to Msvm_VirtualSystemSettingData in the Dependent role. The loop keeps the last
        /// object enumerated, so the result is null when no snapshot is related, and
        /// ExportSystemDefinitionSnapshots rejects that null.
        /// </summary>
        public ManagementObject GetLastVirtualSystemSnapshot(ManagementObject vm)
        {
            ManagementObjectCollection objectCollection = vm.GetRelated(
                "Msvm_VirtualSystemSettingData",
                "Msvm_MostCurrentSnapshotInBranch", null, null,
                "Dependent", "Antecedent", false, null);

            ManagementObject result = null;

            foreach (ManagementObject snapshotSettingDataObject in objectCollection)
            {
                Tracer.TraceInformation("The snapshot of VM {0} is found", snapshotSettingDataObject["ElementName"]);
                result = snapshotSettingDataObject;
            }
            return result;
        }

        /// <summary>
        /// Exports the VM's definition for the given snapshot into exportDirectory on the host
        /// through ExportSystemDefinition, blocking with progress reports until the job ends. A
        /// null snapshot throws before any WMI call is made; a failed job throws
        /// ExportVmFailException with the VM's ElementName.
        /// </summary>
        public void ExportSystemDefinitionSnapshots(ManagementObject vm, ManagementObject snapshotSettingData, string exportDirectory, BackgroundWorker worker)
        {
            if (snapshotSettingData == null)
            {
                Tracer.TraceError("ExportSystemDefinitionSnapshots error: there are not snapshots in the VM to be exported...");
                throw new Exception("There are not snapshots in the VM to be exported...");
            }

            ManagementObject virtualSystemManagementService = GetServiceObject(virt_scope, "Msvm_VirtualSystemManagementService");
            ManagementBaseObject exportSystemDefinitionParameters = virtualSystemManagementService.GetMethodParameters("ExportSystemDefinition");
            exportSystemDefinitionParameters["ComputerSystem"] = vm.Path.Path;
            exportSystemDefinitionParameters["ExportDirectory"] = exportDirectory;
            // ExportSettingData is an embedded-instance string, so the settings are passed as
            // serialized text rather than as an object path.
            exportSystemDefinitionParameters["ExportSettingData"] = GetVirtualSystemExportSettingDataInstance(virt_scope, snapshotSettingData);

            var exportSystemDefinitionOutParams = virtualSystemManagementService.InvokeMethod("ExportSystemDefinition", exportSystemDefinitionParameters, null);

            Action<int> notify = percent => worker.ReportProgress(percent, "Exporting snapshot of VM " + vm["ElementName"] + "...");

            if (WaitForJob(exportSystemDefinitionOutParams, virt_scope, notify))
            {
                Tracer.TraceInformation("VM '{0}' were exported successfully.", vm["ElementName"]);
            }
            else
            {
                Tracer.TraceError("Failed to export VM {0}", vm["ElementName"]);
                throw new ExportVmFailException((string)vm["ElementName"]);
            }
            exportSystemDefinitionParameters.Dispose();
            exportSystemDefinitionOutParams.Dispose();
            virtualSystemManagementService.Dispose();
        }


        /// <summary>
        /// Builds an Msvm_VirtualSystemExportSettingData instance in memory only, never saving it
        /// on the host. It fills in the copy options and the snapshot's path, then returns the
        /// instance serialized as CIM DTD 2.0 XML for use as an embedded instance.
        /// </summary>
        private static string GetVirtualSystemExportSettingDataInstance(ManagementScope scope, ManagementObject snapshotSettingData)
        {
            ManagementPath exportSettingDataInstancePath = new ManagementPath("Msvm_VirtualSystemExportSettingData");
            ManagementClass exportSettingDataInstanceClass = new ManagementClass(scope, exportSettingDataInstancePath, null);
            ManagementObject exportSettingDataInstance = exportSettingDataInstanceClass.CreateInstance();
            exportSettingDataInstance["CopySnapshotConfiguration"] = 2;
            exportSettingDataInstance["CreateVmExportSubdirectory"] = true;
            exportSettingDataInstance["SnapshotVirtualSystem"] = snapshotSettingData.Path.Path;
            string result = exportSettingDataInstance.GetText(TextFormat.CimDtd20);
            exportSettingDataInstance.Dispose();
            exportSettingDataInstanceClass.Dispose();
            return result;
        }

        /// <summary>
        /// Removes the given snapshot through Msvm_VirtualSystemSnapshotService and waits for the
        /// job with progress reports. Unlike CreateSnapshot and the export method, a failed job is
        /// only traced and the method returns normally.
        /// </summary>
        public void DestroySnapshot(ManagementObject snapshotSettingData, BackgroundWorker worker)
        {
            const string destroySnapshot = "DestroySnapshot";

            ManagementObject virtualSystemSnapshotService = GetServiceObject(virt_scope, "Msvm_VirtualSystemSnapshotService");

            ManagementBaseObject destroySnapshotInParams = virtualSystemSnapshotService.GetMethodParameters(destroySnapshot);
            destroySnapshotInParams["AffectedSnapshot"] = snapshotSettingData.Path.Path;
            ManagementBaseObject destroySnapshotOutParams = virtualSystemSnapshotService.InvokeMethod(destroySnapshot, destroySnapshotInParams, null);
           
            Action<int> notify = percent => worker.ReportProgress(percent, "Destroing snapshot of VM " + snapshotSettingData["ElementName"] + "...");

            // wait for job finish
            if (WaitForJob(destroySnapshotOutParams, virt_scope, notify))
            {
                Tracer.TraceInformation("Snapshot was destroyed successfully.");
            }
            else
            {
                Tracer.TraceError("Failed to destroy snapshot VM");    
            }

            destroySnapshotInParams.Dispose();
            destroySnapshotOutParams.Dispose();
            virtualSystemSnapshotService.Dispose();
        }
    }
}
