/*
 * Numeric job states stored as ushort, which WaitForJob compares with the JobState property of a
 * polled WMI job.
 */
using System;

namespace LorreTro.Migration.HyperV
{
    [Serializable]
    internal enum JobState : ushort
    {
        New = 2,
        Starting = 3,
        Running = 4,
        Suspended = 5,
        ShuttingDown = 6,
        Completed = 7,
        Terminated = 8,
        Killed = 9,
        Exception = 10,
        Service = 11
    }
}
