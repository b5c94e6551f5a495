// Stand-in for the remote-support client RustDesk.exe, as the setup program drives it. Its
// settings are kept in RustDesk.settings beside it, one NAME=VALUE a line, and each time its
// window is opened it adds a line to RustDesk.launches beside it. It registers its Windows
// service in the registry and starts and stops it through sc.exe.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal static class Program
{
    private const string ServiceName = "RustDesk";
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;

    private static string Self
    {
        get { return Assembly.GetExecutingAssembly().Location; }
    }

    private static string Beside(string name)
    {
        return Path.Combine(Path.GetDirectoryName(Self), name);
    }

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            File.AppendAllText(Beside("RustDesk.launches"),
                DateTime.UtcNow.ToString("o") + " window opened" + Environment.NewLine);
            return 0;
        }

        switch (args[0])
        {
            case "--install-service":
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
                {
                    key.SetValue("ImagePath", "\"" + Self + "\" --service",
                        RegistryValueKind.ExpandString);
                }
                return Sc("start");
            case "--uninstall-service":
                // A service that is already gone is no failure.
                Sc("stop");
                Sc("delete");
                return 0;
            case "--config":
                // The server config is "host=…,key=…,relay=…,": each pair is kept as a setting.
                if (args.Length < 2) return 1;
                IDictionary<string, string> settings = ReadSettings();
                foreach (string pair in args[1].Split(','))
                {
                    Put(settings, pair);
                }
                WriteSettings(settings);
                return 0;
            case "--option":
                if (args.Length < 2) return 1;
                IDictionary<string, string> options = ReadSettings();
                if (args.Length == 2)
                {
                    string value;
                    Console.WriteLine(options.TryGetValue(args[1], out value) ? value : "");
                    return 0;
                }
                options[args[1]] = args[2];
                WriteSettings(options);
                return 0;
            default:
                Console.Error.WriteLine("Unknown argument " + args[0] + ".");
                return 1;
        }
    }

    private static int Sc(string command)
    {
        ProcessStartInfo info = new ProcessStartInfo("sc.exe", command + " " + ServiceName);
        info.UseShellExecute = false;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static IDictionary<string, string> ReadSettings()
    {
        Dictionary<string, string> settings = new Dictionary<string, string>();
        if (!File.Exists(Beside("RustDesk.settings"))) return settings;
        foreach (string line in File.ReadAllLines(Beside("RustDesk.settings")))
        {
            Put(settings, line);
        }
        return settings;
    }

    private static void Put(IDictionary<string, string> settings, string pair)
    {
        int equals = pair.IndexOf('=');
        if (equals > 0) settings[pair.Substring(0, equals)] = pair.Substring(equals + 1);
    }

    private static void WriteSettings(IDictionary<string, string> settings)
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> setting in settings)
        {
            lines.Add(setting.Key + "=" + setting.Value);
        }
        File.WriteAllLines(Beside("RustDesk.settings"), lines.ToArray());
    }
}
