using System.Collections.Generic;

namespace Docker.Core.Features
{
    /// <summary>
    /// The checked features that this Windows edition lacks, and those that it has but are not enabled.
    /// </summary>
    public class FeatureCheckResult
    {
        public IList<WindowsFeature> NotAvailable { get; set; } = new List<WindowsFeature>();
        public IList<WindowsFeature> NotEnabled { get; set; } = new List<WindowsFeature>();
    }
}
