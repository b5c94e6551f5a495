using System.IO;
using System.Threading;
using Xunit;

public sealed class JobTests
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services\";
    private const string Marker = @"SOFTWARE\GalteTor POS\RemoteSupport";
    private const string Protocol = @"SOFTWARE\Classes\galtetor-support";
    /// <summary>
    /// A fixed path outside Machine.Folder, so Dispose leaves it in place and it grows across tests
    /// and runs.
    /// </summary>
    private const string Log = "/usr/share/GalteTor POS/support-install.log";

    [Fact]
    public void InstallReplacesLegacyServiceAndConfiguresClient()
    {
        using (Machine machine = new Machine())
        {
            // A service entry under the older name, pointing at a program that is not there;
            // Install has to remove the whole key.
            machine.SetValue(Services + "GalteTorSupport", "ImagePath", "\"/opt/legacy/support.exe\"");

            Result result = machine.Install();

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("GalteTor Support installed and configured.", result.Output);
            Assert.False(machine.KeyExists(Services + "GalteTorSupport"));
            Assert.Equal("\"" + machine.Client + "\" --service",
                machine.Value(Services + "RustDesk", "ImagePath"));
            Assert.Equal("2", machine.Value(Services + "RustDesk", "Start"));
            Assert.Contains("RUNNING", machine.Sc("query", "RustDesk").Output);
            Assert.Equal(new string[] { "host=id.example.test", "key=PUBLICKEY=",
                    "relay=relay.example.test", "allow-only-conn-window-open=N",
                    "approve-mode=password-click" },
                File.ReadAllLines(Path.Combine(machine.ProgramFiles, "RustDesk", "RustDesk.settings")));
            Assert.Equal("GalteTor POS", machine.Value(Marker, "Owner"));
            Assert.Equal("RustDesk", machine.Value(Marker, "LogicalServiceName"));
            Assert.Equal("RustDesk/RustDesk.exe", machine.Value(Marker, "InstalledClient"));
            // The empty name is the key's default value, the shell command run for
            // galtetor-support links; only its ending is checked.
            Assert.EndsWith("\" open \"%1\"", machine.Value(Protocol + @"\shell\open\command", ""));
        }
    }

    [Fact]
    public void UninstallRemovesServiceMarkerAndProtocol()
    {
        using (Machine machine = new Machine())
        {
            Assert.Equal(0, machine.Install().ExitCode);

            Result result = machine.Uninstall();

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("GalteTor-managed support components removed.", result.Output);
            Assert.False(machine.KeyExists(Services + "RustDesk"));
            Assert.False(machine.KeyExists(Marker));
            Assert.False(machine.KeyExists(Protocol));
        }
    }

    [Fact]
    public void OpenStartsInstalledClient()
    {
        using (Machine machine = new Machine())
        {
            Assert.Equal(0, machine.Install().ExitCode);

            // Passes a link as the second argument, as the registered shell command would when
            // Windows puts the link in for %1.
            Assert.Equal(0, machine.SupportSetup("open", "galtetor-support://session").ExitCode);

            string launches = Path.Combine(machine.ProgramFiles, "RustDesk", "RustDesk.launches");
            // The window may be opened after SupportSetup has exited, so this polls for the launch
            // file up to 100 times at 100 ms, about 10 s, before reading it.
            for (int i = 0; i < 100 && !File.Exists(launches); i++) Thread.Sleep(100);
            Assert.Contains("window opened", File.ReadAllText(launches));
        }
    }

    [Fact]
    public void UsageErrorsExitTwoAndAreLogged()
    {
        using (Machine machine = new Machine())
        {
            // This is the length of the shared log before this test, or 0 when there is none;
            // seeking to it later makes the check see only lines written here.
            long logged = File.Exists(Log) ? new FileInfo(Log).Length : 0;

            Result none = machine.SupportSetup();
            Result unknown = machine.SupportSetup("frobnicate");

            Assert.Equal(2, none.ExitCode);
            Assert.Contains("Expected install, uninstall, or open.", none.Error);
            Assert.Equal(2, unknown.ExitCode);
            Assert.Contains("Unsupported command.", unknown.Error);
            using (FileStream log = File.OpenRead(Log))
            {
                log.Seek(logged, SeekOrigin.Begin);
                Assert.Contains("Unsupported command.", new StreamReader(log).ReadToEnd());
            }
        }
    }

    [Fact]
    public void InstallRepairsInstalledClientWithoutRunningPackage()
    {
        using (Machine machine = new Machine())
        {
            Assert.Equal(0, machine.Install().ExitCode);
            // Stopping the service leaves the client installed but not running, so the second
            // Install has to start it again.
            Assert.Equal(0, machine.Sc("stop", "RustDesk").ExitCode);

            Assert.Equal(0, machine.Install(machine.UnreadablePackage()).ExitCode);
            Assert.Contains("RUNNING", machine.Sc("query", "RustDesk").Output);
        }
    }

    [Fact]
    public void InstallReinstallsWhenServiceRunsAnotherExecutable()
    {
        using (Machine machine = new Machine())
        {
            Assert.Equal(0, machine.Install().ExitCode);
            // Points the existing service at another program, so it no longer runs the installed
            // client.
            machine.SetValue(Services + "RustDesk", "ImagePath", "\"/opt/other/other.exe\" --service");

            Assert.Equal(0, machine.Install().ExitCode);
            Assert.Equal("\"" + machine.Client + "\" --service",
                machine.Value(Services + "RustDesk", "ImagePath"));
        }
    }

    [Fact]
    public void UninstallLeavesProtocolOfAnotherProgram()
    {
        using (Machine machine = new Machine())
        {
            // Only the protocol key exists, set by another program; no install ran, so there is no
            // marker either.
            machine.SetValue(Protocol + @"\shell\open\command", "", "\"/opt/other/app.exe\" open \"%1\"");

            Result result = machine.Uninstall();

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("\"/opt/other/app.exe\" open \"%1\"",
                machine.Value(Protocol + @"\shell\open\command", ""));
        }
    }

    [Fact]
    public void OpenWithoutClientExitsThree()
    {
        using (Machine machine = new Machine())
        {
            // Nothing has been installed on this Machine, so there is no client under Program
            // Files.
            Result result = machine.SupportSetup("open");

            Assert.Equal(3, result.ExitCode);
            Assert.Contains("GalteTor Support is not installed.", result.Error);
        }
    }

    [Fact]
    public void InstallFailsWithMessage()
    {
        using (Machine machine = new Machine())
        {
            // The four calls share one Machine with nothing installed, and each stops at a
            // different check: no --client, the name GalteTorSupport, a --client path that is not
            // there, and a package msiexec can't open.
            Result missing = machine.SupportSetup("install", "--service-name", "RustDesk");
            Result wrongName = machine.SupportSetup("install", "--service-name", "GalteTorSupport");
            Result noPackage = machine.Install(Path.Combine(machine.Folder, "missing.msi"));
            Result failedPackage = machine.Install(machine.UnreadablePackage());

            Assert.Equal(1, missing.ExitCode);
            Assert.Contains("Missing --client.", missing.Error);
            Assert.Equal(1, wrongName.ExitCode);
            Assert.Contains("Invalid --service-name.", wrongName.Error);
            Assert.Equal(1, noPackage.ExitCode);
            Assert.Contains("Missing support client.", noPackage.Error);
            Assert.Equal(1, failedPackage.ExitCode);
            Assert.Contains("RustDesk MSI installation failed with exit code", failedPackage.Error);
        }
    }
}
