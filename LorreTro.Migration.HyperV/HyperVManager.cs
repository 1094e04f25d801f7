/*
 * Drives one Hyper-V host through WMI in the root\virtualization\v2 namespace. It connects, lists
 * switches with their ports, lists virtual machines, reads a machine's configuration into the
 * model, changes a machine's state, and creates a machine from a GuestConfiguration. The
 * constructor must finish first, because every query and object uses the scope it builds. Most
 * changes follow one pattern: get method parameters from Msvm_VirtualSystemManagementService,
 * invoke the method, then poll a job on Started, accept Completed, and trace any other code. Model
 * devices carry DeviceStatus flags that select add, delete or update. Each success writes WMI
 * paths and status back onto the model so later steps can build on them, for example disks
 * parented to their controller's path or switch ports parented to their adapter's path.
 */
#region Using Directives

using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;

using System.Management;
using System.Net.Sockets;

using System.Text;
using LorreTro.Migration.ManagementModelV2;
using Microsoft.Samples.HyperV.Common;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
#endregion

/*
  1. Hyper-V management classes can be found here - http://msdn.microsoft.com/en-us/library/cc136992(VS.85).aspx
*/

namespace LorreTro.Migration.HyperV
{
    /// <summary>
    /// Holds one WMI connection, a scope plus a WmiProvider, to a single host. It lazily caches the
    /// management service object and the summary method parameters, and Dispose releases only those
    /// two cached objects. The public methods are the entry points. The private helpers below them
    /// assume the scope has already been built.
    /// </summary>
    internal sealed class HyperVManager : IDisposable
    {
        #region private members
        /// <summary>
        /// WMI class names passed to GetEthernetPort. GetEthernetPort compares the class name
        /// against the internal one to decide whether an endpoint counts as an internal or an
        /// external connection.
        /// </summary>
        private const string ExternalEthernetPortName = "Msvm_ExternalEthernetPort";
        private const string InternalEthernetPortName = "Msvm_InternalEthernetPort";

        // virtual switch port settings data
        private const string EmulatedEthernetPortSettingDataName = "Msvm_EmulatedEthernetPortSettingData";
        /// <summary>
        /// BuildPortMap queries the synthetic class first and the emulated one second.
        /// EnumerateSettings tags each connection it finds by comparing the class it is scanning
        /// against this name.
        /// </summary>
        private const string SyntheticEthernetPortSettingDataName = "Msvm_SyntheticEthernetPortSettingData";

        /// <summary>
        /// Method name shared by ChangeGuestState, which calls it on a virtual machine, and
        /// RequestJobTermination, which calls it on a running job.
        /// </summary>
        private const string RequestStateChangeMethod = "RequestStateChange";
        /// <summary>
        /// Output parameter read after every InvokeMethod call. Its value is cast to ReturnCode to
        /// choose between waiting on a job, treating the call as done, and treating it as failed.
        /// </summary>
        private const string ReturnValueParam = "ReturnValue";

        /// <summary>
        /// Cached by the VirtualSystemService property on first use and released by Dispose.
        /// Several helpers fetch their own short-lived service instance instead of using this one.
        /// </summary>
        private ManagementObject virtualSystemService = null;
        /// <summary>
        /// Filled lazily by SummaryInformationMethodParameters from the cached service, so it
        /// cannot be built before that service is found.
        /// </summary>
        private ManagementBaseObject summaryInformationMethodParameters = null;

        private readonly string hostUrl;
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// Used for file sizes on a remote host (GetDiskSize). It is built with the same host and,
        /// for remote hosts, the same user and password as the scope.
        /// </summary>
        public WmiTools.WmiProvider wmiProvider = null;

        /// <summary>
        /// Set once in the constructor. Every query and every object in this class is bound to it,
        /// so they all target the root\virtualization\v2 namespace of hostUrl.
        /// </summary>
        private readonly ManagementScope scope;
        /// <summary>
        /// Built last in the constructor from this manager. HostId, AvailableSpaceMB, OSCaption and
        /// GetTotalPhysicalCores read from it.
        /// </summary>
        private readonly HyperVHost host;
        #endregion

        #region Enumerations
        /// <summary>
        /// Method return values checked after each WMI call. Started means the work continues as a
        /// job that JobCompleted polls. Completed means the call finished synchronously. Every
        /// other value is treated as failure and traced with its number.
        /// </summary>
        enum ReturnCode : uint
        {
            Completed = 0,
            Started = 4096,
            Failed = 32768,
            AccessDenied = 32769,
            NotSupported = 32770,
            Unknown = 32771,
            Timeout = 32772,
            InvalidParameter = 32773,
            SystemInUse = 32774,
            InvalidState = 32775,
            IncorrectDataType = 32776,
            SystemNotAvailable = 32777,
            OutofMemory = 32778,
        }

        enum ValueRange : ushort
        {
            Default = 0,
            Minimum,
            Maximum,
            Increment
        }

        /// <summary>
        /// Compared with the ValueRole of capability relationships. Only the Default entry (0) is
        /// used, to pick the template settings that new resources and feature settings start from.
        /// </summary>
        enum ValueRole : ushort
        {
            Default = 0,
            Minimum,
            Maximum,
            Increment
        }
        #endregion

        /// <summary>
        /// Value type of the map that BuildPortMap builds. For one port connection path it records
        /// whether the owning adapter setting was synthetic or emulated, and the element name of
        /// the virtual system that uses it.
        /// </summary>
        private sealed class PortConnection
        {
            public VPortConnectionType ConnectionType { get; set; }
            public string Connection { get; set; }
            public string ConnectionEndPoint { get; set; }
        }

        #region Initialization
        /// <summary>
        /// Chained from the public constructor through this(); it holds no logic of its own.
        /// </summary>
        private HyperVManager()
        {

        }

        /// <summary>
        /// Builds the scope and WMI provider, then connects by creating HyperVHost. The order
        /// matters: hostUrl must be set before IsLocalHyperVServer is read, and scope and
        /// wmiProvider are assigned before HyperVHost receives this manager. Success is judged by
        /// the host reporting a non-empty NetBiosName.
        /// </summary>
        public HyperVManager(string hostUrl, string user, string password)
            : this()
        {
            // An empty host name is reported through ExceptionPolicy before any connection is
            // attempted.
            if (string.IsNullOrEmpty(hostUrl))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid host", "hostUrl"));
            }

            this.hostUrl = hostUrl;
            // For host hv01 the path becomes \\hv01\root\virtualization\v2. For a local host given
            // as "." it becomes \\.\root\virtualization\v2.
            string path = @"\\" + this.hostUrl + @"\root\virtualization\v2";
            if (this.IsLocalHyperVServer)
            {
                // Local connections carry no ConnectionOptions, so no user or password is sent
                // even when they were passed in.
                this.scope = new ManagementScope(path);
                this.wmiProvider = new WmiTools.WmiProvider(this.hostUrl);
            }
            else
            {
                // Remote connections ask for packet privacy and impersonation. Credentials are
                // attached only when user is non-empty and password is non-null; otherwise no
                // explicit credentials are set on the scope.
                ConnectionOptions options = new ConnectionOptions();
                options.Authentication = AuthenticationLevel.PacketPrivacy;
                options.Impersonation = ImpersonationLevel.Impersonate;
                if (!string.IsNullOrEmpty(user) && password != null)
                {
                    options.Username = user;
                    options.Password = password;
                }

                this.scope = new ManagementScope(path, options);
                // The provider always receives user and password, even when they were not attached
                // to the scope options above.
                this.wmiProvider = new WmiTools.WmiProvider(this.hostUrl, user, password);
            }
            

            // try to connect 
            this.host = new HyperVHost(this);
            // if failed - throw exception
            if (this.host == null || string.IsNullOrEmpty(this.host.NetBiosName))
                ExceptionPolicy.RaiseException(new InvalidOperationException("Can't connect to host"));
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases only the two lazily cached WMI objects and nulls them, so a second Dispose does
        /// nothing. The scope, host and provider are not touched here.
        /// </summary>
        public void Dispose()
        {

            if (this.virtualSystemService != null)
            {
                this.virtualSystemService.Dispose();
                this.virtualSystemService = null;
            }

            if (this.summaryInformationMethodParameters != null)
            {
                this.summaryInformationMethodParameters.Dispose();
                this.summaryInformationMethodParameters = null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the host string exactly as given to the constructor, not a resolved name.
        /// </summary>
        public string HyperVHost
        {
            get { return this.hostUrl; }
        }

        public ManagementScope Scope
        {
            get { return this.scope; }
        }

        public bool IsLocalHyperVServer
        {
            get
            {
                return this.hostUrl == "." ||
                       string.Equals(Environment.MachineName, this.hostUrl, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals("localhost", this.hostUrl, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals("127.0.0.1", this.hostUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

       
        /// <summary>
        /// This property and the two below fall back to Guid.Empty, 0 and an empty string when no
        /// host object exists.
        /// </summary>
        public Guid HostId
        {
            get
            {
                if (this.host != null)
                    return this.host.HostId;
                return Guid.Empty;
            }
        }

        public float AvailableSpaceMB
        {
            get
            {
                if (this.host != null)
                    return this.host.AvailableSpaceMB;
                return 0f;
            }
        }

        public string OSCaption
        {
            get
            {
                if (this.host != null)
                    return this.host.OSCaption;
                return string.Empty;
            }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// The cores of all the host's processors together (NumberOfCores summed).
        /// </summary>
        public ulong GetTotalPhysicalCores()
        {
            // Unlike HostId and the other host properties, this reads host with no fallback value.
            return this.host.TotalPhysicalCores;
        }

        /// <summary>
        /// Method GetDefaultVMLocation
        /// </summary>
        /// <returns></returns>
        public string GetDefaultVMLocation()
        {
            // The collection is seeded with the wanted key and an empty value, and
            // GetManagementServiceSetting overwrites it in place. If no service setting instance
            // exists, settings[0] is still the empty seed, so the method returns an empty string
            // rather than null.
            NameValueCollection settings = new NameValueCollection();
            settings.Add("DefaultExternalDataRoot", "");
            GetManagementServiceSetting(settings);
            return settings[0];
        }

        /// <summary>
        /// Method GetDefaultVHDLocation
        /// </summary>
        /// <returns></returns>
        public string GetDefaultVHDLocation()
        {
            // Same pattern as GetDefaultVMLocation, for the DefaultVirtualHardDiskPath property.
            NameValueCollection settings = new NameValueCollection();
            settings.Add("DefaultVirtualHardDiskPath", "");
            GetManagementServiceSetting(settings);
            return settings[0];
        }

        /// <summary>
        /// Method GetVirtualNetworks
        /// </summary>
        /// <returns></returns>
        public VirtualNetwork[] GetVirtualNetworks()
        {
            // Each switch becomes one VirtualNetwork whose ports are resolved through
            // GetVirtualNetworkPorts. That method builds its port map again for every switch.
            List<VirtualNetwork> networks = new List<VirtualNetwork>();

            ObjectQuery switchQuery = new ObjectQuery("SELECT * FROM Msvm_VirtualEthernetSwitch");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, switchQuery))
            {
                foreach (ManagementObject virtualSwitch in searcher.Get())
                {
                    // Each switch object is disposed once its values are copied into the model.
                    using (virtualSwitch)
                    {
                        // The switch's Name property serves both as the Id and as the key that
                        // GetVirtualNetworkPorts matches against each port's SystemName.
                        VirtualNetwork network = new VirtualNetwork(GetVirtualNetworkPorts(virtualSwitch["Name"] as string))
                        {
                            Name = virtualSwitch["ElementName"] as string,
                            Path = virtualSwitch.Path.Path,
                            Id = virtualSwitch["Name"] as string,
                            Description = virtualSwitch["Description"] as string,
                            Status = DeviceStatus.Enabled
                        };
                        networks.Add(network);
                    }
                }
            }
            return networks.ToArray();
        }

        #region Configuration 
        /// <summary>
        /// Method CreateVM
        /// </summary>
        /// <param name="config"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool CreateVM(GuestConfiguration config, out string errors)
        {
            // Defines an empty virtual machine with DefineSystem, then applies floppy, BIOS,
            // memory, CPU, controllers and adapters to it in that fixed order. The first step that
            // fails stops the chain and the half-built machine is destroyed. False is then
            // returned, with any job errors appended to errors.
            errors = string.Empty;

            // Input checks go through ExceptionPolicy. A configuration without a Name is rejected
            // because the name becomes the machine's ElementName.
            if (config == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("config"));

            if (string.IsNullOrEmpty(config.Name))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid configuration", "config"));

            bool result = false;
            // Reading VirtualSystemService here also fills the cache. If the host exposes no
            // management service, nothing is created and the method returns false.
            if (this.VirtualSystemService == null)
            {
                Tracer.TraceError("HyperVManager.CreateVM: failed to obtain Msvm_VirtualSystemManagementService.");
                return false;
            }

            using (ManagementBaseObject inParams = this.VirtualSystemService.GetMethodParameters("DefineSystem"))
            {
                // No resources are passed at definition time; every device is added afterwards by
                // the Update helpers.
                inParams["ResourceSettings"] = null;

                // The system settings are passed as embedded CIM text produced by
                // GetVirtualSystemGlobalSettingDataInstance.
                inParams["SystemSettings"] = GetVirtualSystemGlobalSettingDataInstance(config);

                using (ManagementBaseObject outParams = this.VirtualSystemService.InvokeMethod("DefineSystem", inParams, null))
                {
                    // A Started result is a job that JobCompleted polls until it ends. Only after
                    // that is the new machine treated as defined.
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                    {
                        result = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.CreateVM failed, error code {0}", outParams[ReturnValueParam]);
                    }

                    // The resulting system path is required. A successful return code with an
                    // empty path is still treated as failure.
                    string definedSystemPath = null;
                    if (result)
                    {
                        definedSystemPath = outParams["ResultingSystem"] as string;
                        if (string.IsNullOrEmpty(definedSystemPath))
                            result = false;
                    }

                    if (result)
                    {
                        // The defined machine and its realized settings data are opened once and
                        // shared by all the Update helpers below.
                        using (ManagementObject definedSystem = new ManagementObject(scope, new ManagementPath(definedSystemPath), null))
                        {
                            using (ManagementObject systemSettings = GetSystemSettingsData(definedSystem["name"] as string))
                            {
                                // Generation 2 skips IDE controllers and passes true to
                                // UpdateBIOS, so the legacy boot settings are left alone. Any
                                // other generation, including 1, also updates IDE controllers
                                // before the SCSI ones.
                                switch (config.Generation)
                                {
                                    case 2:
                                        // The || chain short-circuits, so a failing step skips all
                                        // later ones. For example, if UpdateMemory fails, CPU,
                                        // controller and adapter changes are never attempted.
                                        if (!UpdateFloppy(definedSystem, this.VirtualSystemService, config.FloppyDisk, ref errors) ||
                                            !UpdateBIOS(definedSystem, systemSettings, this.VirtualSystemService, config.Bios, true, ref errors) ||
                                            !UpdateMemory(definedSystem, systemSettings, this.VirtualSystemService, (ulong)config.Memory, ref errors) ||
                                            !UpdateCPU(definedSystem, systemSettings, this.VirtualSystemService, config.CPU, ref errors) ||
                                            !UpdateControllers(definedSystem, this.VirtualSystemService, config.SCSIControllers, ref errors) ||
                                            !UpdateNetworkAdapters(definedSystem, systemSettings, this.VirtualSystemService, config.NetworkAdapters, ref errors))
                                        {
                                            string unused;
                                            // Destroy errors go to a separate local string so that
                                            // errors keeps the message of the step that failed.
                                            DestroyVirtualSystem(definedSystemPath, this.VirtualSystemService, out unused);
                                            result = false;
                                        }
                                        break;
                                    default:
                                        if (!UpdateFloppy(definedSystem, this.VirtualSystemService, config.FloppyDisk, ref errors) ||
                                       !UpdateBIOS(definedSystem, systemSettings, this.VirtualSystemService, config.Bios, false, ref errors) ||
                                       !UpdateMemory(definedSystem, systemSettings, this.VirtualSystemService, (ulong)config.Memory, ref errors) ||
                                       !UpdateCPU(definedSystem, systemSettings, this.VirtualSystemService, config.CPU, ref errors) ||
                                       !UpdateControllers(definedSystem, this.VirtualSystemService, config.IDEControllers, ref errors) ||
                                       !UpdateControllers(definedSystem, this.VirtualSystemService, config.SCSIControllers, ref errors) ||
                                       !UpdateNetworkAdapters(definedSystem, systemSettings, this.VirtualSystemService, config.NetworkAdapters, ref errors))
                                        {
                                            string unused;
                                            DestroyVirtualSystem(definedSystemPath, this.VirtualSystemService, out unused);
                                            result = false;
                                        }
                                        break;
                                }
                                
                               

                                if (result)
                                {
                                    // On success the caller's configuration receives two values.
                                    // The machine's Name is what later calls such as
                                    // ChangeGuestState and GetGuestConfiguration take as id;
                                    // ElementName is the display name the host stored.
                                    config.Id = definedSystem["name"] as string;
                                    config.Name = definedSystem["ElementName"] as string;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Method ChangeGuestState
        /// </summary>
        /// <param name="id"></param>
        /// <param name="newState"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool ChangeGuestState(string id, GuestState newState, out string errors)
        {
            // Asks the machine to move to newState through RequestStateChange and reports whether
            // the host accepted and finished the change.
            errors = string.Empty;

            if (string.IsNullOrEmpty(id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid id", "id"));

            bool result = false;
            // GetVM matches on the machine's Name, which is the value CreateVM writes back as
            // config.Id.
            ManagementObject managementObject = GetVM(id);
            if (managementObject == null)
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to find virtual machine"));

            using (ManagementBaseObject inParams = managementObject.GetMethodParameters(RequestStateChangeMethod))
            {
                // The GuestState value is passed as is, so its numeric values must be ones the
                // host accepts for RequestedState.
                inParams["RequestedState"] = newState;

                using (ManagementBaseObject outParams = managementObject.InvokeMethod(RequestStateChangeMethod, inParams, null))
                {
                    // A started job is waited on, so the machine has reached the new state (or
                    // failed to) when this method returns.
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                    {
                        result = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ChangeGuestState failed, error code {0}", outParams[ReturnValueParam]);
                    }
                }
            }

            return result;
        }
        #endregion
        #endregion

        #region Virtual system
        /// <summary>
        /// Looked up on first access and cached in virtualSystemService. If no instance is found
        /// the field stays null, so the lookup runs again on the next access.
        /// </summary>
        private ManagementObject VirtualSystemService
        {
            get
            {
                if (this.virtualSystemService == null)
                {
                    this.virtualSystemService = GetManagementService("Msvm_VirtualSystemManagementService");
                }
                return this.virtualSystemService;
            }
        }

        /// <summary>
        /// Built lazily from the cached service, so it depends on VirtualSystemService being
        /// available. Dispose releases it.
        /// </summary>
        private ManagementBaseObject SummaryInformationMethodParameters
        {
            get
            {
                if (this.summaryInformationMethodParameters == null)
                    this.summaryInformationMethodParameters = this.VirtualSystemService.GetMethodParameters("GetSummaryInformation");

                return this.summaryInformationMethodParameters;
            }
        }

        /// <summary>
        /// Escapes backslashes first and quotes second, so the backslash added before a quote is
        /// not doubled. Example: a'b\c becomes a\'b\\c. Null and empty values are returned
        /// unchanged.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Method GetManagementService
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        private ManagementObject GetManagementService(string className)
        {
            // Returns the first instance of className in the scope, or null when there is none.
            // The caller owns the returned object.
            ManagementObject virtualSystemService = null;
            using (ManagementClass vsManagementImpl = new ManagementClass(scope, new ManagementPath(className), null))
            {
                foreach (ManagementObject vsManagement in vsManagementImpl.GetInstances())
                {
                    virtualSystemService = vsManagement;
                    break;
                }
            }

            return virtualSystemService;
        }

        /// <summary>
        /// Method GetSystemSettingsData
        /// </summary>
        /// <param name="guestId"></param>
        /// <returns></returns>
        private ManagementObject GetSystemSettingsData(string guestId)
        {
            // Returns null for an empty id instead of querying.
            if (string.IsNullOrEmpty(guestId))
                return null;

            // VirtualSystemIdentifier ties the settings to the machine's Name, which its snapshots
            // share, so only the realized settings are taken. The caller disposes them.
            ObjectQuery systemSettingsQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier='{0}' AND VirtualSystemType='Microsoft:Hyper-V:System:Realized'", EscapeWql(guestId)));

            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(scope, systemSettingsQuery))
            {
                // Only the first match is returned.
                foreach (ManagementObject systemSettingsData in searchProcedure.Get())
                {
                    return systemSettingsData;
                }
            }

            return null;
        }

        /// <summary>
        /// Method GetManagementServiceSetting
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        private bool GetManagementServiceSetting(NameValueCollection settings)
        {
            // Fills each key of settings from the first
            // Msvm_VirtualSystemManagementServiceSettingData instance and returns true. It returns
            // false when settings is null or empty, or when no instance exists; in those cases the
            // values are left as they were.
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.GetManagementServiceSetting: invalid properties to obtain.");
                return false;
            }

            ObjectQuery serviceSettings = new ObjectQuery("SELECT * FROM Msvm_VirtualSystemManagementServiceSettingData");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, serviceSettings))
            {
                foreach (ManagementObject sysSetting in searcher.Get())
                {
                    using (sysSetting)
                    {
                        foreach (string key in settings.AllKeys)
                        {
                            // A property that has no value or is not a string ends up as null
                            // through the 'as' cast.
                            settings[key] = sysSetting[key] as string;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new settings instance in memory, never saved on the host, and returns its CIM
        /// DTD 2.0 text for DefineSystem. A null configuration yields null.
        /// </summary>
        private string GetVirtualSystemGlobalSettingDataInstance(GuestConfiguration config)
        {
            if (config == null)
                return null;

            string text;
            ManagementPath settingDataPath = new ManagementPath(@"Msvm_VirtualSystemSettingData");
            using (ManagementClass settingDataClass = new ManagementClass(scope, settingDataPath, null))
            {
                using (ManagementObject systemSettingData = settingDataClass.CreateInstance())
                {
                    systemSettingData["ElementName"] = config.Name;
                    if (!string.IsNullOrEmpty(config.Location))
                        systemSettingData["ConfigurationDataRoot"] = config.Location;

                    // A generation other than 1 sets the subtype from the number, so 2 gives
                    // Microsoft:Hyper-V:SubType:2, and turns secure boot off. Generation 1 keeps
                    // the class default subtype.
                    if (config.Generation != 1)
                    {
                        systemSettingData["VirtualSystemSubType"] = string.Format("Microsoft:Hyper-V:SubType:{0}", config.Generation);
                        systemSettingData["SecureBootEnabled"] = false;
                    }

                    systemSettingData["VirtualSystemType"] = @"Microsoft:Hyper-V:System:Realized";
                    // The startup and shutdown choices are shifted by 2 before being written, so
                    // an enum value of 0 is stored as 2 and 1 as 3.
                    systemSettingData["AutomaticStartupAction"] = 2 + (ushort)config.AutomaticStartupAction;
                    systemSettingData["AutomaticShutdownAction"] = 2 + (ushort)config.AutomaticShutdownAction;
                    // StartupDelay is read as whole seconds: 30 becomes a 30-second TimeSpan,
                    // converted to DMTF interval text.
                    systemSettingData["AutomaticStartupActionDelay"] = ManagementDateTimeConverter.ToDmtfTimeInterval(new TimeSpan(0, 0, (int)config.StartupDelay));
                    
                    text = systemSettingData.GetText(TextFormat.CimDtd20);
                }
            }

            return text;
        }

        /// <summary>
        /// Method JobCompleted
        /// </summary>
        /// <param name="outParams"></param>
        /// <returns></returns>
        private bool JobCompleted(ManagementBaseObject outParams)
        {
            // Convenience overload that discards the error text.
            string errors = string.Empty;
            return JobCompleted(outParams, ref errors);
        }

        /// <summary>
        /// Method JobCompleted
        /// </summary>
        /// <param name="outParams"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private bool JobCompleted(ManagementBaseObject outParams, ref string errors)
        {
            // Convenience overload that discards the numeric error code.
            UInt16 errorCode = 0;
            return JobCompleted(outParams, ref errors, out errorCode);
        }

        /// <summary>
        /// Method JobCompleted
        /// </summary>
        /// <param name="outParams"></param>
        /// <param name="errors"></param>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private bool JobCompleted(
            ManagementBaseObject outParams,
            ref string errors,
            out UInt16 errorCode)
        {
            // Wraps the output parameters in a BackgroundJob and waits on it. It then appends any
            // job error text to errors rather than replacing it, so messages from several steps
            // accumulate.
            errorCode = 0;
            BackgroundJob state = new BackgroundJob(outParams);
            // call internal routine to perform Job waiting
            bool result = JobCompleted(state);

            if (!string.IsNullOrEmpty(state.Errors))
                errors += state.Errors;
            errorCode = state.ErrorCode;
            return result;
        }

        /// <summary>
        /// Method JobCompleted
        /// </summary>
        /// <param name="jobState"></param>
        /// <returns></returns>
        private bool JobCompleted(BackgroundJob jobState)
        {
            // Polls the job named by the Job output parameter until it leaves the Starting and
            // Running states. While waiting it reports progress or requests termination.
            if (jobState == null)
            {
                Tracer.TraceError("HyperVManager.JobCompleted: invalid jobState");
                return false;
            }

            string jobPath = (string)jobState.OutParams["Job"];
            using (ManagementObject Job = new ManagementObject(scope, new ManagementPath(jobPath), null))
            {
                // Get loads the job's current properties before the first state check; the loop
                // calls it again after each sleep.
                Job.Get();

                while ((JobState)Job["JobState"] == JobState.Starting ||
                        (JobState)Job["JobState"] == JobState.Running)
                {
                    // A pending cancel request takes precedence over progress reporting for that
                    // poll.
                    if (jobState.WasCancelRequested && !jobState.PendingTermination)
                    {
                        RequestJobTermination(Job);
                    }
                    else
                    {
                        // Progress is forwarded to the worker, if there is one, once per poll.
                        jobState.PercentComplete = (ushort)Job["PercentComplete"];
                        if (jobState.Worker != null)
                            jobState.Worker.ReportProgress(jobState.PercentComplete);
                    }

                    // Polls once per second, so a running job is noticed as finished up to one
                    // second after it ends.
                    System.Threading.Thread.Sleep(1000);
                    Job.Get();
                }

                // Progress is set to 100 after the loop, whatever the final state.
                jobState.PercentComplete = 100;

                bool success = true;
                // Any end state other than Completed counts as failure. The job's ErrorCode and
                // ErrorDescription are copied into the BackgroundJob for the caller.
                if ((JobState)Job["JobState"] != JobState.Completed)
                {
                    jobState.ErrorCode = (ushort)Job["ErrorCode"];
                    string description = Job["ErrorDescription"] as string;
                    Tracer.TraceError("HyperVManager.JobCompleted failed, error code: {0}, description: {1}", jobState.ErrorCode, description);
                    jobState.Errors += description;
                    success = false;
                }

                return success;
            }
        }

        /// <summary>
        /// Asks a running job to change its state through RequestStateChange. A return of Started
        /// or Completed is accepted; any other code is only traced.
        /// </summary>
        private void RequestJobTermination(ManagementObject job)
        {
            if (job == null)
                return;

            // Exceptions go through ExceptionPolicy.HandleException and are rethrown only when it
            // returns true. Otherwise the polling loop in JobCompleted continues.
            try
            {
                using (ManagementBaseObject inParams = job.GetMethodParameters(RequestStateChangeMethod))
                {
                    inParams["RequestedState"] = 4;
                    using (ManagementBaseObject outParams = job.InvokeMethod(RequestStateChangeMethod, inParams, null))
                    {
                        ReturnCode returnCode = (ReturnCode)outParams[ReturnValueParam];
                        if (returnCode != ReturnCode.Started &&
                            returnCode != ReturnCode.Completed)
                            Tracer.TraceError("HyperVManager.RequestJobTermination failed, error code: {0}", returnCode);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                    throw;
            }
        }

        /// <summary>
        /// Method DestroyVirtualSystem
        /// </summary>
        /// <param name="vmPath"></param>
        /// <returns></returns>
        private bool DestroyVirtualSystem(string vmPath, ManagementObject managementService, out string errors)
        {
            // Deletes the machine at vmPath through DestroySystem. errors is reset first, and any
            // failure code other than InvalidState leaves it empty.
            errors = string.Empty;
            if (string.IsNullOrEmpty(vmPath) || managementService == null)
                return false;

            bool result = false;

            using (ManagementBaseObject inParams = managementService.GetMethodParameters("DestroySystem"))
            {
                inParams["AffectedSystem"] = vmPath;
                using (ManagementBaseObject outParams = managementService.InvokeMethod("DestroySystem", inParams, null))
                {
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                        result = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        // Only InvalidState gets a readable message; other failure codes are only
                        // traced.
                        if (ReturnCode.InvalidState == (ReturnCode)outParams[ReturnValueParam])
                            errors = "Invalid State to Delete";

                        Tracer.TraceError("HyperVManager.DestroyVirtualSystem failed, error code {0}", outParams[ReturnValueParam]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Method ModifySystemSettings
        /// </summary>
        /// <param name="definedSystem"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        private bool ModifySystemSettings(
            ManagementObject managementService,
            ManagementObject definedSystem,
            string settings,
            ref string errors)
        {
            // Submits a whole system settings text through ModifySystemSettings. definedSystem is
            // only checked for null, since the settings text itself identifies its target.
            if (managementService == null || definedSystem == null)
                return false;

            bool result;

            using (ManagementBaseObject inParams = managementService.GetMethodParameters("ModifySystemSettings"))
            {
                inParams["SystemSettings"] = settings;

                using (ManagementBaseObject outParams = managementService.InvokeMethod("ModifySystemSettings", inParams, null))
                {
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                        result = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ModifySystemSettings failed, error code {0}", outParams[ReturnValueParam]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Method ModifySystemResources
        /// </summary>
        /// <param name="vmPath"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        private bool ModifySystemResources(
            ManagementObject managementService,
            string vmPath,
            string[] settings,
            ref string errors)
        {
            // Applies already-serialized resource settings through ModifyResourceSettings and
            // returns whether the call or its job succeeded. vmPath is only checked for being
            // non-empty.
            if (managementService == null || string.IsNullOrEmpty(vmPath))
                return false;

            bool result;

            using (ManagementBaseObject inParams = managementService.GetMethodParameters("ModifyResourceSettings"))
            {
                inParams["ResourceSettings"] = settings;

                using (ManagementBaseObject outParams = managementService.InvokeMethod("ModifyResourceSettings", inParams, null))
                {
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                        result = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ModifySystemResources failed, error code {0}", outParams[ReturnValueParam]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Method RemoveVirtualResources
        /// </summary>
        /// <param name="vmPath"></param>
        /// <param name="resourceSettingsPath"></param>
        /// <returns></returns>
        private bool RemoveVirtualResources(
            ManagementObject managementService,
            string vmPath,
            string resourceSettingsPath,
            ref string errors)
        {
            // Removes one resource setting by path through RemoveResourceSettings. All three
            // inputs must be present, or nothing is sent and the result is false.
            if (managementService == null || string.IsNullOrEmpty(vmPath) || string.IsNullOrEmpty(resourceSettingsPath))
                return false;

            bool result;
            using (ManagementBaseObject inParams = managementService.GetMethodParameters("RemoveResourceSettings"))
            {
                inParams["ResourceSettings"] = new string[] { resourceSettingsPath };

                using (ManagementBaseObject outParams = managementService.InvokeMethod("RemoveResourceSettings", inParams, null))
                {
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                        result = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.RemoveVirtualResources failed, error code {0}", outParams[ReturnValueParam]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the type, subtype and other-type from the model object and looks up the host's
        /// default settings template for it.
        /// </summary>
        private ManagementObject GetResourceAllocationSettingDataDefault(Resource resource)
        {
            if (resource == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("resource"));

            return GetResourceAllocationSettingDataDefault(resource.ResourceType, resource.ResourceSubtype, resource.OtherResourceType);
        }

        /// <summary>
        /// Returns the default resource settings template for a resource kind. It looks at the
        /// first pool of that type, that pool's allocation capabilities, and the relationship whose
        /// ValueRole is Default. It returns null when no such pool or default exists. The object is
        /// an in-memory template that the caller edits, serializes and disposes.
        /// </summary>
        private ManagementObject GetResourceAllocationSettingDataDefault(ResourceType resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject resourceAllocationDefault = null;
            String resourcePool;
            // For ResourceType.Other the pool is matched on OtherResourceType with a null subtype;
            // for every other type it is matched on the subtype with a null OtherResourceType.
            if (resourceType == ResourceType.Other)
            {
                resourcePool = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = '{1}'",
                    (ushort)resourceType, otherResourceType);
            }
            else
            {
                resourcePool = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = null",
                    (ushort)resourceType, resourceSubType);
            }

            ObjectQuery resourcePoolQuery = new ObjectQuery(resourcePool);
            using (ManagementObjectSearcher resourcePoolSearcher = new ManagementObjectSearcher(scope, resourcePoolQuery))
            using (ManagementObjectCollection resourcePoolCollection = resourcePoolSearcher.Get())
            {
                foreach (ManagementObject resourcePoolObject in resourcePoolCollection)
                {
                    using (resourcePoolObject)
                    {
                        using (ManagementObjectCollection resourceCapabilitiesCollection = resourcePoolObject.GetRelated("Msvm_AllocationCapabilities"))
                        {
                            foreach (ManagementObject resourceCapabilities in resourceCapabilitiesCollection)
                            {
                                using (resourceCapabilities)
                                {
                                    using (ManagementObjectCollection settingsDefineCapabilitiesCollection = resourceCapabilities.GetRelationships("Msvm_SettingsDefineCapabilities"))
                                    {
                                        // Capabilities without any relationships are skipped. The
                                        // first one that has some decides the result, whether or
                                        // not a Default entry is among them.
                                        if (settingsDefineCapabilitiesCollection.Count > 0)
                                        {
                                            foreach (ManagementObject relationshipObject in settingsDefineCapabilitiesCollection)
                                            {
                                                using (relationshipObject)
                                                {
                                                    if (Convert.ToInt16(relationshipObject["ValueRole"]) ==
                                                         (int)ValueRole.Default)
                                                    {
                                                        // PartComponent holds the path of the default
                                                        // settings object, which is opened here by path and
                                                        // loaded when its properties are first read.
                                                        resourceAllocationDefault = new ManagementObject(scope, new ManagementPath(relationshipObject["PartComponent"].ToString()), null);
                                                        break;
                                                    }
                                                }
                                            }

                                            break;
                                        }
                                    }
                                }
                            }

                            // This break stops after the first pool, so later pools of the same
                            // type are never examined.
                            break;
                        }
                    }
                }
            }

            return resourceAllocationDefault;
        }

        /// <summary>
        /// Method AddVirtualResource
        /// </summary>
        /// <param name="vmPath"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        private string[] AddVirtualResource(
            ManagementObject managementService,
            string vmPath,
            string[] settings,
            ref string errors)
        {
            // Adds serialized resource settings to the configuration at vmPath and returns the
            // paths of the created settings. It returns null on bad input or on failure. Callers
            // that added one setting check for exactly one returned path.
            if (managementService == null || string.IsNullOrEmpty(vmPath) || settings == null || settings.Length == 0)
                return null;

            bool result;
            string[] resultingResourceSettings = null;

            using (ManagementBaseObject inParams = managementService.GetMethodParameters("AddResourceSettings"))
            {
                inParams["AffectedConfiguration"] = vmPath;
                inParams["ResourceSettings"] = settings;
                using (ManagementBaseObject outParams = managementService.InvokeMethod("AddResourceSettings", inParams, null))
                {
                    if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                        result = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.AddVirtualResource failed, error code {0}", outParams[ReturnValueParam]);
                    }

                    if (result)
                    {
                        resultingResourceSettings = (string[])outParams["ResultingResourceSettings"];
                    }
                }
            }
            return resultingResourceSettings;
        }

        /// <summary>
        /// Finds the first diskette drive setting whose InstanceID begins with Microsoft: followed
        /// by the machine name, and returns its path or null. UpdateFloppy uses this path as the
        /// parent for a new floppy disk.
        /// </summary>
        string FindDisketteDrivePath(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            string path = null;
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ResourceAllocationSettingData WHERE InstanceID Like 'Microsoft:{0}%' AND ResourceSubType = 'Microsoft:Hyper-V:Synthetic Diskette Drive'", systemName));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject settings in searcher.Get())
                {
                    path = settings.Path.Path;
                    settings.Dispose();
                    break;
                }
            }
            return path;
        }

        /// <summary>
        /// Makes the machine's floppy match virtualFloppy. An existing image entry is retargeted if
        /// its path differs (compared ignoring case), or removed if virtualFloppy is empty. With no
        /// entry, an empty virtualFloppy needs no change and a non-empty one is added under the
        /// diskette drive.
        /// </summary>
        private bool UpdateFloppy(
            ManagementObject definedSystem,
            ManagementObject managementService,
            string virtualFloppy,
            ref string errors)
        {
            if (definedSystem == null || managementService == null)
                return false;

            ObjectQuery query = new ObjectQuery(
                string.Format("SELECT * FROM Msvm_ResourceAllocationSettingData WHERE InstanceID Like 'Microsoft:{0}%' AND ResourceSubType = 'Microsoft:Hyper-V:Virtual Floppy Disk'",
                definedSystem["name"] as string));

            ManagementObject virtualFloppyRAD = null;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject settings in searcher.Get())
                {
                    virtualFloppyRAD = settings;
                    break;
                }
            }

            bool result = false;
            if (virtualFloppyRAD != null)
            {
                if (!string.IsNullOrEmpty(virtualFloppy))
                {
                    using (virtualFloppyRAD)
                    {
                        // The current image path is the first element of Connection.
                        string currentVirtualFloppy = ((string[])virtualFloppyRAD["Connection"])[0];
                        if (!string.Equals(currentVirtualFloppy, virtualFloppy, StringComparison.OrdinalIgnoreCase))
                        {
                            virtualFloppyRAD["Connection"] = new string[] { virtualFloppy };
                            string[] settings = new string[] { virtualFloppyRAD.GetText(TextFormat.CimDtd20) };
                            result = ModifySystemResources(managementService, definedSystem.Path.Path, settings, ref errors);
                        }
                        else
                            result = true; // the same state
                    }
                }
                else
                    result = RemoveVirtualResources(managementService, definedSystem.Path.Path, virtualFloppyRAD.Path.Path, ref errors);
            }
            else
            {
                if (string.IsNullOrEmpty(virtualFloppy))
                {
                    result = true; // the same state
                }
                else
                {
                    // A new image setting starts from the host's default floppy disk template and
                    // is parented to the diskette drive.
                    using (ManagementObject floppyDiskRAD = GetResourceAllocationSettingDataDefault(ResourceType.StorageExtent, "Microsoft:Hyper-V:Virtual Floppy Disk", null))
                    {
                        if (floppyDiskRAD == null)
                        {
                            Tracer.TraceError("HyperVManager.UpdateFloppy: failed to obtain resource allocation settings.");
                            return false;
                        }

                        string drivePath = FindDisketteDrivePath(definedSystem["name"] as string);
                        if (string.IsNullOrEmpty(drivePath))
                        {
                            Tracer.TraceError("HyperVManager.UpdateFloppy: failed to obtain diskette drive.");
                            return false;
                        }

                        floppyDiskRAD["Parent"] = drivePath;
                        floppyDiskRAD["Connection"] = new string[] { virtualFloppy };
                        string[] settings = new string[] { floppyDiskRAD.GetText(TextFormat.CimDtd20) };
                        string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                        // Exactly one resulting setting path is expected for the one setting
                        // added.
                        if (resultingSettings == null || resultingSettings.Length != 1)
                        {
                            Tracer.TraceError("HyperVManager.UpdateFloppy: failed to add virtual floppy disk.");
                            return false;
                        }

                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the boot order and NumLock for a legacy BIOS machine and submits the settings.
        /// When the model has no BootOrder, a fixed four-entry order is used.
        /// </summary>
        private bool UpdateBIOS(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, BIOS bios, bool isUEFI, ref string errors)
        {
            if (definedSystem == null || vmSettings == null || managementService == null || bios == null)
                return false;

            // A generation 2 (UEFI) machine has no legacy BIOS boot order or NumLock to set.
            if (isUEFI)
                return true;

            if (bios.BootOrder == null)
            {
                vmSettings["BootOrder"] = new uint[] { 2, 0, 1, 3 };
            }
            else
            {
                vmSettings["BootOrder"] = bios.BootOrder;
            }

            vmSettings["BIOSNumLock"] = bios.NumLock;
            // The settings are both saved with Put and sent through ModifySystemSettings as WMI
            // DTD 2.0 text.
            vmSettings.Put();

            return ModifySystemSettings(managementService, definedSystem, vmSettings.GetText(TextFormat.WmiDtd20), ref errors);
        }

        /// <summary>
        /// Sets VirtualQuantity on the first memory setting only when it differs; an equal value
        /// counts as success without a call. With no memory setting the result is false. The
        /// quantity is written in whatever unit config.Memory holds.
        /// </summary>
        private bool UpdateMemory(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, ulong allocatedMemory, ref string errors)
        {
            if (definedSystem == null || vmSettings == null || managementService == null)
                return false;

            bool result = false;
            using (ManagementObjectCollection memoryResources = vmSettings.GetRelated("Msvm_MemorySettingData"))
            {
                foreach (ManagementObject resource in memoryResources)
                {
                    if ((ulong)resource["VirtualQuantity"] != allocatedMemory)
                    {
                        resource["VirtualQuantity"] = allocatedMemory;
                        string[] settings = new string[] { resource.GetText(TextFormat.CimDtd20) };
                        result = ModifySystemResources(managementService, definedSystem.Path.Path, settings, ref errors);
                    }
                    else
                        result = true; // the same state

                    resource.Dispose();
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes all six processor fields onto the first processor setting and submits them
        /// without comparing with the current values. Returns false when the machine has no
        /// processor setting.
        /// </summary>
        private bool UpdateCPU(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, CPU cpu, ref string errors)
        {
            if (definedSystem == null || vmSettings == null || managementService == null || cpu == null)
                return false;

            bool result = false;
            using (ManagementObjectCollection processorResources = vmSettings.GetRelated("Msvm_ProcessorSettingData"))
            {
                foreach (ManagementObject resource in processorResources)
                {
                    resource["VirtualQuantity"] = cpu.LogicalProcessors;
                    resource["Limit"] = cpu.Limit;
                    resource["Reservation"] = cpu.Reservation;
                    resource["Weight"] = cpu.Weight;
                    resource["LimitCPUID"] = cpu.LimitCPUID;
                    resource["LimitProcessorFeatures"] = cpu.LimitProcessorFeatures;

                    string[] settings = new string[] { resource.GetText(TextFormat.CimDtd20) };
                    result = ModifySystemResources(managementService, definedSystem.Path.Path, settings, ref errors);
                    resource.Dispose();
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves controller.Path when it is empty. The query is narrowed by InstanceId when that
        /// is known, else by Address, else by the controller's Name matched as ElementName. Returns
        /// true when a path is already set or one is found.
        /// </summary>
        private bool FindController(ManagementObject definedSystem, Controller controller)
        {
            if (definedSystem == null || controller == null)
                return false;

            if (!string.IsNullOrEmpty(controller.Path))
                return true;

            StringBuilder queryStr = new StringBuilder(string.Format("SELECT * FROM Msvm_ResourceAllocationSettingData WHERE InstanceID Like 'Microsoft:{0}%' AND ResourceSubType = '{1}'",
                definedSystem["name"] as string,
                controller.ResourceSubtype));

            if (!string.IsNullOrEmpty(controller.InstanceId))
            {
                queryStr.AppendFormat(" And InstanceID='{0}'", EscapeWql(controller.InstanceId));
            }
            else
            {
                if (!string.IsNullOrEmpty(controller.Address))
                {
                    queryStr.AppendFormat(" And Address='{0}'", EscapeWql(controller.Address));
                }
                else
                {
                    queryStr.AppendFormat(" And ElementName='{0}'", EscapeWql(controller.Name));
                }
            }

            ObjectQuery query = new ObjectQuery(queryStr.ToString());

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject settings in searcher.Get())
                {
                    controller.Path = settings.Path.Path;
                    settings.Dispose();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the controller's default template unchanged. It then stores the created setting
        /// path and sets Status to Enabled alone, replacing any other flags.
        /// </summary>
        private bool AddNewController(ManagementObject definedSystem, ManagementObject managementService, Controller controller, ref string errors)
        {
            if (managementService == null || definedSystem == null || controller == null)
                return false;

            using (ManagementObject controllerRAD = GetResourceAllocationSettingDataDefault(controller))
            {
                if (controllerRAD == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewController: failed to obtain resource allocation settings.");
                    return false;
                }

                string[] settings = new string[] { controllerRAD.GetText(TextFormat.CimDtd20) };
                string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                if (resultingSettings == null || resultingSettings.Length != 1)
                {
                    Tracer.TraceError("HyperVManager.AddNewController: failed to add controller resource.");
                    return false;
                }

                controller.Path = resultingSettings[0];
                controller.Status = DeviceStatus.Enabled;
            }

            return true;
        }

        /// <summary>
        /// Deletes every disk of the controller, then the controller itself. A failing disk stops
        /// the method before the controller is touched, and disks earlier in the list stay removed.
        /// </summary>
        private bool DeleteController(ManagementObject definedSystem, ManagementObject managementService, Controller controller, ref string errors)
        {
            if (definedSystem == null || managementService == null || controller == null ||
                string.IsNullOrEmpty(controller.Path))
                return false;

            Tracer.TraceVerbose("HyperVManager.DeleteController: removing all attached disk objects...");
            foreach (DiskDrive disk in controller.Disks)
            {
                if (!DeleteDisk(definedSystem, managementService, disk, ref errors))
                    return false;
            }

            Tracer.TraceVerbose("HyperVManager.DeleteController: removing controller object.");
            bool result = RemoveVirtualResources(managementService, definedSystem.Path.Path, controller.Path, ref errors);
            if (result)
                controller.Status &= ~DeviceStatus.Enabled;

            return result;
        }

        /// <summary>
        /// Removes the disk's storage extent first when ExtentInstanceId is set, then the drive
        /// itself. The extent is addressed by ExtentPath.
        /// </summary>
        private bool DeleteDisk(ManagementObject definedSystem, ManagementObject managementService, DiskDrive disk, ref string errors)
        {
            if (definedSystem == null || disk == null)
                return false;

            if (!string.IsNullOrEmpty(disk.ExtentInstanceId))
            {
                if (!RemoveVirtualResources(managementService, definedSystem.Path.Path, disk.ExtentPath, ref errors))
                {
                    Tracer.TraceError("HyperVManager.DeleteDisk: failed to delete attached disk extent object, error: '{0}'", errors);
                    return false;
                }
            }

            bool result = RemoveVirtualResources(managementService, definedSystem.Path.Path, disk.Path, ref errors);
            if (result)
                disk.Status &= ~DeviceStatus.Enabled;

            return result;
        }

        /// <summary>
        /// Adds a disk in two steps. First the drive is added under the owning controller. Then,
        /// for a disk with a Connection that is not a physical pass-through hard disk, a storage
        /// extent pointing at that file is added. The controller must already have a Path.
        /// </summary>
        private bool AddNewDisk(ManagementObject definedSystem, ManagementObject managementService, DiskDrive disk, ref string errors)
        {
            if (definedSystem == null || managementService == null || disk == null ||
                disk.Owner == null || string.IsNullOrEmpty(disk.Owner.Path))
                return false;

            using (ManagementObject diskRAD = GetResourceAllocationSettingDataDefault(disk))
            {
                if (diskRAD == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewDisk: failed to obtain resource allocation settings for drive.");
                    return false;
                }

                diskRAD["Parent"] = disk.Owner.Path;
                diskRAD["AddressOnParent"] = disk.Address;

                // A physical pass-through hard disk carries its host disk in the drive setting
                // itself.
                if (disk.IsPhysicalDisk && disk is GuestHardDiskDrive && !string.IsNullOrEmpty(disk.HostResource))
                    diskRAD["HostResource"] = new string[] { disk.HostResource };

                string[] settings = new string[] { diskRAD.GetText(TextFormat.CimDtd20) };
                string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                // The assignment inside the condition stores the new drive path on the disk. It
                // must be set before the extent below is parented to it.
                if (resultingSettings == null || resultingSettings.Length != 1 || (disk.Path = resultingSettings[0]) == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewDisk: failed to add drive resource.");
                    return false;
                }
            }

            // Pass-through hard disks and drives with no Connection stop here, and this early
            // return leaves Status unchanged. The && binds tighter than ||.
            if (disk.IsPhysicalDisk && disk is GuestHardDiskDrive || string.IsNullOrEmpty(disk.Connection))
                return true;

            using (ManagementObject diskAllocationRAD = GetResourceAllocationSettingDataDefault(ResourceType.StorageExtent, disk.ExtentResourceSubtype, null))
            {
                if (diskAllocationRAD == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewDisk: failed to obtain resource allocation settings for disk.");
                    return false;
                }

                // The extent's parent is the drive path just created, and its HostResource is the
                // file named in Connection.
                diskAllocationRAD["Parent"] = disk.Path;
                diskAllocationRAD["HostResource"] = new string[] { disk.Connection };
                string[] settings = new string[] { diskAllocationRAD.GetText(TextFormat.CimDtd20) };
                string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                if (resultingSettings == null || resultingSettings.Length != 1)
                {
                    Tracer.TraceError("HyperVManager.AddNewDisk: failed to add disk resource.");
                    return false;
                }

                disk.ExtentPath = resultingSettings[0];
            }

            disk.Status = DeviceStatus.Enabled;
            return true;
        }

        /// <summary>
        /// With a Connection, the drive definition is brought in line first; then the extent is
        /// retargeted when one exists, or created when it does not. Without a Connection, any
        /// extent is removed first; then the drive definition is brought in line. Status becomes
        /// Enabled only on success.
        /// </summary>
        private bool UpdateDisk(ManagementObject definedSystem, ManagementObject managementService, DiskDrive disk, ref string errors)
        {
            if (definedSystem == null || managementService == null || disk == null)
                return false;

            bool result = false;
            if (!string.IsNullOrEmpty(disk.Connection))
            {
                // Pass-through hard disks cannot carry a file Connection, so that combination
                // fails.
                if (disk.IsPhysicalDisk && disk is GuestHardDiskDrive)
                {
                    Tracer.TraceError("HyperVManager.UpdateDisk: invalid disk type.");
                    return false;
                }

                if (!UpdateVirtualDiskResourceSubtype(definedSystem, managementService, disk, ref errors))
                {
                    Tracer.TraceError("HyperVManager.UpdateDisk: failed to update virtual disk definition.");
                    return false;
                }

                if (!string.IsNullOrEmpty(disk.ExtentInstanceId))
                {
                    // The existing extent is opened by ExtentPath and only its HostResource is
                    // replaced.
                    using (ManagementObject diskAllocationRAD = new ManagementObject(scope, new ManagementPath(disk.ExtentPath), null))
                    {
                        diskAllocationRAD["HostResource"] = new string[] { disk.Connection };
                        string[] settings = new string[] { diskAllocationRAD.GetText(TextFormat.CimDtd20) };
                        result = ModifySystemResources(managementService, definedSystem.Path.Path, settings, ref errors);
                    }
                }
                else
                {
                    using (ManagementObject diskAllocationRAD = GetResourceAllocationSettingDataDefault(ResourceType.StorageExtent, disk.ExtentResourceSubtype, null))
                    {
                        if (diskAllocationRAD == null)
                        {
                            Tracer.TraceError("HyperVManager.UpdateDisk: failed to obtain resource allocation settings for disk.");
                            return false;
                        }

                        diskAllocationRAD["Parent"] = disk.Path;
                        diskAllocationRAD["HostResource"] = new string[] { disk.Connection };
                        string[] settings = new string[] { diskAllocationRAD.GetText(TextFormat.CimDtd20) };
                        string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                        if (resultingSettings == null || resultingSettings.Length != 1)
                        {
                            Tracer.TraceError("HyperVManager.UpdateDisk: failed to add disk resource.");
                            return false;
                        }

                        disk.ExtentPath = resultingSettings[0];
                    }

                    result = true;
                }
            }
            else
            {
                // A disk without ExtentInstanceId has no extent to remove and passes this step.
                result = String.IsNullOrEmpty(disk.ExtentInstanceId) || RemoveVirtualResources(managementService, definedSystem.Path.Path, disk.ExtentPath, ref errors);
                if (!result)
                {
                    Tracer.TraceError("HyperVManager.UpdateDisk: failed to remove storage extent.");
                    return false;
                }

                result = UpdateVirtualDiskResourceSubtype(definedSystem, managementService, disk, ref errors);
            }

            if (result)
                disk.Status = DeviceStatus.Enabled;

            return result;
        }

        /// <summary>
        /// Compares the drive setting at disk.Path with the model. The drive is re-created when the
        /// subtype differs (ignoring case), or, for a pass-through hard disk, when the first
        /// HostResource differs. Otherwise nothing changes and the result is true.
        /// </summary>
        private bool UpdateVirtualDiskResourceSubtype(ManagementObject definedSystem, ManagementObject managementService, DiskDrive disk, ref string errors)
        {
            if (definedSystem == null || managementService == null || disk == null)
                return false;

            bool needUpdate = false;
            using (ManagementObject diskRAD = new ManagementObject(scope, new ManagementPath(disk.Path), null))
            {
                string resourceSubType = diskRAD["ResourceSubType"] as string;
                // A drive setting with no subtype stops the update as an unexpected state.
                if (string.IsNullOrEmpty(resourceSubType))
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: unexpected resource subtye.");
                    return false;
                }

                needUpdate = !string.Equals(disk.ResourceSubtype, resourceSubType, StringComparison.OrdinalIgnoreCase);
                if (!needUpdate && disk.IsPhysicalDisk && disk is GuestHardDiskDrive)
                {
                    string[] hostResources = (string[])diskRAD["HostResource"];
                    if (hostResources == null || hostResources.Length == 0 || !string.Equals(hostResources[0], disk.HostResource, StringComparison.OrdinalIgnoreCase))
                        needUpdate = true;
                }
            }

            if (!needUpdate)
                return true;

            // The drive is removed before the new one is added. If the add fails, disk.Path is not
            // updated.
            if (!RemoveVirtualResources(managementService, definedSystem.Path.Path, disk.Path, ref errors))
            {
                Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to remove virtual resource.");
                return false;
            }

            using (ManagementObject diskRAD = GetResourceAllocationSettingDataDefault(disk))
            {
                if (diskRAD == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to obtain resource allocation settings for drive.");
                    return false;
                }

                // The new drive keeps the controller parent and the address, so it takes the same
                // position on the controller.
                diskRAD["Parent"] = disk.Owner.Path;
                diskRAD["AddressOnParent"] = disk.Address;

                if (disk.IsPhysicalDisk && disk is GuestHardDiskDrive && !string.IsNullOrEmpty(disk.HostResource))
                    diskRAD["HostResource"] = new string[] { disk.HostResource };

                string[] settings = new string[] { diskRAD.GetText(TextFormat.CimDtd20) };
                string[] resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                if (resultingSettings == null || resultingSettings.Length != 1 || (disk.Path = resultingSettings[0]) == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to add drive resource.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies each disk's change in list order and stops at the first failure. Added is
        /// checked before Deleted and Modified, so a disk flagged both Added and Deleted is added.
        /// A disk with none of these flags is passed over.
        /// </summary>
        private bool UpdateControllerDisks(ManagementObject definedSystem, ManagementObject managementService, Controller controller, ref string errors)
        {
            if (managementService == null || definedSystem == null || controller == null)
                return false;

            if (controller.Disks == null || controller.Disks.Count == 0)
                return true;

            bool ok = true;
            int i = 0;
            // The loop ends when all disks are done or ok turns false. i advances only after a
            // success, so it counts the disks handled.
            while (i < controller.Disks.Count & ok)
            {
                DiskDrive disk = controller.Disks[i];

                if ((disk.Status & DeviceStatus.Added) == DeviceStatus.Added)
                {
                    if (!AddNewDisk(definedSystem, managementService, disk, ref errors))
                        ok = false;
                }
                else if ((disk.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    if (!DeleteDisk(definedSystem, managementService, disk, ref errors))
                        ok = false;
                }
                else if ((disk.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    if (!UpdateDisk(definedSystem, managementService, disk, ref errors))
                        ok = false;
                }

                if (ok)
                    i++;
            }

            // i is the number of disks handled in order before any failure. With three disks and a
            // failure on the second, i is 1; on full success it equals Count.
            controller.ConfirmDiskChangesSaved(i);

            return ok;
        }

        private bool UpdateControllers(
            ManagementObject definedSystem,
            ManagementObject managementService,
            Controller[] controllers,
            ref string errors)
        {
            // A null controller array counts as failure, which fails CreateVM. An empty one has
            // nothing to change.
            if (definedSystem == null || managementService == null || controllers == null)
                return false;

            // Controllers are processed in array order, and the first failure returns false and
            // leaves later controllers untouched.
            foreach (Controller controller in controllers)
            {
                // This is an exact equality test: only a controller whose Status is Enabled with
                // no other flag is skipped. Enabled together with Modified is still processed.
                if (controller.Status == DeviceStatus.Enabled)
                    continue;

                // An existing controller is located on the host. A newly added one is created
                // unless it is also marked Deleted.
                if ((controller.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                {
                    FindController(definedSystem, controller);
                }
                else if ((controller.Status & DeviceStatus.Added) == DeviceStatus.Added &&
                        (controller.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted)
                {
                    if (!AddNewController(definedSystem, managementService, controller, ref errors))
                        return false;
                }

                // Any controller still without a path, including one flagged both Added and
                // Deleted, is looked up once more. If that lookup fails, the whole update fails.
                if (string.IsNullOrEmpty(controller.Path))
                    FindController(definedSystem, controller);

                if (string.IsNullOrEmpty(controller.Path))
                {
                    Tracer.TraceError("HyperVManager.UpdateControllers: failed to locate controller.");
                    return false;
                }

                // Deleted wins over Modified. Modified walks only the controller's disks, not the
                // controller itself.
                if ((controller.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    if (!DeleteController(definedSystem, managementService, controller, ref errors))
                        return false;
                }
                else if ((controller.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    if (!UpdateControllerDisks(definedSystem, managementService, controller, ref errors))
                        return false;
                }
            }

            return true;
        }

        #region Adapters
        /// <summary>
        /// Adds the adapter's default template with its name, MAC setting and address, and stores
        /// the new path. It then connects the adapter to a switch when VirtualSwitchName is set. A
        /// failed switch connection is only traced: the adapter still counts as added and its port
        /// path is cleared.
        /// </summary>
        private bool AddNewAdapter(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (managementService == null || definedSystem == null || adapter == null)
                return false;

            using (ManagementObject adapterRAD = GetResourceAllocationSettingDataDefault(adapter))
            {
                if (adapterRAD == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to obtain resource allocation settings.");
                    return false;
                }

                string[] resultingSettings = null;
                try
                {
                    adapterRAD["ElementName"] = adapter.Name;
                    adapterRAD["StaticMacAddress"] = adapter.IsStaticMacAddress;
                    adapterRAD["Address"] = adapter.Address;

                    if (adapter is GuestNetworkAdapter)
                        adapterRAD["VirtualSystemIdentifiers"] = new string[] { string.Format("{{{0}}}", Guid.NewGuid()) };

                    string[] settings = new string[] { adapterRAD.GetText(TextFormat.CimDtd20) };

                    resultingSettings = AddVirtualResource(managementService, definedSystem.Path.Path, settings, ref errors);
                }
                catch (Exception e)
                {
                    // If the policy swallows the exception, resultingSettings stays null and the
                    // check below reports failure.
                    if (ExceptionPolicy.HandleException(e))
                        throw;
                }
                
                if (resultingSettings == null || resultingSettings.Length != 1 || (adapter.Path = resultingSettings[0]) == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to add adapter resource.");
                    return false;
                }

                if (!string.IsNullOrEmpty(adapter.VirtualSwitchName) && !CreateNewVirtualSwitchPort(definedSystem, vmSettings, adapter, ref errors))
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to create a virtual switch port.");
                    adapter.VirtualSwitchPortPath = null;
                }
            }

            adapter.Status = DeviceStatus.Enabled;
            return true;
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/cc136953(VS.85).aspx
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private bool DeleteVirtualNICSwitchPort(NetworkAdapter adapter, ref string errors)
        {
            // Removes the adapter's switch port setting through a freshly fetched management
            // service, not the cached one. An adapter with no port path counts as done. On success
            // the path is cleared, so later steps create a new port.
            if (adapter == null)
                return false;

            if (string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                return true;

            bool result = false;
            using (ManagementObject service = GetManagementService("Msvm_VirtualSystemManagementService"))
            {
                if (service == null)
                {
                    Tracer.TraceError("HyperVManager.DeleteVirtualNICSwitchPort: failed to obtain Msvm_VirtualSystemManagementService");
                    return false;
                }

                // The port is the adapter's Ethernet connection setting, removed as a resource.
                using (ManagementBaseObject inParams = service.GetMethodParameters("RemoveResourceSettings"))
                {
                    inParams["ResourceSettings"] = new string[] { adapter.VirtualSwitchPortPath };

                    using (ManagementBaseObject outParams = service.InvokeMethod("RemoveResourceSettings", inParams, null))
                    {
                        if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                            result = JobCompleted(outParams, ref errors);
                        else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                            result = true;
                        else
                        {
                            result = false;
                            Tracer.TraceError("HyperVManager.DeleteVirtualNICSwitchPort failed, error code {0}", outParams[ReturnValueParam]);
                        }
                    }
                }
            }

            if (result)
            {
                adapter.VirtualSwitchPortPath = null;
            }

            return result;
        }

        #region OS Specific
        /// <summary>
        /// Finds the default settings object for one switch feature in scope. It takes the
        /// capabilities entry with a matching FeatureId (ignoring case), then that entry's
        /// relationship with the Default ValueRole. It throws ManagementException when none is
        /// found. The returned object is bound and loaded with Get, and the caller disposes it.
        /// </summary>
        internal static ManagementObject GetDefaultFeatureSetting(string featureId, ManagementScope scope)
        {
            string settingPath = null;
            using (ManagementClass featureCapabilities = new ManagementClass("Msvm_EthernetSwitchFeatureCapabilities"))
            {
                featureCapabilities.Scope = scope;
                using (ManagementObjectCollection infoCollection = featureCapabilities.GetInstances())
                {
                    foreach (ManagementObject capabilitiesInfo in infoCollection)
                    {
                        using (capabilitiesInfo)
                        {
                            if (string.Equals((string)capabilitiesInfo["FeatureId"], featureId, StringComparison.OrdinalIgnoreCase))
                            {
                                using (ManagementObjectCollection settingDefines = capabilitiesInfo.GetRelationships("Msvm_FeatureSettingsDefineCapabilities"))
                                {
                                    foreach (ManagementObject define in settingDefines)
                                    {
                                        using (define)
                                        {
                                            if ((ushort)define["ValueRole"] == (ushort)ValueRole.Default)
                                            {
                                                settingPath = (string)define["PartComponent"];
                                                break;
                                            }
                                        }
                                    }

                                    // Only the first matching capabilities entry is examined,
                                    // whether or not it held a Default relationship.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (settingPath == null)
                throw new ManagementException("Unable to find the default feature settings!");

            ManagementObject settingObject = new ManagementObject(settingPath);
            settingObject.Scope = scope;
            settingObject.Get();

            return settingObject;
        }
        #endregion

        /// <summary>
        /// Connects the adapter to the named switch by adding a port setting parented to the
        /// adapter, then adds feature settings to that port. The adapter must already have a Path.
        /// A port path that is already present makes the method return false without change. The
        /// new port path is stored only when both steps succeed.
        /// </summary>
        private bool CreateNewVirtualSwitchPort(ManagementObject definedSystem, ManagementObject vmSettings, NetworkAdapter adapter, ref string errors)
        {
            if (!string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                return false;

            // Find appropriate virtual switch
            string switchPath = FindVirtualSwitch(adapter.VirtualSwitchName);
            if (string.IsNullOrEmpty(switchPath))
            {
                Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort: failed to locate switch '{0}'", adapter.VirtualSwitchName);
                return false;
            }

            bool result = false;
            using (ManagementObject service = GetManagementService("Msvm_VirtualSystemManagementService"))
            {
                if (service == null)
                {
                    Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort: failed to obtain Msvm_VirtualEthernetSwitchManagementService");
                    return false;
                }

                // Create new port settings
                using (ManagementObject portSettings = GetResourceAllocationSettingDataDefault(new SwitchEthernetPort()))
                {
                    // The port links the adapter, as Parent, to the switch, as HostResource.
                    portSettings["Parent"] = adapter.Path;
                    portSettings["HostResource"] = new string[] { switchPath };

                    string settings = portSettings.GetText(TextFormat.WmiDtd20);

                    // Setup port setting data on the host system
                    using (ManagementBaseObject inParams = service.GetMethodParameters("AddResourceSettings"))
                    {
                        // The port is added to the machine's settings data, not to the defined
                        // system object.
                        inParams["AffectedConfiguration"] = vmSettings.Path;
                        inParams["ResourceSettings"] = new string[] { settings };

                        using (ManagementBaseObject outParams = service.InvokeMethod("AddResourceSettings", inParams, null))
                        {
                            if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Started)
                                result = JobCompleted(outParams, ref errors);
                            else if ((ReturnCode)outParams[ReturnValueParam] == ReturnCode.Completed)
                                result = true;
                            else
                                Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort failed, error code {0}", outParams[ReturnValueParam]);

                            if (result)
                            {
                                string[] paths = (string[])outParams["ResultingResourceSettings"];
                                // The first resulting path is the new port setting. It is used
                                // both as the target of the feature settings and as the adapter's
                                // port path.
                                if ((result = AdjustGuestVirtualPortSettings(adapter, service, paths[0])) == true)
                                {
                                    adapter.VirtualSwitchPortPath = paths[0];
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the adapter's AllowMacSpoofing onto the default settings for the fixed feature
        /// id, then adds them to the port setting at ethernetConnectionSettingPath. The outcome is
        /// passed to WmiUtilities.ValidateOutput, and true is returned whenever that call returns.
        /// </summary>
        private bool AdjustGuestVirtualPortSettings(NetworkAdapter adapter, ManagementObject managementService, string ethernetConnectionSettingPath)
        {
            if (string.IsNullOrEmpty(ethernetConnectionSettingPath))
                return false;

            using (ManagementObject securitySetting = GetDefaultFeatureSetting("776E0BA7-94A1-41C8-8F28-951F524251B5", scope))
            {
                securitySetting["AllowMacSpoofing"] = adapter.AllowMacSpoofing;
                using (ManagementBaseObject inParams = managementService.GetMethodParameters("AddFeatureSettings"))
                {
                    inParams["AffectedConfiguration"] = ethernetConnectionSettingPath;
                    inParams["FeatureSettings"] = new string[] { securitySetting.GetText(TextFormat.WmiDtd20) };

                    using (ManagementBaseObject outParams = managementService.InvokeMethod("AddFeatureSettings", inParams, null))
                    {
                        WmiUtilities.ValidateOutput(outParams, scope);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the path of the first switch whose ElementName equals switchName, or null when
        /// the name is empty or not found. With duplicate names, the first one WMI returns wins.
        /// </summary>
        private string FindVirtualSwitch(string switchName)
        {
            if (string.IsNullOrEmpty(switchName))
                return null;

            ObjectQuery switchQuery = new ObjectQuery(string.Format("select * from Msvm_VirtualEthernetSwitch where ElementName = '{0}'", EscapeWql(switchName)));

            string path = null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, switchQuery))
            {
                foreach (ManagementObject settings in searcher.Get())
                {
                    path = settings.Path.Path;
                    settings.Dispose();
                    break;
                }
            }

            return path;
        }

        /// <summary>
        /// Moves an existing adapter to its wanted switch and refreshes its settings. When the
        /// switch reached through its port differs from VirtualSwitchName, the old port is removed.
        /// Then a missing port is created for the wanted switch, or an existing port gets its
        /// feature settings reapplied. Finally the MAC setting, address and Connection are written.
        /// Example: moving from switch A to B removes the A port, creates a B port, and Connection
        /// then points at the new port.
        /// </summary>
        private bool UpdateAdapter(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (managementService == null || definedSystem == null || adapter == null)
                return false;

            bool result = false;

            using (ManagementObject adapterRAD = new ManagementObject(scope, new ManagementPath(adapter.Path), null))
            {
                if (!string.Equals(GetAdapterSwitchNameByPort(adapter), adapter.VirtualSwitchName, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed port deletion is only traced. The old port path stays, so the else
                    // branch below reapplies settings to the old port.
                    if (!string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                        if (!DeleteVirtualNICSwitchPort(adapter, ref errors))
                            Tracer.TraceError("HyperVManager.UpdateAdapter: failed to delete a virtual switch port.");
                }

                if (string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                {
                    if (!string.IsNullOrEmpty(adapter.VirtualSwitchName) && !CreateNewVirtualSwitchPort(definedSystem, vmSettings, adapter, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapter: failed to create a virtual switch port.");
                        adapter.VirtualSwitchPortPath = null;
                    }
                }
                else if (!AdjustGuestVirtualPortSettings(adapter, managementService, adapter.VirtualSwitchPortPath))
                {
                    Tracer.TraceError("HyperVManager.UpdateAdapter: failed to update virtual switch port.");
                    return false;
                }

                adapterRAD["StaticMacAddress"] = adapter.IsStaticMacAddress;
                adapterRAD["Address"] = adapter.Address;

                if (!String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                {
                    adapterRAD["Connection"] = new string[] { adapter.VirtualSwitchPortPath };
                }
                else
                {
                    adapterRAD["Connection"] = new string[] { "" }; // empty connection: ok for dynamic adapter on the guest machine which is stopped
                }

                string[] settings = new string[] { adapterRAD.GetText(TextFormat.CimDtd20) };
                // The adapter setting, opened by its path, is submitted whole as CIM text.
                result = ModifySystemResources(managementService, definedSystem.Path.Path, settings, ref errors);
            }

            if (result)
                adapter.Status = DeviceStatus.Enabled;

            return result;
        }

        /// <summary>
        /// Returns the ElementName of the first switch related to the adapter's port, or null when
        /// there is no port or no switch.
        /// </summary>
        private string GetAdapterSwitchNameByPort(NetworkAdapter adapter)
        {
            if (adapter == null || string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                return null;

            using (ManagementObject virtualSwitchPort = new ManagementObject(scope, new ManagementPath(adapter.VirtualSwitchPortPath), null))
            {
                using (ManagementObjectCollection vswitches = virtualSwitchPort.GetRelated("Msvm_VirtualEthernetSwitch"))
                {
                    foreach (ManagementObject vswitch in vswitches)
                    {
                        using (vswitch)
                        {
                            return vswitch["ElementName"] as string;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the switch port first, aborting on failure, then the adapter itself. On success
        /// only the Enabled bit is cleared.
        /// </summary>
        private bool DeleteAdapter(ManagementObject definedSystem, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (managementService == null || definedSystem == null || adapter == null)
                return false;

            if (!string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
            {
                if (!DeleteVirtualNICSwitchPort(adapter, ref errors))
                {
                    Tracer.TraceError("HyperVManager.DeleteAdapter: failed to delete virtual switch port: '{0}'", errors);
                    return false;
                }
            }

            bool result = RemoveVirtualResources(managementService, definedSystem.Path.Path, adapter.Path, ref errors);
            if (result)
                adapter.Status &= ~DeviceStatus.Enabled;

            return result;
        }

        /// <summary>
        /// Existing adapters must have a Path and are deleted or updated according to their flags;
        /// an existing adapter with neither flag is left alone. New adapters are added unless they
        /// are also marked Deleted. The first failure returns false and skips later adapters, and a
        /// null array also returns false.
        /// </summary>
        private bool UpdateNetworkAdapters(
            ManagementObject definedSystem,
            ManagementObject vmSettings,
            ManagementObject managementService,
            NetworkAdapter[] adapters,
            ref string errors)
        {
            if (definedSystem == null || managementService == null || adapters == null)
                return false;

            foreach (NetworkAdapter adapter in adapters)
            {
                if ((adapter.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                {
                    if (string.IsNullOrEmpty(adapter.Path))
                        return false;

                    if ((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    {
                        if (!DeleteAdapter(definedSystem, managementService, adapter, ref errors))
                            return false;
                    }
                    else if ((adapter.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                    {
                        if (!UpdateAdapter(definedSystem, vmSettings, managementService, adapter, ref errors))
                            return false;
                    }
                }
                else if ((adapter.Status & DeviceStatus.Added) == DeviceStatus.Added &&
                        (adapter.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted)
                {
                    if (!AddNewAdapter(definedSystem, vmSettings, managementService, adapter, ref errors))
                        return false;
                }
            }

            return true;
        }
        #endregion
        #endregion

        #region Guest

        /// <summary>
        /// Lists the ports of switch networkId with their connection details. An empty id yields an
        /// empty array.
        /// </summary>
        private VirtualSwitchPort[] GetVirtualNetworkPorts(string networkId)
        {
            List<VirtualSwitchPort> ports = new List<VirtualSwitchPort>();
            if (string.IsNullOrEmpty(networkId))
                return ports.ToArray();

            // enumerate all settings classes to map port connection state
            Dictionary<string, PortConnection> portMap = BuildPortMap();

            // enumerate all ports of this switch
            ObjectQuery portQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetSwitchPort WHERE SystemName='{0}'", EscapeWql(networkId)));
            // Ports are matched on SystemName, which holds the switch's Name.
            using (ManagementObjectSearcher portSearcher = new ManagementObjectSearcher(scope, portQuery))
            {
                foreach (ManagementObject portObject in portSearcher.Get())
                {
                    VirtualSwitchPort port = new VirtualSwitchPort()
                    {
                        Name = portObject["ElementName"] as string,
                        Id = portObject["Name"] as string,
                        Path = portObject.Path.Path,
                        SwitchId = networkId
                    };
                    // GetPortEndpoints fills in the connection type and endpoint from WMI
                    // associations and the port map; it also sets the VLAN id for internal ports
                    // and the connected flag for mapped ports.
                    GetPortEndpoints(portObject, port, portMap);
                    port.Status = DeviceStatus.Enabled;

                    ports.Add(port);
                }
            }

            return ports.ToArray();
        }

        /// <summary>
        /// Maps port connection paths to the adapter kind and machine that use them. Synthetic
        /// settings are scanned first and emulated ones second, and a later entry overwrites an
        /// earlier one for the same path.
        /// </summary>
        private Dictionary<string, PortConnection> BuildPortMap()
        {
            Dictionary<string, PortConnection> map = new Dictionary<string, PortConnection>();

            // 'synthetic' VMs
            this.EnumerateSettings(map, SyntheticEthernetPortSettingDataName);

            // 'emulated' VMs
            this.EnumerateSettings(map, EmulatedEthernetPortSettingDataName);

            return map;
        }

        /// <summary>
        /// Adds one map entry per virtual system related to each settings object of the given class
        /// whose first Connection value is set. Settings named 'Ethernet Port' are excluded by the
        /// query.
        /// </summary>
        private void EnumerateSettings(Dictionary<string, PortConnection> map, string settingsClassName)
        {
            if (map == null || string.IsNullOrEmpty(settingsClassName))
                return;

            ObjectQuery settingsQuery = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE ElementName!='Ethernet Port'", settingsClassName));

            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(scope, settingsQuery))
            {
                foreach (ManagementObject settingsData in searchProcedure.Get())
                {
                    // check the connection property must be set
                    string[] connection = settingsData["Connection"] as string[];
                    if (connection == null || connection.Length == 0 || string.IsNullOrEmpty(connection[0]))
                        continue;

                    // enumerate particular virtual systems using the settings
                    using (ManagementObjectCollection systems = settingsData.GetRelated(@"Msvm_VirtualSystemSettingData"))
                    {
                        foreach (ManagementObject system in systems)
                        {
                            using (system)
                            {
                                PortConnection connectionInfo = new PortConnection();

                                if (string.Equals(settingsClassName, SyntheticEthernetPortSettingDataName, StringComparison.OrdinalIgnoreCase))
                                    connectionInfo.ConnectionType = VPortConnectionType.PrivateSynthetic;
                                else
                                    connectionInfo.ConnectionType = VPortConnectionType.PrivateEmulated;

                                connectionInfo.Connection = connection[0];
                                connectionInfo.ConnectionEndPoint = system["ElementName"] as string;
                                // Keyed by the connection path, which GetPortEndpoints later
                                // compares with the switch port's own path.
                                map[connectionInfo.Connection] = connectionInfo;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/cc136927(VS.85).aspx
        /// http://msdn.microsoft.com/en-us/library/cc136956(VS.85).aspx
        /// </summary>
        /// <param name="portObject"></param>
        private void GetPortEndpoints(ManagementObject portObject, VirtualSwitchPort port, Dictionary<string, PortConnection> portMap)
        {
            // Sets the port's connection from the first switch LAN endpoint. An external port ends
            // the search, and an internal port also reads the VLAN id. A port with an endpoint of
            // neither kind gets no connection data. Only ports without any switch LAN endpoint
            // fall through to the map lookup.
            if (port == null || portObject == null)
            {
                Tracer.TraceError("HyperVManager.GetVirtualPortSwitchEndpoints: invalid parameters.");
                return;
            }

            using (ManagementObjectCollection connections = portObject.GetRelated("Msvm_SwitchLANEndpoint"))
            {
                foreach (ManagementObject vSwitchLANEndPoint in connections)
                {
                    using (vSwitchLANEndPoint)
                    {
                        // try external port
                        if (GetEthernetPort(vSwitchLANEndPoint, ExternalEthernetPortName, port))
                            return;

                        // internal port
                        if (GetEthernetPort(vSwitchLANEndPoint, InternalEthernetPortName, port))
                        {
                            using (ManagementObject vLANEndPoint = GetEndPoint(portObject, "Msvm_VLANEndpoint"))
                            {
                                GetVLANId(vLANEndPoint, port);
                            }

                            return;
                        }

                        // WMI doesn't report UNKNOWN connection but NIC
                        return;
                    }
                }
            }

            PortConnection detectedConnection;
            // Without a map entry for this exact port path, the port keeps its default connection
            // fields.
            if (portMap == null || !portMap.ContainsKey(port.Path) || (detectedConnection = portMap[port.Path]) == null)
                return;

            // the port is connected

            using (ManagementObject vmLANEndPoint = GetEndPoint(portObject, "Msvm_VmLANEndpoint"))
            {
                // The port counts as connected when a VM LAN endpoint is associated with it.
                port.IsConnected = vmLANEndPoint != null;
            }

            port.ConnectionType = detectedConnection.ConnectionType;
            port.ConnectionEndPoint = detectedConnection.ConnectionEndPoint;
        }

        /// <summary>
        /// Returns the first object of className related to portObject, or null. The caller
        /// disposes it.
        /// </summary>
        private static ManagementObject GetEndPoint(ManagementObject portObject, string className)
        {
            if (portObject == null)
                return null;

            using (ManagementObjectCollection connections = portObject.GetRelated(className))
            {
                foreach (ManagementObject connection in connections)
                {
                    return connection;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether vSwitchLANEndPoint is related to a port of className, and if so copies
        /// that port's kind, name and path into port. The kind is Internal only when className is
        /// the internal port class name; every other class counts as External. ElementName is
        /// preferred as the endpoint name, with Name as the fallback.
        /// </summary>
        private static bool GetEthernetPort(ManagementObject vSwitchLANEndPoint, string className, VirtualSwitchPort port)
        {
            if (vSwitchLANEndPoint == null || string.IsNullOrEmpty(className) || port == null)
                return false;

            using (ManagementObjectCollection externalPorts = vSwitchLANEndPoint.GetRelated(className))
            {
                foreach (ManagementObject externalPort in externalPorts)
                {
                    using (externalPort)
                    {
                        if (string.Equals(InternalEthernetPortName, className, StringComparison.InvariantCultureIgnoreCase))
                        {
                            port.ConnectionType = VPortConnectionType.Internal;
                        }
                        else
                        {
                            port.ConnectionType = VPortConnectionType.External;
                        }

                        port.ConnectionEndPoint = externalPort["ElementName"] as string;
                        if (string.IsNullOrEmpty(port.ConnectionEndPoint))
                            port.ConnectionEndPoint = externalPort["Name"] as string;

                        port.ConnectionEndPointPath = externalPort.Path.Path;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies AccessVLAN from the first VLAN endpoint setting; returns false when there is
        /// none.
        /// </summary>
        private static bool GetVLANId(ManagementObject vLANEndPoint, VirtualSwitchPort port)
        {
            if (vLANEndPoint == null || port == null)
                return false;

            using (ManagementObjectCollection vLANEndPointSettings = vLANEndPoint.GetRelated("Msvm_VLANEndpointSettingData"))
            {
                foreach (ManagementObject setting in vLANEndPointSettings)
                {
                    using (setting)
                    {
                        port.VLanId = (ushort)setting["AccessVLAN"];
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Finds a machine by its Name, the id that CreateVM stores. Returns the first match or
        /// null; the caller owns the returned object.
        /// </summary>
        private ManagementObject GetVM(string id)
        {
            ObjectQuery virtualSystemQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWql(id)));

            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(scope, virtualSystemQuery))
            {
                foreach (ManagementObject virtualSystem in searchProcedure.Get())
                {
                    return virtualSystem;
                }
            }

            return null;
        }

        /// <summary>
        /// Same as GetVM but matches the display ElementName, so with duplicate names the first one
        /// WMI returns is taken.
        /// </summary>
        public ManagementObject FindVM(string name)
        {
            ObjectQuery virtualSystemQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName='{0}'", EscapeWql(name)));

            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(scope, virtualSystemQuery))
            {
                foreach (ManagementObject virtualSystem in searchProcedure.Get())
                {
                    return virtualSystem;
                }
            }

            return null;
        }


        /// <summary>
        /// Lists computer systems whose OnTimeInMilliseconds is not null, and tags each with
        /// whether it is convertible and with its current state.
        /// </summary>
        public List<ManagedEntity> GetVMs()
        {
            ObjectQuery virtualSystemQuery = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE OnTimeInMilliseconds != NULL");
            List<ManagedEntity> vmList = new List<ManagedEntity>();

            using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(scope, virtualSystemQuery))
            {
                foreach (ManagementObject system in searchProcedure.Get())
                {
                    // create the object
                    ManagedEntity item = ManagedEntity.Create(system, "virtualmachine");

                    
                        using (ManagementObject objSettingData = GetSystemSettingsData(item.Id))
                        {

                            // convertable is true when the subtype text contains the character 1.
                            // Microsoft:Hyper-V:SubType:1 gives true; Microsoft:Hyper-V:SubType:2
                            // gives false.
                            item.Properties["convertable"] = ((string)objSettingData.Properties["VirtualSystemSubType"].Value).Contains("1");
                            // EnabledState is unboxed as ushort before the cast to GuestState.
                            item.Properties["State"] = (GuestState)(ushort)system.Properties["EnabledState"].Value;
                        }
                    vmList.Add(item);
                }

            }

            return vmList;
        }

        /// <summary>
        /// Turns a host-local path into an administrative share path when the host is remote.
        /// Example: with host hv01, C:\VMs\a.vhdx becomes \\hv01\C$\VMs\a.vhdx. Local hosts, and
        /// paths that already start with \\, are returned unchanged. path must not be null.
        /// </summary>
        public string GetRemoteSharePath(string path)
        {
            if (this.IsLocalHyperVServer || path.StartsWith(@"\\"))
                return path;

            // convert x:\111 -> \\hostname\x$\111
            return @"\\" + this.hostUrl + @"\" + path.Replace(':', '$');
        }

        /// <summary>
        /// Reads a machine's realized settings into a new GuestConfiguration: CPU, memory,
        /// controllers with their disks, network adapters and current state. Generation is always
        /// set to 1 here.
        /// </summary>
        public GuestConfiguration GetGuestConfiguration(string id)
        {
            GuestConfiguration config = new GuestConfiguration(id);
            config.Generation = 1;

            using (ManagementObject vmSettings = GetSystemSettingsData(id))
            {
                // try to get number of CPU
                using (ManagementObjectCollection cpus = vmSettings.GetRelated("Msvm_ProcessorSettingData"))
                {
                    // There is no break, so with several processor settings the last one read
                    // wins. The logical processor count is passed twice to the CPU constructor.
                    foreach (ManagementObject cpu in cpus)
                    {
                        ulong numOfLogicalCpu = (ulong)cpu["VirtualQuantity"];
                        config.CPU = new ManagementModelV2.CPU((long)numOfLogicalCpu, (long)numOfLogicalCpu);
                        config.CPU.Limit = (long)(ulong)cpu["Limit"];
                        config.CPU.Reservation = (long)(ulong)cpu["Reservation"];
                        config.CPU.Weight = (int)(uint)cpu["Weight"];
                        config.CPU.LimitCPUID = (bool)cpu["LimitCPUID"];
                        config.CPU.LimitProcessorFeatures = (bool)cpu["LimitProcessorFeatures"];
                    }
                }

                // try to get Memory
                using (ManagementObjectCollection memoryResources = vmSettings.GetRelated("Msvm_MemorySettingData"))
                {
                    // Likewise, the last memory setting read wins.
                    foreach (ManagementObject memory in memoryResources)
                    {
                        config.Memory = (long)(ulong)memory["VirtualQuantity"];
                    }
                }

                List<ManagementModelV2.DiskDrive> disks = GetDisks(vmSettings);
                List<ManagementModelV2.Controller> ideControllers = new List<ManagementModelV2.Controller>();
                List<ManagementModelV2.Controller> scsiControllers = new List<ManagementModelV2.Controller>();

                // try to find disks that aren't attached to any controller and controllers without disks
                using (ManagementObjectCollection resourceSettings = vmSettings.GetRelated("Msvm_ResourceAllocationSettingData"))
                {
                    foreach (ManagementObject resource in resourceSettings)
                    {
                        ushort resourceType = (ushort)resource["ResourceType"];

                        // IDE controller resources are treated as IDE, and parallel SCSI HBA
                        // resources as SCSI. All other resource types are ignored.
                        if (resourceType == (ushort)ResourceType.IDEController || resourceType == (ushort)ResourceType.ParallelSCSIHBA)
                        {
                            Controller controller;
                            switch (resourceType)
                            {
                                case (ushort) ResourceType.IDEController:
                                    controller = new GuestIDEController();
                                    break;
                                default:
                                    controller = new GuestSCSIController();
                                    break;
                            }

                            controller.Name = resource["Caption"] as string;
                            controller.InstanceId = resource["InstanceId"] as string;

                            // Disks are attached by InstanceId prefix. A controller with
                            // InstanceId Microsoft:X\C0 takes disks whose InstanceId starts with
                            // Microsoft:X\C0\; the trailing backslash keeps it from also taking
                            // disks under Microsoft:X\C01.
                            string instanceIdStart = controller.InstanceId + @"\";

                            foreach (DiskDrive disk in disks)
                            {
                                // Only disks without an Owner are considered. Disks that match no
                                // controller do not appear in the configuration.
                                if (disk.Owner == null && disk.InstanceId.StartsWith(instanceIdStart))
                                {
                                    controller.AddDisk(disk);
                                }
                            }

                            if (controller is GuestIDEController)
                            {
                                ideControllers.Add(controller);
                            }
                            else
                            {
                                scsiControllers.Add(controller);
                            }
                        }
                    }
                }

                config.IDEControllers = ideControllers.ToArray();
                config.SCSIControllers = scsiControllers.ToArray();
                
                // Adapters are read by the machine id, separately from the settings data.
                config.NetworkAdapters = GetNetworkAdapters(id).ToArray();

                // vm 's current state
                ManagementObject vm = GetVM(id);
                // When the machine is not found, State keeps its default.
                if (vm != null)
                    config.State = (GuestState)(ushort)vm.Properties["EnabledState"].Value;
            }

            return config;
        }

        /// <summary>
        /// Collects hard-disk images from storage allocations of type StorageExtent that have at
        /// least one HostResource. Paths ending in .iso are skipped; the test is case-sensitive, so
        /// a path ending in .ISO is kept. Size comes from GetDiskSize, and Connection holds the
        /// share form of the path.
        /// </summary>
        private List<ManagementModelV2.DiskDrive> GetDisks(ManagementObject vmSettings)
        {
            List<ManagementModelV2.DiskDrive> disks = new List<ManagementModelV2.DiskDrive>();

            using (ManagementObjectCollection storageAllocations = vmSettings.GetRelated("Msvm_StorageAllocationSettingData"))
            {
                foreach (ManagementObject storageAllocation in storageAllocations)
                {
                    string[] hostResources = storageAllocation["HostResource"] as string[];
                    if ((ushort)storageAllocation["ResourceType"] == (ushort)ResourceType.StorageExtent && hostResources != null && hostResources.Length != 0)
                    {
                        if (!hostResources[0].EndsWith(".iso"))
                        {
                            ulong diskSize = GetDiskSize(hostResources[0]);
                            string sharePath = GetRemoteSharePath(hostResources[0]);

                            ManagementModelV2.GuestHardDiskDrive disk = new ManagementModelV2.GuestHardDiskDrive()
                            {
                                Name = storageAllocation["Caption"] as string,
                                HostResource = hostResources[0],
                                InstanceId = storageAllocation["InstanceId"] as string,
                                capacityInKB = diskSize,
                                Connection = sharePath
                            };
                            disks.Add(disk);
                        }
                    }
                }
            }
 
            return disks;
        }

        /// <summary>
        /// Method GetDiskSize
        /// </summary>
        /// <param name="path"></param>
        /// <returns>In KB</returns>
        private ulong GetDiskSize(string path)
        {
            // Returns the file size in KB, truncated: 10,737,418,240 bytes gives 10,485,760. Local
            // hosts read the file directly; remote hosts ask wmiProvider.
            if (this.IsLocalHyperVServer)
            {
                FileInfo fi = new FileInfo(path);
                return (ulong)(fi.Length / 1024);
            }

            return wmiProvider.GetFileSize(path) / 1024;
        }

        /// <summary>
        /// Method GetNetworkAdapters
        /// </summary>
        /// <param name="id"></param>
        private List<ManagementModelV2.NetworkAdapter> GetNetworkAdapters(string id)
        {
            // Identifies ethernet ports associated with a particular virtual system
            List<ManagementModelV2.NetworkAdapter> adapters = new List<ManagementModelV2.NetworkAdapter>();

            // Reads synthetic adapters first, then emulated ones, taking PermanentAddress as
            // Address and ElementName as Name. Other adapter fields keep their defaults.
            ObjectQuery syntheticPortQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_SyntheticEthernetPort WHERE SystemName = '{0}'", EscapeWql(id)));
            using (ManagementObjectSearcher syntheticPortSearcher = new ManagementObjectSearcher(scope, syntheticPortQuery))
            {
                foreach (ManagementObject managementObject in syntheticPortSearcher.Get())
                {
                    ManagementModelV2.GuestNetworkAdapter adapter = new ManagementModelV2.GuestNetworkAdapter()
                                                                    {Address = managementObject["PermanentAddress"] as string,
                                                                     Name = managementObject["ElementName"] as string};
                    adapters.Add(adapter);
                }
            }

            ObjectQuery emulatedPortQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_EmulatedEthernetPort WHERE SystemName = '{0}'", EscapeWql(id)));
            using (ManagementObjectSearcher emulatedPortSearcher = new ManagementObjectSearcher(scope, emulatedPortQuery))
            {
                foreach (ManagementObject managementObject in emulatedPortSearcher.Get())
                {
                    ManagementModelV2.GuestNetworkAdapter adapter = new ManagementModelV2.GuestNetworkAdapter()
                                                                    {Address = managementObject["PermanentAddress"] as string,
                                                                     Name = managementObject["ElementName"] as string};
                    adapters.Add(adapter);
                }
            }

            return adapters;
        }
    }
}
