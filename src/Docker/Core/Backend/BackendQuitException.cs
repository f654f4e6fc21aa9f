using System;

namespace Docker.Core.Backend
{
    /// <summary>
    /// A failure after which the requested operation cannot go on on this machine.
    /// </summary>
    public class BackendQuitException : Exception
    {
        public BackendQuitException(string message) : base(message)
        {
        }
    }
}
