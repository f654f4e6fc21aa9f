// Stand-in for the caller's facts about this Windows (IWindowsOsInfo): whether it can run WSL 2, as set.
using Docker.Core;

namespace Docker.Stubs.Hosts
{
    public class WindowsOsInfo : IWindowsOsInfo
    {
        public bool CanRunWSL2 { get; set; }
    }
}
