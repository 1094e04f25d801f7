/*
 * Maps between the vSphere API's VirtualMachinePowerState values and the library's VMPowerStates
 * enum, one to one in both directions, over three states.
 */
using System;
using Vim25Api = LorreTro.Migration.VMware.Vim25Api;

namespace LorreTro.Migration
{
    /// <summary>
    /// Virtual machine power states
    /// </summary>
    public enum VMPowerStates
    {
        /// <summary>
        /// The virtual machine is powered off.
        /// </summary>
        PoweredOff = 0,
        /// <summary>
        /// The virtual machine is powered on .
        /// </summary>
        PoweredOn = 1,
        /// <summary>
        /// The virtual machine is suspended.
        /// </summary>
        Suspended = 2
    }

    public static class VMPowerStatesConverter
    {
        /// <summary>
        /// Converts a vSphere power state. Any value outside the three mapped states throws
        /// NotSupportedException carrying the value's name.
        /// </summary>
        public static VMPowerStates ConvertTo(Vim25Api.VirtualMachinePowerState source)
        {
            switch (source)
            {
                case (Vim25Api.VirtualMachinePowerState.poweredOff):
                    return VMPowerStates.PoweredOff;
                case (Vim25Api.VirtualMachinePowerState.poweredOn):
                    return VMPowerStates.PoweredOn;
                case (Vim25Api.VirtualMachinePowerState.suspended):
                    return VMPowerStates.Suspended;
                default:
                    throw new NotSupportedException(source.ToString());
            }
        }

        /// <summary>
        /// Inverse of ConvertTo. A value cast from an integer other than 0, 1 or 2 throws
        /// NotSupportedException, with that number as its text.
        /// </summary>
        public static Vim25Api.VirtualMachinePowerState ConvertFrom(VMPowerStates source)
        {
            switch (source)
            {
                case (VMPowerStates.PoweredOff):
                    return Vim25Api.VirtualMachinePowerState.poweredOff;
                case (VMPowerStates.PoweredOn):
                    return Vim25Api.VirtualMachinePowerState.poweredOn;
                case (VMPowerStates.Suspended):
                    return Vim25Api.VirtualMachinePowerState.suspended;
                default:
                    throw new NotSupportedException(source.ToString());
            }
        }
    }
}
