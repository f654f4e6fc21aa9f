using System;

namespace Docker.Core.Features
{
    public class HyperVPreconditionException : Exception
    {
        public HyperVPreconditionException(string message) : base(message)
        {
        }
    }
}
