/*
 * Exception thrown by ExportSystemDefinitionSnapshots when an export job fails; its message names
 * the VM.
 */
using System;

namespace LorreTro.Migration.HyperV.WmiTools.Exceptions
{
    public class ExportVmFailException : Exception
    {
        public ExportVmFailException(string vm_name)
            : base("Failed to export VM " + vm_name)
        {
            
        }
    }
}
