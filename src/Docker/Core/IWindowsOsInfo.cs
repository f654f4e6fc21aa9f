namespace Docker.Core
{
    public interface IWindowsOsInfo
    {
        bool CanRunWSL2 { get; }
    }
}
