namespace Docker.ApiServices.Services
{
    public enum ContainerEngineStatus
    {
        /// <summary>
        /// Nothing reported yet.
        /// </summary>
        Unknown,
        Running,
        Failed,
        NotAnswering
    }
}
