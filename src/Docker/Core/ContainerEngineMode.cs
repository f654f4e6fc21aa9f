namespace Docker.Core
{
    public enum ContainerEngineMode
    {
        Linux,
        WindowsContainers,
        All
    }
}
