/*
 * Declares turning settings into a WSL2Configuration, implemented by WSL2Configurator.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WSL2Configurator))]
    public interface IWSL2Configurator
    {
        WSL2Configuration PrepareConfiguration(Settings settings);
    }
}
