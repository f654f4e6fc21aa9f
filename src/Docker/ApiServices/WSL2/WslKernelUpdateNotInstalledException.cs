using System;

namespace Docker.ApiServices.WSL2
{
    /// <summary>
    /// WSL 2 cannot start until the user installs the kernel update.
    /// </summary>
    public class WslKernelUpdateNotInstalledException : Exception
    {
    }
}
