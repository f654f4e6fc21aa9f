using System;
using System.Collections.Generic;
using System.Linq;

namespace Docker.Core.Features
{
    /// <summary>
    /// Asks the caller to install the features that are not enabled, or to use WSL 2 where it can run.
    /// </summary>
    public class BackendInstallFeatureException : Exception
    {
        public BackendInstallFeatureException(IEnumerable<WindowsFeature> features, bool canRunWsl2)
            : base("Required Windows feature(s) not enabled: " + string.Join(", ", features.Select(f => f.Name)))
        {
            Features = features.ToList();
            CanRunWsl2 = canRunWsl2;
        }

        public IList<WindowsFeature> Features { get; }
        public bool CanRunWsl2 { get; }
    }
}
