/*
 * Reports whether the integer value at HKLM\SYSTEM\CurrentControlSet\Policies\groupPath\valueName
 * equals 1. A missing key, a missing value or a non-integer value all count as not enabled.
 */
using System.IO;
using Microsoft.Win32;

namespace Docker.Engines
{
    public class WindowsPolicyHelper : IWindowsPolicyHelper
    {
        public bool IsPolicyEnabled(string groupPath, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Path.Combine(@"SYSTEM\CurrentControlSet\Policies", groupPath)))
            {
                if (key?.GetValue(valueName) is int value)
                    return value == 1;
            }
            return false;
        }
    }
}
