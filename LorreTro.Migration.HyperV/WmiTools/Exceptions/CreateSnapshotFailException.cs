/*
 * Exception with a fixed message, thrown by WmiProvider.CreateSnapshot when the snapshot job does
 * not complete.
 */
using System;

namespace LorreTro.Migration.HyperV.WmiTools.Exceptions
{
    public class CreateSnapshotFailException : Exception
    {
        public CreateSnapshotFailException() : base("Failed to create snapshot VM")
        {
            
        }
    }
}
