/*
 * Carries a launch's outcome: a status and, where known, the started or found process, the caught
 * exception, the exit code and whether de-elevation failed.
 */
using System;
using System.Diagnostics;

namespace Amazon.Fuel.Common.Contracts
{
    public class LaunchResult
    {
        public enum EStatus
        {
            Success,
            Exception,
            ExceptionLinking,
            FileNotFound,
            AlreadyRunning,
            UacDenial,
            RequireElevation,
            ReturnCodeInvalid,
            ArchitectureMismatch
        }

        public EStatus Status { get; set; }
        public Process Process { get; set; }
        public Exception Exception { get; set; }
        public int ExitCode { get; set; }
        public bool DelevationFailure { get; set; }
    }
}
