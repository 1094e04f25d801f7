using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.HyperV
{
    /// <summary>
    /// The Hyper-V platform over HyperVManager: the target of the ESX routes and the source of the
    /// Hyper-V to AWS and Azure ones.
    /// </summary>
    public sealed class HyperVProvider : IPlatformProvider
    {
        private HyperVManager manager;
        private string address;
        private string userName;
        private string password;

        public string GetUsername()
        {
            return userName;
        }

        public string GetPassword()
        {
            return password;
        }

        public void Authenticate()
        {
            Authenticate(address, userName, password);
        }

        /// <summary>
        /// Connects to the host; a host that can't be reached or read throws, and the previous
        /// connection is kept.
        /// </summary>
        public void Authenticate(string address, string userName, string password)
        {
            HyperVManager connected = new HyperVManager(address, userName, password);

            Dispose();
            manager = connected;
            this.address = address;
            this.userName = userName;
            this.password = password;
        }

        private HyperVManager Manager
        {
            get
            {
                if (manager == null)
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Not connected to a Hyper-V host"));
                return manager;
            }
        }

        public object GetPropertyValue(PlatformProperties property, params object[] parameters)
        {
            throw new NotSupportedException();
        }

        public ManagedEntity GetHostConfiguration()
        {
            HostConfiguration configuration = new HostConfiguration()
            {
                Name = Manager.HyperVHost,
                Id = Manager.HostId.ToString(),
                AvailableSpaceMB = Manager.AvailableSpaceMB,
                OSCaption = Manager.OSCaption,
                TotalPhysicalCores = (int)Manager.GetTotalPhysicalCores(),
                DefaultVMLocation = Manager.GetDefaultVMLocation(),
                DefaultVHDLocation = Manager.GetDefaultVHDLocation(),
                VirtualNetworks = Manager.GetVirtualNetworks()
            };

            ManagedEntity host = new ManagedEntity(ManagedEntity.HyperVHostSystemType, configuration.Id, configuration.Name);
            host.Properties[ManagedEntity.PropertyHostConfiguration] = configuration;
            return host;
        }

        public ManagementScope GetManagementScope()
        {
            return Manager.Scope;
        }

        public ReadOnlyCollection<ManagedEntity> EnumManagementContainers()
        {
            return Manager.GetVMs().AsReadOnly();
        }

        /// <summary>
        /// The id of the machine with this display name, or null; managementPath is not used.
        /// </summary>
        public string FindGuest(string managementPath, string name)
        {
            using (ManagementObject vm = Manager.FindVM(name))
            {
                return vm == null ? null : vm["Name"] as string;
            }
        }

        public GuestConfiguration GetGuestConfiguration(string id)
        {
            ManagedEntity vm = Manager.GetVMs().FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (vm == null)
                ExceptionPolicy.RaiseException(new ArgumentException("No virtual machine has the id " + id, "id"));

            GuestConfiguration config = Manager.GetGuestConfiguration(id);
            config.Name = vm.Name;
            return config;
        }

        public bool SetGuestState(string guestId, GuestState state)
        {
            string errors;
            bool result = Manager.ChangeGuestState(guestId, state, out errors);
            if (!result)
                Tracer.TraceError("HyperVProvider.SetGuestState failed: {0}", errors);
            return result;
        }

        public bool GetGuestHardDisks(GuestConfiguration configuration, string targetPath, BackgroundWorker worker)
        {
            throw new NotSupportedException();
        }

        public bool CleanupGuestVolume(string physicalPath)
        {
            throw new NotSupportedException();
        }

        public bool CleanupGuestConfiguration(GuestConfiguration config)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Makes a configuration read from another platform fit CreateVM: BIOS, CPU (with Hyper-V's
        /// weight and limit) and adapters present; the two IDE controllers of a new generation 1
        /// machine found by address, SCSI controllers added (one at least, which generation 2
        /// drives need); every disk and adapter new; DVD drives empty (the source's media are not on this
        /// host); MAC addresses as Hyper-V writes them; switches taken in order from UseNetwork. On
        /// generation 2 the IDE drives move to SCSI.
        /// </summary>
        public bool FixupGuestConfiguration(GuestConfiguration config)
        {
            if (config == null)
                return false;

            if (config.Bios == null)
                config.Bios = new BIOS();
            if (config.CPU == null)
                config.CPU = new CPU(1, (long)Manager.GetTotalPhysicalCores());
            if (config.CPU.Weight == 0)
                config.CPU.Weight = 100;
            if (config.CPU.Limit == 0)
                config.CPU.Limit = 100000;
            // Hyper-V takes memory in even megabytes.
            config.Memory += config.Memory % 2;

            List<Controller> ideControllers = (config.IDEControllers ?? new Controller[0]).OrderBy(c => c.Address).ToList();
            while (ideControllers.Count < 2)
                ideControllers.Add(new GuestIDEController());
            if (ideControllers.Count > 2)
                return false;
            for (int i = 0; i < ideControllers.Count; i++)
            {
                ideControllers[i].Address = i.ToString();
                ideControllers[i].Path = null;
                ideControllers[i].Status = DeviceStatus.Existing | (ideControllers[i].Disks.Count > 0 ? DeviceStatus.Modified : DeviceStatus.None);
            }

            List<Controller> scsiControllers = (config.SCSIControllers ?? new Controller[0]).ToList();
            if (scsiControllers.Count == 0)
                scsiControllers.Add(new GuestSCSIController());
            if (scsiControllers.Count > 4)
                return false;
            foreach (Controller controller in scsiControllers)
            {
                controller.Path = null;
                controller.Status = DeviceStatus.Added;
            }
            // A generation 2 machine has no IDE controllers: their drives go to the first SCSI one.
            if (config.Generation == 2)
            {
                foreach (DiskDrive disk in ideControllers.SelectMany(c => c.Disks).ToList())
                    scsiControllers[0].AddDisk(disk);
                ideControllers.Clear();
            }

            foreach (Controller controller in ideControllers.Concat(scsiControllers))
            {
                List<string> used = new List<string>();
                foreach (DiskDrive disk in controller.Disks)
                {
                    int slot;
                    if (!int.TryParse(disk.Address, out slot) || slot < 0 || slot >= controller.MaxChannels || used.Contains(disk.Address))
                        disk.Address = Enumerable.Range(0, controller.MaxChannels).Select(n => n.ToString()).FirstOrDefault(n => !used.Contains(n));
                    if (disk.Address == null)
                        return false;
                    used.Add(disk.Address);

                    if (disk is GuestDVDDrive)
                        disk.Connection = null;
                    disk.Path = null;
                    disk.ExtentPath = null;
                    disk.ExtentInstanceId = null;
                    disk.Status = DeviceStatus.Added;
                }
            }

            config.IDEControllers = ideControllers.ToArray();
            config.SCSIControllers = scsiControllers.ToArray();

            string[] networks = (config.UseNetwork ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
            NetworkAdapter[] adapters = config.NetworkAdapters ?? new NetworkAdapter[0];
            for (int i = 0; i < adapters.Length; i++)
            {
                adapters[i].VirtualSwitchName = i < networks.Length ? networks[i] : null;
                adapters[i].Address = adapters[i].Address == null ? null : adapters[i].Address.Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
                adapters[i].Path = null;
                adapters[i].VirtualSwitchPortPath = null;
                adapters[i].Status = DeviceStatus.Added;
            }
            config.NetworkAdapters = adapters;

            return true;
        }

        /// <summary>
        /// Creates the machine and sets config.Id; the host's errors go to the trace.
        /// </summary>
        public bool DeployGuest(GuestConfiguration config)
        {
            string errors;
            bool result = Manager.CreateVM(config, out errors);
            if (!result)
                Tracer.TraceError("HyperVProvider.DeployGuest failed: {0}", errors);
            return result;
        }

        /// <summary>
        /// A new object on each call (callers change it): dynamic VHD disks in the host's default
        /// folders.
        /// </summary>
        public PlatformDefaults GetDefaultSettings()
        {
            return new PlatformDefaults()
            {
                VirtualDiskFormat = DiskFormat.VHD_THIN,
                DefaultGuestLocation = Manager.GetDefaultVMLocation(),
                DefaultGuestDiskLocation = Manager.GetDefaultVHDLocation()
            };
        }

        /// <summary>
        /// Nothing to impersonate here: the host's folders are reached with this process's own
        /// rights, so there is no context (null, which the converters accept).
        /// </summary>
        public ImpersonationContext Impersonate()
        {
            return null;
        }

        public void RevertImpersonation(ImpersonationContext context)
        {
        }

        public string GetRemoteSharePath(string hostPath)
        {
            return Manager.GetRemoteSharePath(hostPath);
        }

        /// <summary>
        /// Snapshots the machine, exports that snapshot into exportDirectory and removes the
        /// snapshot again; returns the export's folder, exportDirectory\&lt;machine name&gt;.
        /// </summary>
        public string ExportSnapshot(string guestId, string exportDirectory, BackgroundWorker worker)
        {
            WmiTools.WmiProvider wmi = Manager.wmiProvider;
            using (ManagementObject vm = wmi.GetVM(guestId))
            {
                if (vm == null)
                    ExceptionPolicy.RaiseException(new ArgumentException("No virtual machine has the id " + guestId, "guestId"));

                wmi.CreateSnapshot(vm, worker);
                ManagementObject snapshot = wmi.GetLastVirtualSystemSnapshot(vm);
                try
                {
                    wmi.ExportSystemDefinitionSnapshots(vm, snapshot, exportDirectory, worker);
                }
                finally
                {
                    if (snapshot != null)
                        wmi.DestroySnapshot(snapshot, worker);
                }

                return Path.Combine(exportDirectory, (string)vm["ElementName"]);
            }
        }

        /// <summary>
        /// The files ("name.ext") of a folder of the host.
        /// </summary>
        public IEnumerable<string> GetFiles(string hostDirectory)
        {
            return Manager.wmiProvider.GetFiles(hostDirectory);
        }

        /// <summary>
        /// Deletes an export folder of the host; null (no export was made) does nothing.
        /// </summary>
        public void DeleteExportDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            uint result = Manager.wmiProvider.DeleteDirectory(path);
            if (result != WmiTools.ReturnCode.Completed)
                Tracer.TraceError("HyperVProvider.DeleteExportDirectory: '{0}' not deleted, code {1}", path, result);
        }

        public void Dispose()
        {
            if (manager != null)
            {
                manager.Dispose();
                manager = null;
            }
        }
    }
}
