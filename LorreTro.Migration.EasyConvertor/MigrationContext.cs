using System;
using System.Collections.Generic;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor
{
	/// <summary>
	/// What the wizard pages of one migration share: the engine, the sessions to the source and
	/// target hosts, the machines chosen and the settings made for them. The lists exist from
	/// construction, so pages clear and fill them.
	/// </summary>
	public class MigrationContext
	{
		public MigrationContext()
		{
			Engine = ConversionEngine.GetInstance();
			SourceVms = new List<ManagedEntity>();
			TargetVmsConfiguration = new List<GuestConfiguration>();
			TargetVHDPaths = new List<string>();
			TargetVHDX = new List<bool>();
			TargetVirtualNetworks = new List<IEnumerable<VirtualNetwork>>();
			StartVmsAfterMigration = new List<bool>();
			MessageAfterMigration = new List<string>();
		}

		public ConversionEngine Engine { get; set; }

		public ProviderSession SourceSession { get; set; }

		public ProviderSession TargetSession { get; set; }

		/// <summary>
		/// The ESX(i) host or vCenter Server the user connected to.
		/// </summary>
		public string ESXInfrastructureServer { get; set; }

		/// <summary>
		/// The host the chosen machines run on, shown in the summaries.
		/// </summary>
		public string ESXSourceHost { get; set; }

		// One machine (ESX to Hyper-V, simple wizard)
		public ManagedEntity SourceVm { get; set; }

		public GuestConfiguration TargetVmConfiguration { get; set; }

		public string TargetVHDPath { get; set; }

		public VirtualNetwork[] VirtualNetworks { get; set; }

		public bool StartVmAfterMigration { get; set; }

		// Several machines, index for index with SourceVms
		public List<ManagedEntity> SourceVms { get; set; }

		public List<GuestConfiguration> TargetVmsConfiguration { get; set; }

		public IList<string> TargetVHDPaths { get; set; }

		public IList<bool> TargetVHDX { get; set; }

		public List<IEnumerable<VirtualNetwork>> TargetVirtualNetworks { get; set; }

		public List<bool> StartVmsAfterMigration { get; set; }

		public List<string> MessageAfterMigration { get; set; }

		/// <summary>
		/// Local folder where disks are downloaded and converted.
		/// </summary>
		public string TempPath { get; set; }

		/// <summary>
		/// Connects to an ESX(i) host or vCenter Server as the source; runs on a worker thread.
		/// A refused connection throws from the engine.
		/// </summary>
		public bool StartVMWareSession(string host, string user, string password)
		{
			ProviderSession session = Engine.CreateSession(Platform.VMware, host, user, password);
			if (session == null)
				return false;

			SourceSession = session;
			ESXInfrastructureServer = host;
			return true;
		}

		/// <summary>
		/// Connects to the target: a Hyper-V host, an AWS region or an Azure tenant.
		/// </summary>
		public bool StartTargetSession(Platform platform, string host, string user, string password)
		{
			ProviderSession session = Engine.CreateSession(platform, host, user, password);
			if (session == null)
				return false;

			TargetSession = session;
			return true;
		}
	}
}
