namespace LorreTro.Migration.ManagementModelV2
{
	/// <summary>
	/// A virtual switch of a Hyper-V host with its ports.
	/// </summary>
	public class VirtualNetwork
	{
		readonly VirtualSwitchPort[] ports;

		public VirtualNetwork(VirtualSwitchPort[] ports)
		{
			this.ports = ports ?? new VirtualSwitchPort[0];
		}

		public string Name { get; set; }
		public string Path { get; set; }
		public string Id { get; set; }
		public string Description { get; set; }
		public DeviceStatus Status { get; set; }

		public class VirtualNetworkBindingInfo
		{
			public VPortConnectionType ConnectionType { get; set; }
		}

		/// <summary>
		/// How the switch reaches outside: through an external port, through an internal one only,
		/// or not at all (null).
		/// </summary>
		public VirtualNetworkBindingInfo GetBindingInfo()
		{
			VirtualNetworkBindingInfo info = null;
			foreach (VirtualSwitchPort port in ports)
			{
				if (port.ConnectionType == VPortConnectionType.External)
					return new VirtualNetworkBindingInfo { ConnectionType = VPortConnectionType.External };
				if (port.ConnectionType == VPortConnectionType.Internal)
					info = new VirtualNetworkBindingInfo { ConnectionType = VPortConnectionType.Internal };
			}
			return info;
		}
	}

	public class VirtualSwitchPort
	{
		public string Name { get; set; }
		public string Id { get; set; }
		public string Path { get; set; }
		public string SwitchId { get; set; }
		public DeviceStatus Status { get; set; }
		public VPortConnectionType ConnectionType { get; set; }
		public string ConnectionEndPoint { get; set; }
		public string ConnectionEndPointPath { get; set; }
		public bool IsConnected { get; set; }
		public ushort VLanId { get; set; }
	}

	/// <summary>
	/// The connection of a guest's network adapter to a switch port.
	/// </summary>
	public class SwitchEthernetPort : Resource
	{
		public override string ResourceSubtype { get { return "Microsoft:Hyper-V:Ethernet Connection"; } }
		public override ResourceType ResourceType { get { return ResourceType.EthernetPort; } }
	}
}
