/*
 * Holds the state of one background operation: the output parameters a WMI method call returned,
 * plus settable error, cancellation, termination and progress fields and the BackgroundWorker that
 * runs it.
 */
using System;
using System.ComponentModel;
using System.Management;

using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.HyperV
{
    public sealed class BackgroundJob
    {
        public BackgroundJob()
        {
        }
        public BackgroundJob(ManagementBaseObject outParams)
        {
            // A null argument is handed to ExceptionPolicy as an ArgumentNullException instead of
            // being stored without comment.
            if (outParams == null)
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentNullException("outParameters"));
            }
            OutParams = outParams;
            
        }

        public ManagementBaseObject OutParams { get; private set; }

        public UInt16 ErrorCode { get; set; }

        public string Errors { get; set; }

        public bool WasCancelRequested { get; set; }

        public bool PendingTermination { get; set; }

        public UInt16 PercentComplete { get; set; }

        public BackgroundWorker Worker { get; set; }
    }
}
