/*
 * Base class for drives attached to a controller. The setters for Address, Connection, Owner,
 * IsPhysicalDisk and HostResource add the Modified flag only when the value actually changes;
 * strings are compared ordinally, ignoring case. Name, InstanceId, ExtentPath, capacityInKB and
 * Convert are plain properties and are not tracked. IsPhysicalDisk and HostResource go through
 * virtual Core methods so derived drives can add side effects. A new drive has Convert set to
 * true.
 */
using System;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.ManagementModelV2
{
	public abstract class DiskDrive : Resource
	{
		private string connection;
		private string hostResource;
		private Controller controller;
		private bool isPhysicalDisk;
		private string lun;

		public abstract string ExtentResourceSubtype { get; }

		protected DiskDrive ()
		{
			Convert = true;
		}

		public string Name { get; set; }
		public string InstanceId { get; set; }
		public string ExtentInstanceId { get; set; }

		public string Address {
			get { return lun; }
			set {
				if (!String.Equals (lun, value, StringComparison.OrdinalIgnoreCase)) {
					lun = value;
					Status |= DeviceStatus.Modified;
				}
			}
		}

		public string Connection {
			get {
				return connection;
			}

			set {
				if (String.Equals (connection, value, StringComparison.OrdinalIgnoreCase))
					return;

				connection = value;
				Status |= DeviceStatus.Modified;
			}
		}

		public Controller Owner
		{
			get
			{
				return controller;
			}
			set
			{
				// This is a reference comparison. Controller.AddDisk depends on this setter to
				// flag a moved disk Modified.
				if (controller == value)
					return;

				controller = value;
				Status |= DeviceStatus.Modified;
			}
		}

		public bool IsPhysicalDisk {
			get { return isPhysicalDisk; }
			set { SetIsPhysicalDiskCore (value); }
		}

		public string HostResource {
			get { return hostResource; }
			set { SetHostResourceCore (value); }
		}

		public string ExtentPath { get; set; }

		protected virtual void SetHostResourceCore (string value)
		{
			if (String.Equals (hostResource, value, StringComparison.OrdinalIgnoreCase))
				return;

			hostResource = value;
			Status |= DeviceStatus.Modified;
		}

		protected virtual void SetIsPhysicalDiskCore (bool value)
		{
			if (isPhysicalDisk == value)
				return;

			isPhysicalDisk = value;
			Status |= DeviceStatus.Modified;
		}

		/// <summary>
		/// Controller.GetDiskSize adds these values up.
		/// </summary>
		public ulong capacityInKB { get; set; } // Capacity in KiloBytes
		public bool Convert { get; set; }

		public override string ToString ()
		{
			return String.Format ("{0} (Capacity {1} Kb)", Name, capacityInKB);
		}
	}
}
