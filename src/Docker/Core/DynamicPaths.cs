using System.IO;

namespace Docker.Core
{
    public class DynamicPaths : IDynamicPaths
    {
        public string GetPkiFolder(Settings settings)
        {
            return Path.Combine(settings.DataFolder, "pki");
        }

        public string GetDockerExe()
        {
            return Path.Combine(Paths.Resources, "docker.exe");
        }
    }
}
