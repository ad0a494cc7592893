using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Toolbox
{
    internal static class ShellLauncher
    {
        /// <summary>
        /// Opens an address or a file with the user's default program. Mono 6 cannot shell-execute
        /// an address on Linux (mono/mono#19836: "Cannot find the specified file"), so there it
        /// goes through xdg-open, which is what shell execution would have run.
        /// </summary>
        internal static void Open(string target)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }))
                {
                }
            }
            catch (Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                using (Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }))
                {
                }
            }
        }
    }
}
