/*
 * Declares a yes-or-no check of a policy value under a group path.
 */
using Docker.Core.Di;

namespace Docker.Engines
{
    [ImplementedBy(typeof(WindowsPolicyHelper))]
    public interface IWindowsPolicyHelper
    {
        bool IsPolicyEnabled(string groupPath, string valueName);
    }
}
