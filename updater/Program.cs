using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Toolbox
{
    /// <summary>
    /// Runs the downloaded installer once Toolbox has exited, so the installer can replace
    /// Toolbox's files, then starts Toolbox again. Called by UpdateService.StartUpdater as
    /// --parent-pid N --installer "path" --target "path".
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int parentProcessId = -1;
            string installerPath = null;
            string targetPath = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--parent-pid":
                        int.TryParse(args[i + 1], out parentProcessId);
                        break;
                    case "--installer":
                        installerPath = args[i + 1];
                        break;
                    case "--target":
                        targetPath = args[i + 1];
                        break;
                }
            }

            if (args.Length != 6 || parentProcessId <= 0
                || !File.Exists(installerPath) || string.IsNullOrWhiteSpace(targetPath))
            {
                return Fail(2, "usage: ToolboxUpdater --parent-pid N --installer \"path\" "
                    + "--target \"path\" (the installer must exist).");
            }

            WaitForParentExit(parentProcessId);

            try
            {
                using (Process installer = Process.Start(new ProcessStartInfo(installerPath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(installerPath)
                }))
                {
                    installer.WaitForExit();
                    if (installer.ExitCode != 0)
                    {
                        return Fail(3, "The installer failed with exit code "
                            + installer.ExitCode.ToString() + ".");
                    }
                }

                // Not waited for: the restarted Toolbox outlives the updater.
                Process.Start(new ProcessStartInfo(targetPath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(targetPath)
                }).Dispose();
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(4, ex.Message);
            }
        }

        /// <summary>
        /// A parent that has already ended is the normal case when Toolbox exits quickly. Mono
        /// cannot wait on a process it did not start (WaitForExit returns false at once), so the
        /// loop also looks the process up again until it is gone.
        /// </summary>
        private static void WaitForParentExit(int processId)
        {
            try
            {
                while (true)
                {
                    using (Process parent = Process.GetProcessById(processId))
                    {
                        if (parent.WaitForExit(250))
                        {
                            return;
                        }
                    }

                    Thread.Sleep(250);
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById found no such process: the parent has ended.
            }
        }

        private static int Fail(int exitCode, string message)
        {
            Console.Error.WriteLine("ToolboxUpdater: " + message);
            return exitCode;
        }
    }
}
