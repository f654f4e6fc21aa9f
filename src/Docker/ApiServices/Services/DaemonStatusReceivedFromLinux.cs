namespace Docker.ApiServices.Services
{
    /// <summary>
    /// The status that the engine in the Linux VM reported.
    /// </summary>
    public struct DaemonStatusReceivedFromLinux
    {
        public ContainerEngineStatus Status { get; set; }
    }
}
