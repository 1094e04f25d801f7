/*
 * Base class for disk controllers that own a list of drives and track pending changes through
 * DeviceStatus flags. AddDisk and RemoveDisk flag drives Added or Deleted and flag the controller
 * Modified. RemoveDisk(DiskDrive) drops a drive that is not Existing at once, but keeps an
 * Existing one listed so its deletion can still be applied. After changes are saved,
 * ConfirmDiskChangesSaved resets the first N drives to Existing and drops the deleted ones.
 * Reading Status also flags the controller Modified when any drive has a pending change.
 */
using System;
using System.Collections.Generic;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using System.Collections.ObjectModel;

namespace LorreTro.Migration.ManagementModelV2
{
	public abstract class Controller : Resource
	{
		private List<DiskDrive> disks;

		public abstract int MaxChannels { get; }
		public abstract string ResourceName { get; }

		protected Controller ()
		{
			disks = new List<DiskDrive> ();
		}

		public string Name { get; set; }
		public string Address { get; set; }
		public string InstanceId { get; set; }
		/// <summary>
		/// Returns a read-only wrapper over the live list, so changes have to go through AddDisk
		/// and RemoveDisk.
		/// </summary>
		public ReadOnlyCollection<DiskDrive> Disks { get { return disks.AsReadOnly (); } }

		public void AddDisk(DiskDrive disk)
		{
			if (disk == null)
				ExceptionPolicy.RaiseException (new ArgumentNullException("disk"));

			// The Owner setter also flags the disk Modified. A removed existing disk is still listed.
			disk.Owner = this;
			// A removed Existing disk can be re-added; this check keeps it from appearing twice.
			if (!disks.Contains(disk))
				disks.Add(disk);

			// Clears Deleted so a re-added disk is no longer pending removal. An Existing disk
			// re-added this way carries both Existing and Added.
			disk.Status &= ~DeviceStatus.Deleted;
			disk.Status |= DeviceStatus.Added;

			Status |= DeviceStatus.Modified;
		}

		/// <summary>
		/// Unlike the DiskDrive overload, this overload only flags the disk and never takes it out
		/// of the list; ConfirmDiskChangesSaved removes it when it falls within firstN.
		/// </summary>
		public void RemoveDisk(int index)
		{
			if (index < 0 || index >= disks.Count)
				ExceptionPolicy.RaiseException(new ArgumentException("Invalid disk index", "index"));

			disks[index].Status |= DeviceStatus.Deleted;
			Status |= DeviceStatus.Modified;
		}

		public void RemoveDisk(DiskDrive drive)
		{
			if (drive == null)
				ExceptionPolicy.RaiseException(new ArgumentNullException("drive"));

			if (!disks.Contains(drive))
				ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("drive"));

			// A drive that was never saved has nothing to delete on the host, so it leaves the
			// list now. An Existing drive stays, flagged Deleted, until confirmation.
			if ((drive.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
				disks.Remove(drive);

			drive.Status |= DeviceStatus.Deleted;
			Status |= DeviceStatus.Modified;
		}

		public override DeviceStatus Status
		{
			get
			{
				// When the controller's own flags already show a change, or it has no disks, the
				// stored status is returned unchanged.
				if ((base.Status & DeviceStatus.Added) == DeviceStatus.Added ||
				    (base.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted ||
				    (base.Status & DeviceStatus.Modified) == DeviceStatus.Modified ||
				    disks.Count == 0)
				    return base.Status;

				// Any drive whose status is neither None nor exactly Existing adds Modified to the
				// stored status, so this getter writes state. For example, a drive with
				// Existing|Modified makes the controller Modified.
				foreach (DiskDrive drive in disks)
				{
					if (drive.Status != DeviceStatus.None &&
					    drive.Status != DeviceStatus.Existing)
					{
						base.Status |= DeviceStatus.Modified;
						break;
					}
				}

				return base.Status;
			}
			set
			{
				base.Status = value;
			}
		}

		/// <summary>
		/// firstN runs from 0 to Count; with three disks and firstN 2, only disks 0 and 1 are
		/// handled. Deleted drives are collected first and removed after the loop, so indices do
		/// not shift while iterating.
		/// </summary>
		public void ConfirmDiskChangesSaved(int firstN)
		{
			if (firstN < 0 || firstN > disks.Count)
				ExceptionPolicy.RaiseException (new ArgumentOutOfRangeException("firstN"));
			
			List<DiskDrive> removeList = new List<DiskDrive> ();
			for (int i = 0; i < firstN; i++)
			{
				if ((disks [i].Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
					removeList.Add (disks [i]);

				// An Added or Existing drive gets exactly Existing, which clears its other flags.
				// The controller's own status is not reset here.
				if ((disks [i].Status & DeviceStatus.Added) == DeviceStatus.Added ||
				    (disks [i].Status & DeviceStatus.Existing) == DeviceStatus.Existing)
					disks [i].Status = DeviceStatus.Existing;
			}

			foreach (DiskDrive drive in removeList)
				disks.Remove (drive);
		}

		/// <summary>
		/// The sum is in KB, as capacityInKB is, and includes drives still listed while flagged
		/// Deleted.
		/// </summary>
		public double GetDiskSize()
		{
			double size = 0d;
			foreach (DiskDrive d in Disks) {
				size += d.capacityInKB;
			}
			return size;
		}
	}
}
