/*
 * Command-line setup helper that installs, removes or launches a RustDesk-based remote support
 * client for a POS product. Main passes the first argument to Install, Uninstall or OpenClient,
 * along with the "--name value" pairs parsed from the remaining arguments. Install either repairs
 * an existing client service in place or runs the MSI. It then pushes server settings through the
 * client's own command line, verifies two options, restarts the service, records the client path
 * under a registry marker key, and registers a URL protocol that points back to this executable.
 * Uninstall undoes the protocol and the marker and asks the client to remove its service. Service
 * state comes from the Services registry key and from sc.exe output, and the waits poll once per
 * second for fixed attempt counts.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Program
{
    /// <summary>
    /// Serves as both the expected Windows service name and the folder name under Program Files,
    /// and --service-name must equal it exactly (ordinal comparison).
    /// </summary>
    private const string LogicalServiceName = "RustDesk";
    /// <summary>
    /// Marker key under HKLM whose InstalledClient value is preferred by Uninstall and OpenClient
    /// over probing Program Files.
    /// </summary>
    private const string MarkerKey = @"SOFTWARE\GalteTor POS\RemoteSupport";
    /// <summary>
    /// Service from an earlier setup, deleted before installing if it is still registered.
    /// </summary>
    private const string LegacyServiceName = "GalteTorSupport";

    /// <summary>
    /// Probes the 64-bit Program Files folder first and then the x86 one, returning null when
    /// neither holds the executable; it is re-evaluated on every read, so polling loops see a
    /// freshly installed file.
    /// </summary>
    private static string InstalledClient
    {
        get
        {
            string x64 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                LogicalServiceName, "RustDesk.exe");
            if (File.Exists(x64)) return x64;
            string x86 = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                LogicalServiceName, "RustDesk.exe");
            return File.Exists(x86) ? x86 : null;
        }
    }

    private static string LogPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GalteTor POS", "support-install.log");
        }
    }

    /// <summary>
    /// Exit codes are 0 for success, 1 for any exception thrown by a command, 2 for a missing or
    /// unknown command, and 3 when open finds no client.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            WriteLog("GalteTor Support setup started.");
            if (args.Length == 0) return Fail("Expected install, uninstall, or open.", 2);

            // Lower-casing makes the command word case-insensitive, so "INSTALL" and "install"
            // dispatch the same way.
            string command = args[0].ToLowerInvariant();
            IDictionary<string, string> options = ParseOptions(args);
            switch (command)
            {
                case "install":
                    return Install(options);
                case "uninstall":
                    return Uninstall(options);
                case "open":
                    return OpenClient();
                default:
                    return Fail("Unsupported command.", 2);
            }
        }
        catch (Exception ex)
        {
            return Fail(ex.Message, 1);
        }
    }

    private static int Install(IDictionary<string, string> options)
    {
        // The returned value is discarded; the call only rejects a missing or different service
        // name.
        Require(options, "service-name", LogicalServiceName);
        // This is the MSI package path, which is only used if the client has to be reinstalled,
        // but it must exist even on the repair path.
        string client = RequireFile(options, "client");
        string protocol = Require(options, "protocol");
        string idServer = Require(options, "id-server");
        string relayServer = Require(options, "relay-server");
        string publicKey = Require(options, "public-key");

        // DeleteService throws if the legacy service survives its 60-second wait, which aborts the
        // whole install.
        if (ServiceRegistered(LegacyServiceName)) DeleteService(LegacyServiceName);

        string installed = InstalledClient;
        // Fast path: an existing client whose service can be prepared in place skips the MSI
        // entirely, and the config steps below run against it.
        if (installed == null || !TryPrepareExistingClient(installed))
        {
            if (ServiceRegistered(LogicalServiceName))
            {
                // Re-read because installed may be null here when the executable vanished while
                // the service key remains.
                installed = InstalledClient;
                if (installed != null)
                {
                    try { Run(installed, "--uninstall-service"); }
                    catch (Exception ex)
                    {
                        WriteLog("Existing support service uninstall command failed: "
                            + ex.Message);
                    }
                }
                // Gives the client's own uninstall up to 60 seconds to remove the service, then
                // falls back to stopping and deleting it with sc.exe.
                if (!WaitForMissingService(LogicalServiceName)) DeleteService(LogicalServiceName);
            }
            RunInstaller(client);
            // Polls up to 45 times, one second apart, because msiexec can return before the
            // executable is present.
            installed = WaitForInstalledClient();
            if (installed == null)
            {
                throw new InvalidOperationException(
                    "GalteTor Support did not install its system client.");
            }
            // Unlike TryPrepareExistingClient, a failure here propagates and ends the install with
            // exit code 1.
            PrepareService(installed);
        }

        // For id server A, key K and relay R, this gives "host=A,key=K,relay=R," including the
        // trailing comma.
        string config = "host=" + idServer + ",key=" + publicKey + ",relay=" + relayServer + ",";
        Run(installed, "--config", config);
        Run(installed, "--option", "allow-only-conn-window-open", "N");
        Run(installed, "--option", "approve-mode", "password-click");
        // ReadClientOption returns null on timeout or a nonzero exit, and null never equals the
        // expected text, so an unreadable option also fails verification.
        if (!string.Equals(ReadClientOption(installed, "allow-only-conn-window-open"),
                "N", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(ReadClientOption(installed, "approve-mode"),
                "password-click", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "GalteTor Support could not verify incoming-connection settings.");
        }
        // Restarted so the running service picks up the configuration just written.
        RestartService(LogicalServiceName);

        // Written only after verification succeeds, so the marker points only at a client that
        // passed configuration.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MarkerKey))
        {
            key.SetValue("Owner", "GalteTor POS", RegistryValueKind.String);
            key.SetValue("LogicalServiceName", LogicalServiceName, RegistryValueKind.String);
            key.SetValue("InstalledClient", installed, RegistryValueKind.String);
        }

        // The handler stores this process's own path, which RemoveOwnedProtocol later matches to
        // decide ownership, so the helper must stay at the same location.
        RegisterProtocol(protocol, Process.GetCurrentProcess().MainModule.FileName);
        Console.WriteLine("GalteTor Support installed and configured.");
        WriteLog("GalteTor Support installed and configured.");
        return 0;
    }

    /// <summary>
    /// Turns any PrepareService failure into false and logs the reason, sending Install down the
    /// reinstall path.
    /// </summary>
    private static bool TryPrepareExistingClient(string client)
    {
        try
        {
            PrepareService(client);
            WriteLog("Existing GalteTor Support client repaired in place.");
            return true;
        }
        catch (Exception ex)
        {
            WriteLog("Existing GalteTor Support client requires reinstall: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Refuses to adopt a same-named service whose ImagePath does not contain this client. It
    /// installs the service if it is missing and then requires that a service referencing the
    /// client is registered under the logical name. Finally it sets automatic start and waits up to
    /// 15 seconds for the running state.
    /// </summary>
    private static void PrepareService(string client)
    {
        if (ServiceRegistered(LogicalServiceName) && !ServiceUsesClient(LogicalServiceName, client))
        {
            throw new InvalidOperationException(
                "The existing support service uses an unexpected executable.");
        }

        if (!ServiceRegistered(LogicalServiceName)) Run(client, "--install-service");
        // The first Services subkey, in enumeration order, whose ImagePath contains the client
        // path is the one compared with the logical name.
        string registered = WaitForServiceUsingClient(client);
        if (!string.Equals(registered, LogicalServiceName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(registered)
                    ? "The support client did not register a Windows service."
                    : "The support client registered an unexpected Windows service: "
                        + registered + ".");
        }

        // "start=" and "auto" are passed as separate arguments, which is how sc.exe expects them.
        Run("sc.exe", "config", LogicalServiceName, "start=", "auto");
        if (!ServiceRunning(LogicalServiceName)) Run("sc.exe", "start", LogicalServiceName);
        if (!WaitForRunningService(LogicalServiceName))
        {
            throw new InvalidOperationException(
                "The GalteTor-managed support service is not running.");
        }
    }

    /// <summary>
    /// Prefers the recorded client path and falls back to the Program Files probe. If
    /// --uninstall-service fails, Run throws before the marker key is deleted, so the marker is
    /// left for a later attempt.
    /// </summary>
    private static int Uninstall(IDictionary<string, string> options)
    {
        Require(options, "service-name", LogicalServiceName);
        string protocol = Require(options, "protocol");

        string installed = null;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MarkerKey))
        {
            if (key != null) installed = key.GetValue("InstalledClient") as string;
        }
        // Covers a missing marker key, a missing value, and a non-string value alike.
        if (string.IsNullOrWhiteSpace(installed)) installed = InstalledClient;

        RemoveOwnedProtocol(protocol);

        if (!string.IsNullOrWhiteSpace(installed) && File.Exists(installed))
        {
            Run(installed, "--uninstall-service");
        }

        // Passing false means a marker key that is already absent raises no exception.
        Registry.LocalMachine.DeleteSubKeyTree(MarkerKey, false);
        Console.WriteLine("GalteTor-managed support components removed.");
        return 0;
    }

    /// <summary>
    /// Reached from the URL protocol handler as well as from the command line; it starts the client
    /// through the shell and does not wait for it.
    /// </summary>
    private static int OpenClient()
    {
        string path = FindInstalledClient();
        if (path == null) return Fail("GalteTor Support is not installed.", 3);

        ProcessStartInfo info = new ProcessStartInfo(path);
        info.UseShellExecute = true;
        Process.Start(info);
        return 0;
    }

    /// <summary>
    /// Collects "--name value" pairs from index 1 onward with case-insensitive keys, and a later
    /// duplicate overwrites an earlier one. For example, install --client a.msi x --protocol gives
    /// only client=a.msi: "x" is skipped and the trailing flag has no value.
    /// </summary>
    private static IDictionary<string, string> ParseOptions(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
            {
                options[args[i].Substring(2)] = args[++i];
            }
        }
        return options;
    }

    /// <summary>
    /// A missing or whitespace-only value throws "Missing --name.", and when expected is given, any
    /// case-sensitive mismatch throws "Invalid --name.".
    /// </summary>
    private static string Require(IDictionary<string, string> options,
        string name, string expected = null)
    {
        string value;
        if (!options.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Missing --" + name + ".");
        }
        if (expected != null && !string.Equals(value, expected, StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid --" + name + ".");
        }
        return value;
    }

    private static string RequireFile(IDictionary<string, string> options, string name)
    {
        // Resolved to a full path so that a relative argument refers to the current directory at
        // startup.
        string path = Path.GetFullPath(Require(options, name));
        if (!File.Exists(path)) throw new FileNotFoundException("Missing support client.", path);
        return path;
    }

    /// <summary>
    /// Uses the recorded path only if that file still exists, otherwise probes Program Files, and
    /// returns null when both fail.
    /// </summary>
    private static string FindInstalledClient()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MarkerKey))
        {
            string recorded = key == null ? null : key.GetValue("InstalledClient") as string;
            if (!string.IsNullOrWhiteSpace(recorded) && File.Exists(recorded)) return recorded;
        }
        return InstalledClient;
    }

    private static string WaitForInstalledClient()
    {
        for (int attempt = 0; attempt < 45; attempt++)
        {
            string path = InstalledClient;
            if (path != null) return path;
            Thread.Sleep(1000);
        }
        return null;
    }

    /// <summary>
    /// Reopens the Services key on every attempt so that services created meanwhile are seen,
    /// giving up after about 15 seconds with null.
    /// </summary>
    private static string WaitForServiceUsingClient(string client)
    {
        for (int attempt = 0; attempt < 15; attempt++)
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services"))
            {
                if (services != null)
                {
                    foreach (string name in services.GetSubKeyNames())
                    {
                        if (ServiceUsesClient(name, client)) return name;
                    }
                }
            }
            Thread.Sleep(1000);
        }
        return null;
    }

    /// <summary>
    /// Only the existence of the service's registry subkey counts; running state is checked
    /// separately.
    /// </summary>
    private static bool ServiceRegistered(string name)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name))
        {
            return key != null;
        }
    }

    /// <summary>
    /// Case-insensitive substring match of the client's full path inside ImagePath, so surrounding
    /// quotes or trailing service arguments do not prevent a match.
    /// </summary>
    private static bool ServiceUsesClient(string name, string client)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name))
        {
            string imagePath = key == null ? null : key.GetValue("ImagePath") as string;
            return !string.IsNullOrWhiteSpace(imagePath)
                && imagePath.IndexOf(Path.GetFullPath(client),
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    private static void DeleteService(string name)
    {
        // A failing stop throws out of this method, whereas a failing delete is only logged and
        // the registry wait below decides the outcome.
        if (ServiceRunning(name)) Run("sc.exe", "stop", name);
        try { Run("sc.exe", "delete", name); }
        catch (Exception ex) { WriteLog("Support service delete command reported: " + ex.Message); }
        // Waits up to 60 seconds for the service key to disappear before checking a final time.
        for (int i = 0; i < 60 && ServiceRegistered(name); i++) Thread.Sleep(1000);
        if (ServiceRegistered(name))
        {
            throw new InvalidOperationException(
                "The legacy GalteTor support service could not be removed.");
        }
    }

    /// <summary>
    /// Parses sc query output for state code 4, the running state. A nonzero sc exit, as for an
    /// unknown service, yields false. Standard output is read to the end before waiting for exit.
    /// </summary>
    private static bool ServiceRunning(string name)
    {
        ProcessStartInfo info = new ProcessStartInfo(
            "sc.exe", "query \"" + name + "\"");
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 && Regex.IsMatch(
                output, @"STATE\s*:\s*4\b");
        }
    }

    /// <summary>
    /// Up to 15 checks one second apart; returns true as soon as one check sees the running state.
    /// </summary>
    private static bool WaitForRunningService(string name)
    {
        for (int i = 0; i < 15; i++)
        {
            if (ServiceRunning(name)) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>
    /// Up to 30 checks one second apart; also returns true when sc reports no such service.
    /// </summary>
    private static bool WaitForStoppedService(string name)
    {
        for (int i = 0; i < 30; i++)
        {
            if (!ServiceRunning(name)) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>
    /// Stops the service only if it is running and waits up to 30 seconds for it to stop, then
    /// starts it and waits up to 15 seconds for it to run, throwing if either wait runs out.
    /// </summary>
    private static void RestartService(string name)
    {
        if (ServiceRunning(name))
        {
            Run("sc.exe", "stop", name);
            if (!WaitForStoppedService(name))
            {
                throw new InvalidOperationException(
                    "The GalteTor-managed support service did not stop for configuration.");
            }
        }

        Run("sc.exe", "start", name);
        if (!WaitForRunningService(name))
        {
            throw new InvalidOperationException(
                "The GalteTor-managed support service did not restart after configuration.");
        }
    }

    private static bool WaitForMissingService(string name)
    {
        for (int i = 0; i < 60; i++)
        {
            if (!ServiceRegistered(name)) return true;
            Thread.Sleep(1000);
        }
        return false;
    }

    /// <summary>
    /// Asks the client to print one option's value and keeps the last non-empty trimmed output
    /// line. It returns null after a 5-second timeout or a nonzero exit, and an empty string when
    /// there is no output.
    /// </summary>
    private static string ReadClientOption(string client, string name)
    {
        ProcessStartInfo info = new ProcessStartInfo(
            client, "--option \"" + name + "\"");
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process process = Process.Start(info))
        {
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                process.WaitForExit();
                return null;
            }
            if (process.ExitCode != 0) return null;
            string output = process.StandardOutput.ReadToEnd();
            string[] lines = output.Trim().Split(
                new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[lines.Length - 1].Trim() : String.Empty;
        }
    }

    private static void RegisterProtocol(string protocol, string helper)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Classes\" + protocol))
        {
            key.SetValue(null, "URL:GalteTor Support", RegistryValueKind.String);
            // The empty "URL Protocol" value is what marks this class key as a URL scheme for the
            // Windows shell.
            key.SetValue("URL Protocol", "", RegistryValueKind.String);
            using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
            {
                // A launched URL becomes args "open" and the URL, so Main runs OpenClient;
                // ParseOptions ignores the URL because it does not start with "--".
                command.SetValue(null, "\"" + helper + "\" open \"%1\"",
                    RegistryValueKind.String);
            }
        }
    }

    /// <summary>
    /// Deletes the protocol key only when its open command contains this executable's path, so a
    /// scheme registered by anything else is left in place.
    /// </summary>
    private static void RemoveOwnedProtocol(string protocol)
    {
        using (RegistryKey command = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Classes\" + protocol + @"\shell\open\command"))
        {
            string current = command == null ? null : command.GetValue(null) as string;
            string helper = Process.GetCurrentProcess().MainModule.FileName;
            if (current != null
                && current.IndexOf(helper, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\" + protocol, false);
            }
        }
    }

    /// <summary>
    /// Quotes every argument and backslash-escapes embedded quotes. A process still running after
    /// 15 seconds is killed and treated as finished rather than failed. A nonzero exit throws with
    /// a message naming arguments[0], so every caller passes at least one argument.
    /// </summary>
    private static void Run(string executable, params string[] arguments)
    {
        List<string> quoted = new List<string>();
        foreach (string argument in arguments)
        {
            quoted.Add("\"" + argument.Replace("\"", "\\\"") + "\"");
        }
        ProcessStartInfo info = new ProcessStartInfo(
            executable, string.Join(" ", quoted.ToArray()));
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        using (Process process = Process.Start(info))
        {
            if (!process.WaitForExit(15000))
            {
                process.Kill();
                process.WaitForExit();
                Console.WriteLine(Path.GetFileName(executable)
                    + " command completed without waiting for its UI process.");
                return;
            }

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    Path.GetFileName(executable) + " " + arguments[0]
                    + " failed with exit code " + process.ExitCode + ".");
            }
        }
    }

    private static void RunInstaller(string installer)
    {
        // Silent install with the tray app disabled and reboots suppressed; any result of a
        // restart-required install is reported through the exit code below.
        string msiArguments = "/i \"" + installer.Replace("\"", "\\\"")
            + "\" /qn LAUNCH_TRAY_APP=N REBOOT=ReallySuppress /norestart";
        ProcessStartInfo info = new ProcessStartInfo("msiexec.exe", msiArguments);
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        using (Process process = Process.Start(info))
        {
            // Allows the MSI 60 seconds, then kills it and still evaluates its exit code.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                process.WaitForExit();
            }

            // 0 == success, 1641 / 3010 == success with reboot required.
            if (process.ExitCode != 0 && process.ExitCode != 1641 && process.ExitCode != 3010)
            {
                throw new InvalidOperationException(
                    "RustDesk MSI installation failed with exit code " + process.ExitCode + ".");
            }
        }
    }

    /// <summary>
    /// Logs the message and writes it to standard error, then returns code unchanged so Main can
    /// return Fail directly.
    /// </summary>
    private static int Fail(string message, int code)
    {
        WriteLog(message);
        Console.Error.WriteLine(message);
        return code;
    }

    /// <summary>
    /// Appends one line prefixed with a round-trip UTC timestamp, and creates the log directory on
    /// every call in case it is missing.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllText(LogPath, DateTime.UtcNow.ToString("o") + " " + message
                + Environment.NewLine);
        }
        catch
        {
            // Setup diagnostics must never change the operation's result.
        }
    }
}
