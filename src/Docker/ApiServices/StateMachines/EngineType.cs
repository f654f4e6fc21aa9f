namespace Docker.ApiServices.StateMachines
{
    public enum EngineType
    {
        LinuxHyperVEngine,
        WindowsEngine,
        Other
    }
}
