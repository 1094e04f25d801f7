/*
 * Base class for guest network adapters that tracks edits. The setters for MAC address, static-MAC
 * flag, MAC spoofing, VLAN id and switch name each add the Modified flag only when the value
 * changes, comparing strings ordinally and ignoring case. Name and VirtualSwitchPortPath are plain
 * properties and never mark a change.
 */
using System;

namespace LorreTro.Migration.ManagementModelV2
{
	public abstract class NetworkAdapter : Resource
	{
		bool isStaticMacAddress;
		bool allowMacSpoofing;
		string address;
		short vLanId;
		string virtualSwitchName;

		protected NetworkAdapter()
		{
		}

		public string Name { get; set; }

		public string Address
		{
			get { return address; }
			set
			{
				// Because case is ignored, writing the same MAC address in other letter case keeps
				// the old text and does not flag Modified.
				if (!String.Equals(address, value, StringComparison.OrdinalIgnoreCase))
				{
					address = value;
					Status |= DeviceStatus.Modified;
				}
			}
		}

		public bool IsStaticMacAddress
		{
			get { return isStaticMacAddress; }
			set
			{
				if (isStaticMacAddress != value)
				{
					isStaticMacAddress = value;
					Status |= DeviceStatus.Modified;
				}
			}
		}

		public bool AllowMacSpoofing
		{
			get { return allowMacSpoofing; }
			set
			{
				if (value != allowMacSpoofing)
				{
					allowMacSpoofing = value;
					Status |= DeviceStatus.Modified;
				}
			}
		}

		public short VLanId
		{
			get{ return vLanId; }
			set
			{
				if(vLanId!=value)
				{
					vLanId=value;
					Status|=DeviceStatus.Modified;
				}
			}
		}

		public string VirtualSwitchName
		{
			get { return virtualSwitchName; }
			set
			{
				if (!String.Equals(virtualSwitchName, value, StringComparison.OrdinalIgnoreCase))
				{
					virtualSwitchName = value;
					Status |= DeviceStatus.Modified;
				}
			}
		}

		/// <summary>
		/// Changing the port path does not flag Modified, unlike the switch name.
		/// </summary>
		public string VirtualSwitchPortPath
		{
			get;
			set;
		}
	}
}
