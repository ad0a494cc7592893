/*
 * Adds or removes Toolbox entries in Explorer's right-click menu by writing per-user verb keys
 * under HKEY_CURRENT_USER\Software\Classes. Encrypt is attached to every file type, Decrypt only
 * to .age files, and Teleport to all file system objects. Each verb's command runs the Toolbox
 * executable with an operation switch followed by the clicked path. Apply reports failure through
 * its return value and error text instead of throwing. After a successful update it notifies the
 * shell so the menus refresh.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Toolbox
{
    internal static class ShellIntegration
    {
        private const string EncryptKeyPath = @"Software\Classes\*\shell\Toolbox.EncryptWithAge";
        private const string DecryptKeyPath = @"Software\Classes\SystemFileAssociations\.age\shell\Toolbox.DecryptWithAge";
        /// <summary>
        /// The file and directory teleport keys are only ever deleted in this class. Teleport is
        /// registered only under the AllFilesystemObjects key.
        /// </summary>
        private const string TeleportFileKeyPath = @"Software\Classes\*\shell\Toolbox.Teleport";
        private const string TeleportDirectoryKeyPath = @"Software\Classes\Directory\shell\Toolbox.Teleport";
        private const string TeleportAllFilesystemObjectsKeyPath = @"Software\Classes\AllFilesystemObjects\shell\Toolbox.Teleport";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Passes the saved teleporter setting, so this overload changes the age verbs and
        /// reapplies the teleport verb's current state.
        /// </summary>
        public static bool Apply(bool enabled, out string error)
        {
            return Apply(enabled, Properties.Settings.Default.TeleporterShellIntegrationEnabled, out error);
        }

        public static bool Apply(bool ageEnabled, bool teleporterEnabled, out string error)
        {
            try
            {
                if (ageEnabled)
                {
                    RegisterEncryptAction();
                    RegisterDecryptAction();
                }
                else
                {
                    // With false as the second argument, a missing key is not an error, so
                    // disabling an already absent verb succeeds.
                    Registry.CurrentUser.DeleteSubKeyTree(EncryptKeyPath, false);
                    Registry.CurrentUser.DeleteSubKeyTree(DecryptKeyPath, false);
                }

                if (teleporterEnabled)
                {
                    // These keys are removed even when teleport is being enabled, so the verb
                    // exists under only one key.
                    Registry.CurrentUser.DeleteSubKeyTree(TeleportFileKeyPath, false);
                    Registry.CurrentUser.DeleteSubKeyTree(TeleportDirectoryKeyPath, false);
                    RegisterTeleportAction(TeleportAllFilesystemObjectsKeyPath);
                }
                else
                {
                    Registry.CurrentUser.DeleteSubKeyTree(TeleportFileKeyPath, false);
                    Registry.CurrentUser.DeleteSubKeyTree(TeleportDirectoryKeyPath, false);
                    Registry.CurrentUser.DeleteSubKeyTree(TeleportAllFilesystemObjectsKeyPath, false);
                }

                // Reached only if every registry edit succeeded. An exception skips the
                // notification.
                NotifyExplorer();
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Edits made before the failure are not rolled back, so the registry may be partly
                // updated.
                error = "Windows Explorer shell integration could not be updated.\r\n\r\n" + ex.Message;
                return false;
            }
        }

        private static void RegisterEncryptAction()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EncryptKeyPath))
            {
                // MUIVerb is the menu text. Icon points at the executable, so the entry shows
                // Toolbox's own icon.
                key.SetValue("MUIVerb", "Encrypt with Toolbox");
                key.SetValue("Icon", Application.ExecutablePath);
                using (RegistryKey command = key.CreateSubKey("command"))
                {
                    // An empty value name writes the key's default value, which is the command
                    // line Explorer runs.
                    command.SetValue(string.Empty, BuildCommand("--encrypt"));
                }
            }
        }

        private static void RegisterDecryptAction()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DecryptKeyPath))
            {
                key.SetValue("MUIVerb", "Decrypt with Toolbox");
                key.SetValue("Icon", Application.ExecutablePath);
                using (RegistryKey command = key.CreateSubKey("command"))
                {
                    command.SetValue(string.Empty, BuildCommand("--decrypt"));
                }
            }
        }

        private static void RegisterTeleportAction(string keyPath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("MUIVerb", "Teleport with Toolbox");
                // The Player model lets the verb appear when several items are selected.
                key.SetValue("MultiSelectModel", "Player");
                key.SetValue("Icon", Application.ExecutablePath);
                using (RegistryKey command = key.CreateSubKey("command"))
                {
                    command.SetValue(string.Empty, BuildCommand("--teleport"));
                }
            }
        }

        private static string BuildCommand(string operation)
        {
            return BuildCommand(operation, false);
        }

        /// <summary>
        /// For "--encrypt" with false, the result is the quoted executable path followed by
        /// --encrypt "%L". Explorer replaces %L with the clicked item's long path. The
        /// multiple-selection form uses %* instead.
        /// </summary>
        private static string BuildCommand(string operation, bool multipleSelection)
        {
            return "\"" + Application.ExecutablePath + "\" " + operation + (multipleSelection ? " %*" : " \"%L\"");
        }

        private static void NotifyExplorer()
        {
            // 0x8000000 is SHCNE_ASSOCCHANGED, which tells the shell that associations changed so
            // it reloads its menu verbs. This event passes no item pointers, so both items are
            // zero.
            SHChangeNotify(0x8000000u, 0u, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
