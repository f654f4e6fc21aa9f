/*
 * Declares the operations on the container engines: starting, stopping, restarting with changed
 * settings, switching between Linux and Windows containers, and resetting or removing their data;
 * the ImplementedBy attribute names Engines as its implementation.
 */
using System;
using System.Threading.Tasks;
using Docker.ApiServices.UserPrompts;
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Engines
{
    [ImplementedBy(typeof(Engines))]
    public interface IEngines
    {
        IElectronWindows ElectronWindows { set; }
        Task StartAsync();
        Task StopAsync(bool allEngines = false);
        Task ResetToDefaultAsync();
        Task RemoveDataAsync(bool removeHyperVData, bool removeWSL2Data, bool removeWindowsContainersData);
        Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk);
        Task RestartAsync(Settings previousSettings = null);
        Task ApplyAndRestartAsync(Action<Settings> changes = null);
        Task SwitchDaemonAsync(ContainerEngineMode? mode);
    }
}
