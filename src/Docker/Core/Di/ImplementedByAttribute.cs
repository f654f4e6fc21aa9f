using System;

namespace Docker.Core.Di
{
    /// <summary>
    /// Names the class that the dependency container creates for an interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ImplementedByAttribute : Attribute
    {
        public ImplementedByAttribute(Type implementation)
        {
            Implementation = implementation;
        }

        public Type Implementation { get; }
    }
}
