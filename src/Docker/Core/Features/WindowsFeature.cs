namespace Docker.Core.Features
{
    public class WindowsFeature
    {
        public static readonly WindowsFeature HyperV = new WindowsFeature("Microsoft-Hyper-V");
        public static readonly WindowsFeature Containers = new WindowsFeature("Containers");

        private WindowsFeature(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
