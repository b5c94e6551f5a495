// Stand-in for Windows' sc.exe, the Service Control Manager's command line. A service's record
// is the registry key HKLM\SYSTEM\CurrentControlSet\Services\NAME; the running state, which the
// real manager keeps in memory, is kept here as the value StandInState of that record.
using Microsoft.Win32;
using System;

internal static class Program
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
    private const int Stopped = 1;
    private const int Running = 4;

    private static int Main(string[] args)
    {
        if (args.Length < 2) return Fail("Usage: sc.exe query|config|start|stop|delete NAME", 87);

        string name = args[1];
        using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServicesKey + name, true))
        {
            if (service == null)
            {
                return Fail("[SC] OpenService FAILED 1060:\n\n"
                    + "The specified service does not exist as an installed service.", 1060);
            }

            switch (args[0].ToLowerInvariant())
            {
                case "query":
                    int state = Convert.ToInt32(service.GetValue("StandInState", Stopped));
                    Console.WriteLine("SERVICE_NAME: " + name);
                    Console.WriteLine("        STATE              : " + state + "  "
                        + (state == Running ? "RUNNING" : "STOPPED"));
                    return 0;
                case "config":
                    // Only the start type that the setup program sets is known here.
                    if (args.Length < 4 || args[2] != "start=" || args[3] != "auto")
                    {
                        return Fail("[SC] ChangeServiceConfig FAILED 87.", 87);
                    }
                    service.SetValue("Start", 2, RegistryValueKind.DWord);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                case "start":
                    // Only the state value is set: nothing from ImagePath is launched, and an
                    // already running service gives success, where the real sc.exe fails with
                    // 1056.
                    service.SetValue("StandInState", Running, RegistryValueKind.DWord);
                    Console.WriteLine("[SC] StartService SUCCESS");
                    return 0;
                case "stop":
                    service.SetValue("StandInState", Stopped, RegistryValueKind.DWord);
                    Console.WriteLine("[SC] ControlService SUCCESS");
                    return 0;
                case "delete":
                    break;
                default:
                    return Fail("[SC] Unknown command " + args[0] + ".", 87);
            }
        }

        // The key is removed at once even while running, where the real manager deletes a running
        // service only once it stops.
        Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
        Console.WriteLine("[SC] DeleteService SUCCESS");
        return 0;
    }

    private static int Fail(string message, int code)
    {
        Console.Error.WriteLine(message);
        return code;
    }
}
