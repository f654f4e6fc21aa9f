using System;

namespace Docker.Core
{
    public class DockerException : Exception
    {
        public DockerException(string message) : base(message)
        {
        }
    }
}
