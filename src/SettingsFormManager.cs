using System;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// Opens a settings dialog and saves it on OK. The dialogs only set DialogResult, so saving
    /// and the caller's follow-up (onSaved) happen here, after the dialog has closed.
    /// </summary>
    internal static class SettingsFormManager
    {
        internal static void ShowEncrypterSettings(IWin32Window owner, Action onSaved)
        {
            using (EncrypterSettingsForm form = new EncrypterSettingsForm())
            {
                if (form.ShowDialog(owner) == DialogResult.OK)
                {
                    form.SaveSettings();
                    if (onSaved != null) onSaved();
                }
            }
        }

        internal static void ShowJotpadSettings(IWin32Window owner, Action onSaved)
        {
            using (JotpadSettingsForm form = new JotpadSettingsForm())
            {
                if (form.ShowDialog(owner) == DialogResult.OK)
                {
                    form.SaveSettings();
                    if (onSaved != null) onSaved();
                }
            }
        }
    }
}
