// Stand-in for the daemon options (IDaemonConfigLoader): the JSON text of each mode, settable. Deleting a
// mode's options puts its default back, as the options file is written anew with defaults when missing.
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Docker.ApiServices.DaemonConfig;
using Docker.Core;

namespace Docker.Stubs.Hosts
{
    public class DaemonConfigLoader : IDaemonConfigLoader
    {
        public const string LinuxDefault = "{\"builder\":{\"gc\":{\"enabled\":true,\"defaultKeepStorage\":\"20GB\"}},\"experimental\":false}";
        public const string WindowsDefault = "{\"experimental\":false}";

        public DaemonConfigLoader()
        {
            Delete(ContainerEngineMode.Linux);
            Delete(ContainerEngineMode.WindowsContainers);
        }

        public ConcurrentDictionary<ContainerEngineMode, string> Options { get; } = new ConcurrentDictionary<ContainerEngineMode, string>();

        public Task<string> GetAsync(ContainerEngineMode mode)
        {
            return Task.FromResult(Options[mode]);
        }

        internal void Delete(ContainerEngineMode mode)
        {
            Options[mode] = mode == ContainerEngineMode.Linux ? LinuxDefault : WindowsDefault;
        }
    }
}
