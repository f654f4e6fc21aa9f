namespace Docker.Core
{
    public class CommandLineOptions
    {
        public bool AddHostDockerInternalRegistry { get; set; }
        public bool Stage { get; set; }
        public string TokenRefreshThreshold { get; set; }
        public bool AcceptLicense { get; set; }
    }
}
