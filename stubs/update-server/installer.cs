// Stand-in for the vendor's Toolbox setup program (the ToolboxUpdate.exe that ToolboxUpdater
// runs). The start script compiles it with mcs into ToolboxSetup.exe, which server.py serves. It
// installs nothing: it appends one line (time and arguments) to ~/toolbox-installer-runs.log so a
// run shows that the updater started it, then exits 0.
using System;
using System.IO;

internal static class InstallerStandIn
{
    private static int Main(string[] args)
    {
        string record = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "toolbox-installer-runs.log");
        File.AppendAllText(record, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            + " ran with arguments: [" + string.Join(" ", args) + "]" + Environment.NewLine);
        return 0;
    }
}
