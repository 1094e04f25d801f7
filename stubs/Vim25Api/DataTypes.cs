// Stand-in for the vim25 SOAP proxy data types (generated from VMware's vim25 WSDL, not served):
// only the types and fields that LorreTro.Migration.VMware and LorreTro.Migration use. See VimPortTypeClient.cs and the README.
namespace LorreTro.Migration.VMware.Vim25Api
{
	public class ManagedObjectReference
	{
		public string type;
		public string Value;
	}

	public class AboutInfo
	{
		public string apiType;
	}

	public class ServiceContent
	{
		public ManagedObjectReference rootFolder;
		public ManagedObjectReference propertyCollector;
		public ManagedObjectReference sessionManager;
		public AboutInfo about;
	}

	/// <summary>
	/// Empty here; the vim25 UserSession carries the session key, user name and login time among
	/// other fields.
	/// </summary>
	public class UserSession
	{
	}

	public class DynamicProperty
	{
		public string name;
		public object val;
	}

	public class ObjectContent
	{
		public ManagedObjectReference obj;
		public DynamicProperty[] propSet;
	}

	public class PropertySpec
	{
		public string type;
		public bool all;
		public bool allSpecified;
		public string[] pathSet;
	}

	public class SelectionSpec
	{
		public string name;
	}

	public class TraversalSpec : SelectionSpec
	{
		public string type;
		public string path;
		public bool skip;
		public bool skipSpecified;
		public SelectionSpec[] selectSet;
	}

	public class ObjectSpec
	{
		public ManagedObjectReference obj;
		public bool skip;
		public bool skipSpecified;
		public SelectionSpec[] selectSet;
	}

	public class PropertyFilterSpec
	{
		public PropertySpec[] propSet;
		public ObjectSpec[] objectSet;
	}

	public enum ObjectUpdateKind { modify, enter, leave }

	public enum PropertyChangeOp { add, remove, assign, indirectRemove }

	public class PropertyChange
	{
		public string name;
		public PropertyChangeOp op;
		public object val;
	}

	public class ObjectUpdate
	{
		public ObjectUpdateKind kind;
		public PropertyChange[] changeSet;
	}

	public class PropertyFilterUpdate
	{
		public ObjectUpdate[] objectSet;
	}

	public class UpdateSet
	{
		public string version;
		public PropertyFilterUpdate[] filterSet;
	}

	public enum TaskInfoState { queued, running, success, error }

	public class LocalizedMethodFault
	{
		public string localizedMessage;
	}

	/// <summary>
	/// Holds only state, progress and error; the vim25 TaskInfo also carries the task's key,
	/// entity, result and start and completion times.
	/// </summary>
	public class TaskInfo
	{
		public TaskInfoState state;
		public int progress;
		public LocalizedMethodFault error;
	}

	public enum VirtualMachinePowerState { poweredOff = 0, poweredOn = 1, suspended = 2 }

	public class VirtualMachineRuntimeInfo
	{
		public VirtualMachinePowerState powerState;
	}

	public class VirtualMachineConfigSummary
	{
		public string guestFullName;
	}

	public class VirtualMachineSummary
	{
		public VirtualMachineConfigSummary config;
		public VirtualMachineRuntimeInfo runtime;
	}

	public class VirtualMachineSnapshotTree
	{
		public string name;
		public ManagedObjectReference snapshot;
		public VirtualMachineSnapshotTree[] childSnapshotList;
	}

	public class VirtualMachineSnapshotInfo
	{
		public VirtualMachineSnapshotTree[] rootSnapshotList;
	}

	public class OptionValue
	{
		public string key;
		public object value;
	}

	public class VirtualMachineFileInfo
	{
		public string vmPathName;
	}

	public class Description
	{
		public string label;
		public string summary;
	}

	public class VirtualDeviceBackingInfo
	{
	}

	public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
	{
		public string fileName;
	}

	public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
	{
	}

	public class VirtualDevice
	{
		public int key;
		public Description deviceInfo;
		public VirtualDeviceBackingInfo backing;
		public int controllerKey;
		public int unitNumber;
	}

	public class VirtualController : VirtualDevice
	{
		public int busNumber;
	}

	public class VirtualIDEController : VirtualController
	{
	}

	public class VirtualSCSIController : VirtualController
	{
	}

	public class VirtualCdrom : VirtualDevice
	{
	}

	public class VirtualEthernetCard : VirtualDevice
	{
		public string macAddress;
	}

	public class VirtualDisk : VirtualDevice
	{
		public long capacityInKB;
	}

	public class VirtualHardware
	{
		public int numCPU;
		public int memoryMB;
		public VirtualDevice[] device;
	}

	public class VirtualMachineConfigInfo
	{
		public string name;
		public string annotation;
		public string firmware;
		public VirtualHardware hardware;
		public OptionValue[] extraConfig;
		public VirtualMachineFileInfo files;
	}

	/// <summary>
	/// No fields here, so a clone cannot name a datastore, host or resource pool, as the vim25 spec
	/// can.
	/// </summary>
	public class VirtualMachineRelocateSpec
	{
	}

	public class VirtualMachineCloneSpec
	{
		public VirtualMachineRelocateSpec location;
		public bool powerOn;
		public bool template;
	}
}
