/*
 * Declares the contract a source or target platform fulfils for migration, plus the enums its
 * callers pass: the platform kinds, keys for platform-specific lookups through GetPropertyValue,
 * and disk formats with thick and thin variants. The interface covers signing in, finding and
 * reading guests, copying their disks to a target path with progress on a BackgroundWorker,
 * adjusting and deploying a guest configuration, and impersonation, which hands back a context to
 * revert.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Management;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration
{
	/// <summary>
	/// One source or target platform (VMware, Hyper-V, AWS, Azure) as the conversion engine drives it.
	/// </summary>
	public interface IPlatformProvider : IDisposable
	{
		string GetUsername();
		string GetPassword();
		void Authenticate();
		void Authenticate(string address, string userName, string password);

		object GetPropertyValue(PlatformProperties property, params object[] parameters);
		ManagedEntity GetHostConfiguration();
		ManagementScope GetManagementScope();
		ReadOnlyCollection<ManagedEntity> EnumManagementContainers();
		string FindGuest(string managementPath, string name);
		GuestConfiguration GetGuestConfiguration(string id);
		bool SetGuestState(string guestId, GuestState state);

		bool GetGuestHardDisks(GuestConfiguration configuration, string targetPath, BackgroundWorker worker);
		bool CleanupGuestVolume(string physicalPath);
		bool CleanupGuestConfiguration(GuestConfiguration config);
		bool FixupGuestConfiguration(GuestConfiguration config);
		bool DeployGuest(GuestConfiguration config);

		PlatformDefaults GetDefaultSettings();
		ImpersonationContext Impersonate();
		void RevertImpersonation(ImpersonationContext context);
	}

	public enum Platform
	{
		Unknown,
		VMware,
		HyperV,
		Aws,
		Azure,
	}

	public enum PlatformProperties
	{
		Buckets,
		KeyNames,
		Subnets,
		Subscriptions,
		SelectedSubscription,
		StorageAccounts,
		SelectedStorageAccount,
		ResourceGroups,
		SelectedResourceGroup,
		Containers,
		VMSizes,
		VirtualNetworks,
		NetworkInterfaces,
	}

	/// <summary>
	/// DiskManager converts from any of these but only to VHD or VHDX; a THICK target gets a fixed
	/// image and a THIN one a dynamic image.
	/// </summary>
	public enum DiskFormat
	{
		VMDK_THICK,
		VMDK_THIN,
		VHD_THICK,
		VHD_THIN,
		VHDX_THICK,
		VHDX_THIN
	}
}
