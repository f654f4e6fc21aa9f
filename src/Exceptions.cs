/*
 * Exceptions for engine operations. One keeps the name of the Windows policy that conflicts with
 * an operation. The other carries a warning message as given, as thrown by SwitchDaemonAsync.
 */
using System;

namespace Docker.Engines
{
    public class BackendConflictingPolicyException : Exception
    {
        public string Policy { get; }

        public BackendConflictingPolicyException(string policy)
            : base($"Windows policy \"{policy}\" is conflicting with current operation")
        {
            Policy = policy;
        }
    }

    public class BackendWarnException : Exception
    {
        public BackendWarnException(string message) : base(message)
        {
        }
    }
}
