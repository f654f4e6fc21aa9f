using Docker.Core.Di;

namespace Docker.Core
{
    /// <summary>
    /// Locations that depend on the settings or on where the program is installed.
    /// </summary>
    [ImplementedBy(typeof(DynamicPaths))]
    public interface IDynamicPaths
    {
        string GetPkiFolder(Settings settings);
        string GetDockerExe();
    }
}
