/*
 * Keeps a guest's settings as typed properties, each reading and writing one keyed entry in the
 * inherited PropertyContainer store, so the class holds no fields of its own. Name and OldName
 * work as a pair: renaming passes the prior name to OldName, which accepts only its first stored
 * value. GetTotalSize walks the IDE and SCSI controller arrays, sums each controller's disk size
 * in kilobytes and converts the total to gigabytes once at the end.
 */
using System;
using System.Collections;
using LorreTro.Migration.Amazon;

namespace LorreTro.Migration.ManagementModelV2
{
	/// <summary>
	/// Every value lives in the base property store under the key in its attribute. Reading a key
	/// that was never set yields whatever GetProperty returns for it.
	/// </summary>
	public class GuestConfiguration : PropertyContainer
	{
		/// <summary>
		/// The id goes straight to the base constructor. No property is set here, so every property
		/// starts in the never-set state until it is assigned.
		/// </summary>
		public GuestConfiguration (string id)
			: base (id)
		{
		}

		/// <summary>
		/// The string in each Property attribute matches the key used in the getter and setter
		/// below it. Changing one without the others makes them point at different entries.
		/// </summary>
		[Property("Name")]
		public String Name
		{
			get { return GetProperty<string>("Name"); }
			// The previous name is passed to OldName first. Because OldName ignores writes once it
			// holds a value, it keeps the name from before the earliest rename, and later renames
			// leave it alone.
			set 
			{
				// This line must run before SetProperty, or the new name would be read back and
				// stored as the old one. If GetProperty returns null for an unset Name, then
				// setting "A", then "B", then "C" works like this: the first set passes null and
				// locks nothing, the second stores "A", and the third is ignored, so OldName stays
				// "A".
				OldName = GetProperty<string>("Name");
				SetProperty<string>("Name", value);
			}
		}

		[Property("OldName")]
		public String OldName
		{
			// When no old name is stored, this falls back to the current name, so it never differs
			// from Name before a rename.
			get { return GetProperty<string>("OldName") ?? GetProperty<string>("Name"); }
		
			// Assigning OldName directly also counts as its first value, which stops a later
			// rename from recording the earlier name. Assigning null leaves it open.
			set
			{
				// Only the first stored value sticks; later writes are ignored.
				if (GetProperty<string>("OldName") == null)	// Old - not new
					SetProperty<string>("OldName", value);
			}
		}

		[Property("Location")]
		public String Location
		{
			get { return GetProperty<string>("Location"); }
			set { SetProperty<string>("Location", value); }
		}

		[Property("State", null, null, false)]
		public GuestState State
		{
			get { return GetProperty<GuestState>("State"); }
			set { SetProperty<GuestState>("State", value); }
		}

		[Property("HealthState")]
		public GuestHealthState HealthState
		{
			get { return GetProperty<GuestHealthState>("HealthState"); }
			set { SetProperty<GuestHealthState>("HealthState", value); }
		}

		[Property("Status")]
		public GuestStatus Status
		{
			get { return GetProperty<GuestStatus>("Status"); }
			set { SetProperty<GuestStatus>("Status", value); }
		}

		[Property("StatusDescription")]
		public string StatusDescription
		{
			get { return GetProperty<string>("StatusDescription"); }
			set { SetProperty<string>("StatusDescription", value); }
		}

		/// <summary>
		/// CreationTime is a DateTime, so an unset entry cannot be null. Whatever GetProperty
		/// yields for it is what callers see.
		/// </summary>
		[Property("CreationTime")]
		public DateTime CreationTime
		{
			get { return GetProperty<DateTime>("CreationTime"); }
			set { SetProperty<DateTime>("CreationTime", value); }
		}

		[Property("MediumThumbnailImage")]
		public byte[] MediumThumbnailImage
		{
			get { return GetProperty<byte[]>("MediumThumbnailImage"); }
			set { SetProperty<byte[]>("MediumThumbnailImage", value); }
		}

		[Property("ProcessorLoadHistory")]
		public short[] ProcessorLoadHistory
		{
			get { return GetProperty<short []>("ProcessorLoadHistory"); }
			set { SetProperty<short []>("ProcessorLoadHistory", value); }
		}

		[Property("MemoryUsage")]
		public Int64 MemoryUsage
		{
			get { return GetProperty<Int64>("MemoryUsage"); }
			set { SetProperty<Int64>("MemoryUsage", value); }
		}

		[Property("MemoryAvailable")]
		public Int32 MemoryAvailable
		{
			get { return GetProperty<Int32>("MemoryAvailable"); }
			set { SetProperty<Int32>("MemoryAvailable", value); }
		}

		[Property("Heartbeat")]
		public HeartbeatStatus Heartbeat
		{
			get { return GetProperty<HeartbeatStatus>("Heartbeat"); }
			set { SetProperty<HeartbeatStatus>("Heartbeat", value); }
		}

		[Property("UpTime")]
		public Int64 UpTime
		{
			get { return GetProperty<Int64>("UpTime"); }
			set { SetProperty<Int64>("UpTime", value); }
		}

		[Property("GuestOperatingSystem")]
		public string GuestOperatingSystem
		{
			get { return GetProperty<string>("GuestOperatingSystem"); }
			set { SetProperty<string>("GuestOperatingSystem", value); }
		}

		[Property("HasAsyncTasks")]
		public bool HasAsyncTasks
		{
			get { return GetProperty<bool>("HasAsyncTasks"); }
			set { SetProperty<bool>("HasAsyncTasks", value); }
		}

		[Property("Notes")]
		public string Notes
		{
			get { return GetProperty<string>("Notes"); }
			set { SetProperty<string>("Notes", value); }
		}

		[Property("AutomaticShutdownAction")]
		public ShutdownAction AutomaticShutdownAction
		{
			get { return GetProperty<ShutdownAction>("AutomaticShutdownAction"); }
			set { SetProperty<ShutdownAction>("AutomaticShutdownAction", value); }
		}

		[Property("AutomaticStartupAction")]
		public StartupAction AutomaticStartupAction
		{
			get { return GetProperty<StartupAction>("AutomaticStartupAction"); }
			set { SetProperty<StartupAction>("AutomaticStartupAction", value); }
		}

		[Property("StartupDelay")]
		public Int64 StartupDelay
		{
			get { return GetProperty<Int64>("StartupDelay"); }
			set { SetProperty<Int64>("StartupDelay", value); }
		}

		[Property("OfferedServices")]
		public BitArray OfferedServices
		{
			get { return GetProperty<BitArray>("OfferedServices"); }
			set { SetProperty<BitArray>("OfferedServices", value); }
		}

		[Property("SnapshotDataRoot")]
		public string SnapshotDataRoot
		{
			get { return GetProperty<string>("SnapshotDataRoot"); }
			set { SetProperty<string>("SnapshotDataRoot", value); }
		}

		[Property("Bios")]
		public BIOS Bios
		{
			get { return GetProperty<BIOS>("Bios"); }
			set { SetProperty<BIOS>("Bios", value); }
		}

		[Property("CPU")]
		public CPU CPU
		{
			get { return GetProperty<CPU>("CPU"); }
			set { SetProperty<CPU>("CPU", value); }
		}

		[Property("Memory")]
		public Int64 Memory
		{
			get { return GetProperty<Int64>("Memory"); }
			set { SetProperty<Int64>("Memory", value); }
		}

		[Property("FloppyDisk")]
		public string FloppyDisk
		{
			get { return GetProperty<string>("FloppyDisk"); }
			set { SetProperty<string>("FloppyDisk", value); }
		}

		[Property("SerialPorts")]
		public SerialPort [] SerialPorts
		{
			get { return GetProperty<SerialPort []>("SerialPorts"); }
			set { SetProperty<SerialPort []>("SerialPorts", value); }
		}

		/// <summary>
		/// GetTotalSize reads this array and the SCSI one. Each Controller sums capacityInKB over
		/// its listed disks, and that includes disks flagged Deleted that have not yet been
		/// confirmed.
		/// </summary>
		[Property("IDEControllers")]
		public Controller [] IDEControllers
		{
			get { return GetProperty<Controller[]>("IDEControllers"); }
			set { SetProperty<Controller[]>("IDEControllers", value); }
		}

		[Property("SCSIControllers")]
		public Controller [] SCSIControllers
		{
			get { return GetProperty<Controller[]>("SCSIControllers"); }
			set { SetProperty<Controller[]>("SCSIControllers", value); }
		}

		/// <summary>
		/// This key and AwsNetworkAdapters below hold the same type but are separate entries.
		/// Setting one does not change or clear the other.
		/// </summary>
		[Property("NetworkAdapters")]
		public NetworkAdapter [] NetworkAdapters
		{
			get { return GetProperty<NetworkAdapter []>("NetworkAdapters"); }
			set { SetProperty<NetworkAdapter []>("NetworkAdapters", value); }
		}

		[Property("UseNetwork")]
		public string UseNetwork
		{
			get { return GetProperty<string>("UseNetwork"); }
			set { SetProperty<string>("UseNetwork", value); }
		}

		[Property("AwsNetworkAdapters")]
		public NetworkAdapter [] AwsNetworkAdapters
		{
			get { return GetProperty<NetworkAdapter []>("AwsNetworkAdapters"); }
			set { SetProperty<NetworkAdapter []>("AwsNetworkAdapters", value); }
		}

		[Property("InstalledServices")]
		public BitArray InstalledServices
		{
			get { return GetProperty<BitArray>("InstalledServices"); }
			set { SetProperty<BitArray>("InstalledServices", value); }
		}

		[Property("SnapshotTrees")]
		public Snapshot[] SnapshotTrees
		{
			get { return GetProperty<Snapshot[]>("SnapshotTrees"); }
			set { SetProperty<Snapshot[]>("SnapshotTrees", value); }
		}

		/// <summary>
		/// ManagedEntity's PropertyGeneration constant is "generation", which keys a different
		/// dictionary on a different type. This "Generation" value is never read through it.
		/// </summary>
		[Property("Generation")]
		public int Generation
		{
			get { return GetProperty<int>("Generation"); }
			set { SetProperty<int>("Generation", value); }
		}
			
		/// <summary>
		/// MakeSnapshot is stored under its own key here and is separate from ManagedEntity's
		/// "createsnapshot" property entry.
		/// </summary>
		[Property("MakeSnapshot")]
		public bool MakeSnapshot
		{
			get { return GetProperty<bool>("MakeSnapshot"); }
			set { SetProperty<bool>("MakeSnapshot", value); }
		}

		[Property("S3Bucket")]
		public string S3Bucket
		{
			get { return GetProperty<string>("S3Bucket"); }
			set { SetProperty<string>("S3Bucket", value); }
		}

		/// <summary>
		/// Like every setter here, this stores the value as given, and the getter converts nothing
		/// beyond what GetProperty does.
		/// </summary>
		[Property("EC2InstanceType")]
		public AmazonInstanceTypes EC2InstanceType
		{
			get { return GetProperty<AmazonInstanceTypes>("EC2InstanceType"); }
			set { SetProperty<AmazonInstanceTypes>("EC2InstanceType", value); }
		}

		[Property("EC2KeyPair")]
		public string EC2KeyPair
		{
			get { return GetProperty<string>("EC2KeyPair"); }
			set { SetProperty<string>("EC2KeyPair", value); }
		}

		[Property("EC2Subnet")]
		public string EC2Subnet
		{
			get { return GetProperty<string>("EC2Subnet"); }
			set { SetProperty<string>("EC2Subnet", value); }
		}
			
		/// <summary>
		/// The Azure settings are plain strings that this class does not check or combine.
		/// </summary>
		[Property ("AzureStorageContainerName")]
		public string AzureStorageContainerName
		{
			get { return GetProperty<string> ("AzureStorageContainerName"); }
			set { SetProperty<string> ("AzureStorageContainerName", value); }
		}

		[Property ("AzureVMSize")]
		public string AzureVMSize
		{
			get { return GetProperty<string> ("AzureVMSize"); }
			set { SetProperty<string> ("AzureVMSize", value); }
		}

		[Property ("AzureVirtualNetwork")]
		public string AzureVirtualNetwork
		{
			get { return GetProperty<string> ("AzureVirtualNetwork"); }
			set { SetProperty<string> ("AzureVirtualNetwork", value); }
		}

		[Property ("AzureSubnet")]
		public string AzureSubnet
		{
			get { return GetProperty<string> ("AzureSubnet"); }
			set { SetProperty<string> ("AzureSubnet", value); }
		}

		[Property("AzureNICName")]
		public string AzureNICName
		{
			get { return GetProperty<string>("AzureNICName"); }
			set { SetProperty<string>("AzureNICName", value); }
		}

		[Property("AzureTargetPlatform")]
		public string AzureTargetPlatform
		{
			get { return GetProperty<string>("AzureTargetPlatform"); }
			set { SetProperty<string>("AzureTargetPlatform", value); }
		}

		/// <summary>
		/// Both controller arrays must be set, or the foreach loops throw. Kilobytes divided by
		/// 1048576 gives gigabytes: two disks of 10485760 KB each come to 20.
		/// </summary>
		public double GetTotalSize()
		{
			// All sizes are added up in kilobytes first and divided only once, so rounding happens
			// a single time at the end.
			double size = 0d;
			// A null element in either array also throws, because GetDiskSize is called on it. The
			// order of the two loops does not change the sum.
			foreach (Controller ide in IDEControllers)
				size += ide.GetDiskSize();

			foreach (Controller scsi in SCSIControllers)
				size += scsi.GetDiskSize();

			// Floating-point division keeps fractions. For example, 524288 KB in total gives 0.5,
			// and an empty pair of arrays gives 0.
			return size / 1048576.0;
		}
	}
}
