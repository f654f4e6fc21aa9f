/*
 * Holds the constant names of the two WSL distros, main and data.
 */
namespace Docker.Engines.WSL2
{
    public static class DistroNames
    {
        public const string Main = "docker-desktop";
        public const string Data = "docker-desktop-data";
    }
}
