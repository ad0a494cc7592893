using System;
using System.Linq;
using System.Windows.Forms;

namespace Toolbox
{
    internal static class Program
    {
        /// <summary>
        /// The switches are the commands that ShellIntegration registers for Explorer and that the
        /// firewall step and the scheduled task start; with none, Toolbox runs in the tray.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string command = args.Length > 0 ? args[0] : string.Empty;
            string path = args.Length > 1 ? args[1] : string.Empty;
            switch (command)
            {
                case "--encrypt":
                    AgeService.EncryptFromShell(path);
                    return 0;
                case "--decrypt":
                    AgeService.DecryptFromShell(path);
                    return 0;
                case "--teleport":
                    return TeleporterForm.RunForPaths(args.Skip(1).ToArray());
                case "--configure-teleporter-firewall":
                    return TeleporterFirewallService.ApplyRules() ? 0 : 1;
                case "--run-due-backups":
                    bool succeeded = BackuperService.RunDueBackupsOnceAsync().GetAwaiter().GetResult();
                    BackuperNotificationService.WaitForPendingSends();
                    return succeeded ? 0 : 1;
            }

            Application.Run(new ToolboxApplicationContext());
            return 0;
        }
    }
}
