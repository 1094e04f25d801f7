/*
 * Collects a Hyper-V host's processor, identity, OS, disk and name facts over WMI once, while it
 * is being constructed, and exposes them as read-only properties. The constructor checks the
 * manager and builds a root\CIMV2 scope for its host. It then calls InitializeHostData, which runs
 * a chain of queries against that one scope and fills each property in turn. Last, it resolves the
 * host's full DNS name. Errors go through ExceptionPolicy, which decides whether construction
 * fails or goes on with partial data.
 */
using System;
using System.Management;
using System.Net;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.HyperV
{
    internal sealed class HyperVHost
    {
        public UInt32 TotalPhysicalCores { get; private set; }

        public String FullDNSName { get; private set; }

        public String NetBiosName { get; private set; }

        public Guid HostId { get; private set; }

        public float AvailableSpaceMB { get; private set; }

        public String OSCaption { get; private set; }

        public String OSVersion { get; private set; }

        
        /// <summary>
        /// Kept after construction because the final DNS lookup needs the host name again.
        /// </summary>
        private readonly HyperVManager manager;
        /// <summary>
        /// Assigned once in the constructor and shared by every query in InitializeHostData.
        /// </summary>
        private readonly ManagementScope scope;


		/// <summary>
		/// Does nothing, and only the public constructor chains to it.
		/// </summary>
		private
		HyperVHost()
        {
        }

        public
        HyperVHost(HyperVManager manager)
			: this()
        {
            // The || short-circuits, so a null manager is refused before its HyperVHost is read.
            // An empty host name is refused as well.
            if (manager == null || String.IsNullOrEmpty(manager.HyperVHost))
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid manager", "manager"));
            }

            this.manager = manager;
        	// For example, host "HV01" gives \\HV01\root\CIMV2, and "." gives \\.\root\CIMV2.
        	string scopeString = @"\\" + this.manager.HyperVHost + @"\root\CIMV2";
            // A local target, meaning "." or this machine's name in any letter case, gets default
            // options. WMI rejects user credentials on local connections. A remote target takes
            // its connection options from the manager's scope.
            if(this.manager.HyperVHost == "." || String.Equals(Environment.MachineName, this.manager.HyperVHost, StringComparison.OrdinalIgnoreCase))
            {
                scope = new ManagementScope(scopeString);
            }
            else
            {
                scope = new ManagementScope(scopeString, manager.Scope.Options);
            }
            
            // Runs last because its queries depend on scope and manager being set.
            InitializeHostData();
        }

        private
        void
        InitializeHostData()
        {
            // Counted locally and published only after the try block, so a swallowed error can
            // reset it to 0.
            UInt32 cpus = 0;
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT NumberOfCores FROM Win32_Processor");
                using(var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // Sums over all processor rows. For example, two sockets with 8 cores each
                        // give 16.
                        cpus += (UInt32)queryObj["NumberOfCores"];
                        queryObj.Dispose();
                    }
                }

                query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        using (queryObj)
                        {
                            String uuid = Utils.GetPropertyValue<String>(queryObj, "UUID");

                            if (!String.IsNullOrEmpty(uuid))
                            {
                                HostId = new Guid(uuid);
                            }
                            // Only the first product row is read. An empty UUID leaves HostId as
                            // Guid.Empty.
                            break;
                        }
                    }
                }

                // If several rows come back, the last one sets the caption and version.
                query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        using (queryObj)
                        {
                            OSCaption = Utils.GetPropertyValue<String>(queryObj, "Caption");
                            OSVersion = Utils.GetPropertyValue<String>(queryObj, "Version");
                        }
                    }
                }

                query = new ObjectQuery("SELECT * FROM Win32_DiskDrive");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // The total runs over every disk, and AvailableSpaceMB is set after each one,
                    // so it ends as the free space of all the host's disks.
                    ulong freeSpace = 0;
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        using (queryObj)
                        {
                            String index = Convert.ToString(Utils.GetPropertyValue<uint>(queryObj, "Index"));
                            ulong size = (Utils.GetPropertyValue<UInt64>(queryObj, "Size") / (1024 * 1024));

                            foreach (ManagementObject partObj in queryObj.GetRelated("Win32_DiskPartition"))
                            {
                                using (partObj)
                                {
                                    foreach (ManagementObject logDiskObj in partObj.GetRelated("Win32_LogicalDisk"))
                                    {
                                        using (logDiskObj)
                                        {
                                            freeSpace += Utils.GetPropertyValue<UInt64>(logDiskObj, "FreeSpace");
                                        }
                                    }
                                }
                            }

                            // Integer division drops fractions before the float cast, so
                            // 1,610,613,000 bytes becomes 1535. With no disks the property keeps
                            // its default of 0.
                            AvailableSpaceMB = (float) (freeSpace / (1024 * 1024));
                        }
                    }
                }

                query = new ObjectQuery("SELECT DNSHostName FROM Win32_ComputerSystem");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        using (queryObj)
                        {
                            // The DNSHostName of the first computer-system row is stored as
                            // NetBiosName.
                            NetBiosName = Utils.GetPropertyValue<String>(queryObj, "DNSHostName");
                            break;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // An access denial is rethrown whatever the policy returns.
                ExceptionPolicy.HandleException(e);
                throw;
            }
            catch (Exception e)
            {
                // Other errors are rethrown only when the policy asks for it. Otherwise
                // construction goes on. Properties set before the failure keep their values, while
                // the core count is reset to 0 even if some cores were already summed.
                if (ExceptionPolicy.HandleException(e))
                {
                    throw;
                }
                cpus = 0;
            }

            TotalPhysicalCores = cpus;
            // This lookup runs outside the try block, so a resolution failure reaches the caller
            // even when WMI errors were swallowed. "." is this machine, which not every resolver knows
            // by that name.
            FullDNSName = Dns.GetHostEntry(manager.HyperVHost == "." ? Environment.MachineName : manager.HyperVHost).HostName;
        }
    }
}
