using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Microsoft.Win32;

namespace Docker.Engines
{
    public class RegistryWatcher
    {
        [Flags]
        private enum REG_NOTIFY_CHANGE : uint
        {
            NAME = 0x01,
            ATTRIBUTES = 0x02,
            LAST_SET = 0x04,
            SECURITY = 0x08
        }

        /// <summary>
        /// Notifies the caller about changes to the attributes or contents of a specified registry key.
        /// </summary>
        /// <param name="hKey">A handle to the key.</param>
        /// <param name="watchSubtree">Indicates whether to report changes in a specified key and all of its subkeys or only in a specified key.</param>
        /// <param name="notifyFilter">The kind of changes for which the operation should be completed.</param>
        /// <param name="hEvent">A handle to an event object.</param>
        /// <param name="asynchronous">Indicates whether the function returns immediately or waits.</param>
        /// <returns>ERROR_SUCCESS</returns>
        /// <see href="https://docs.microsoft.com/en-us/windows/win32/api/winreg/nf-winreg-regnotifychangekeyvalue"/>
        [DllImport("Advapi32.dll", SetLastError=false)]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, REG_NOTIFY_CHANGE notifyFilter, IntPtr hEvent, bool asynchronous);


        /// <summary>
        /// Starts a long-running task that calls callback after every value change under HKCU\key,
        /// excluding subkeys, for the life of the process. If the key is missing, nothing is
        /// watched and callback is never called; if the key is deleted or the notification call
        /// fails, watching ends.
        /// </summary>
        public static void HandleRegistryKeyChange(string key, Action callback)
        {
            var notifyKeyChangeTask = new Task(() =>
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (regKey == null) return;

                    while (true)
                    {
                        // With asynchronous set to false this call blocks until a value is set.
                        // The registration covers only one change, so it is made again on each
                        // pass through the loop.
                        if (RegNotifyChangeKeyValue(regKey.Handle.DangerousGetHandle(), false, REG_NOTIFY_CHANGE.LAST_SET, IntPtr.Zero, false) != 0) return;
                        // The callback runs on the watcher thread. It has to return before the
                        // next change can be picked up.
                        callback();
                    }
                }
            }, TaskCreationOptions.LongRunning);
            notifyKeyChangeTask.Start();
        }
    }
}
