// Stand-in for Windows Installer's msiexec.exe. "/i PACKAGE" lays the package's files under
// Program Files (under Mono, the working directory). A stand-in package is a tar archive of the
// files it installs, which keeps their exec bits; tar unpacks it.
using System;
using System.Diagnostics;

internal static class Program
{
    private static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "/i");
        if (i < 0 || i + 1 >= args.Length) return 1639;

        string package = args[i + 1];
        string target = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (target.Length == 0) target = Environment.CurrentDirectory;

        ProcessStartInfo info = new ProcessStartInfo(
            "tar", "-xf \"" + package + "\" -C \"" + target + "\"");
        info.UseShellExecute = false;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            // 1619: the installation package could not be opened.
            return process.ExitCode == 0 ? 0 : 1619;
        }
    }
}
