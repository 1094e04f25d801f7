using LorreTro.Migration.Diagnostic;
using System;

namespace LorreTro.Migration.ManagementModelV2
{
    /// <summary>
    /// The numbers match the values the hypervisor reports, so they must not be renumbered; the
    /// jump from 32769 to 32771 and from 32774 to 32776 leaves codes with no name here.
    /// </summary>
    public enum GuestState : int
    {
        Unknown=0,
        Running = 2,
        Off = 3,
        Reboot = 10,
        Paused = 32768,       
        Saved=32769,
        Starting=32770,
        Snapshotting=32771,
        Saving=32773,
        Stopping=32774,
        Pausing=32776,
        Resuming=32777,
    }
    public enum VPortConnectionType : int //  http://msdn.microsoft.com/en-us/library/cc136910(v=PROT.10).aspx (OfferingMode Field of The VIH_PORT_TABLE Structure)
    {
        None = 0,     //VIRTUAL_PORT_NONE = 0
        PrivateEmulated = 1, //VIRTUAL_PORT_HIGHLY_SECURE = 1
        PrivateSynthetic = 2, //VIRTUAL_PORT_NO_CONTROL = 2
        Internal = 3, //VIRTUAL_PORT_SHARED = 3
        External = 4, //VIRTUAL_PORT_ENTERPRISE = 4
    }
    /// <summary>
    /// Declared as short to match the width of the reported value; members are not in numeric
    /// order, and Disk (17) sits after StorageExtent (31).
    /// </summary>
    public enum ResourceType : short //http://msdn.microsoft.com/en-us/library/hh850080.aspx (Msvm_ResourceAllocationSettingData)
    {
        Other = 1,
        IDEController = 5,
        ParallelSCSIHBA =6,
        EthernetAdapter=10,
        DVDDrive=16,
        Serialport=21,
        StorageExtent=31,
        Disk=17,
        EthernetPort=33,
    }
    public enum GuestHealthState : int //http://msdn.microsoft.com/en-us/library/hh850261.aspx (HealthState Integer Enumeration)
    {
        /// <summary>
        /// Zero stands for an unknown state and is also the default for an unset field.
        /// </summary>
        None = 0, //Unknown
        OK=5,
        MajorFailure=20,
        Criticalfailure=25
    }
    public enum HeartbeatStatus : int //http://msdn.microsoft.com/en-us/library/hh850073.aspx
    {
       OK = 2,
       Error = 6,
       NoContact=12,
       LostCommunication=13
    }
    /// <summary>
    /// Zero here means turn off, so an unset field reads as TurnOff rather than as no action.
    /// </summary>
    public enum ShutdownAction : short //http://msdn.microsoft.com/en-us/library/hh850159.aspx
    {
        TurnOff=0,
        SaveState=1,
        ShutDown=2
    }
    public enum StartupAction : short //http://msdn.microsoft.com/en-us/library/hh850238.aspx
    {
        None = 0,
        RestartPreviouslyRunning = 1,
        AlwaysStartup = 2
    }


    public enum GuestStatus : int //http://msdn.microsoft.com/en-us/library/hh850080.aspx ; http://msdn.microsoft.com/en-us/library/hh850167.aspx(State)
    {
        OK=2,
        Degraded=3,
        PredictiveFailure=5,
        Stopped=10,
        InService=11,
        Dormant=15       
     
    }
    /// <summary>
    /// Values are powers of two so they can be combined, for example Existing | Modified = 3;
    /// None (0) means no flag is set.
    /// </summary>
    [Flags]
    public enum DeviceStatus : int //We define this status accoring to the status of Resource
    {
        None = 0,
        Existing = 1,
        Modified = 2,
        Deleted = 4,
        Added=8,
        Enabled = 16,
        NotPresent = 32,
    }
}
