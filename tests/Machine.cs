using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

// A machine of its own for one test: an empty working directory standing for Program Files, a
// MONO_REGISTRY_PATH folder holding HKEY_LOCAL_MACHINE, and the stand-ins first on PATH.
public sealed class Machine : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the one holding SupportSetup.slnx; the stubs and the
    /// setup program are found from there.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Package = Path.Combine(Root, "stubs", "bin", "RustDesk.msi");
    /// <summary>
    /// The configuration folder is taken from the tests' own build: tests built into
    /// bin/Debug/&lt;framework&gt; run src/bin/Debug/net48/SupportSetup.exe.
    /// </summary>
    private static readonly string Setup = Path.Combine(Root, "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "SupportSetup.exe");

    /// <summary>
    /// Each Machine gets a new, uniquely named temp folder, so tests share no registry or installed
    /// files.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("support-setup-").FullName;

    public string ProgramFiles
    {
        get { return Path.Combine(Folder, "Program Files"); }
    }

    public string Client
    {
        get { return Path.Combine(ProgramFiles, "RustDesk", "RustDesk.exe"); }
    }

    public Machine()
    {
        Directory.CreateDirectory(ProgramFiles);
    }

    public Result SupportSetup(params string[] args)
    {
        return Mono(Setup, args);
    }

    public Result Sc(params string[] args)
    {
        return Mono(Path.Combine(Root, "stubs", "bin", "sc.exe"), args);
    }

    public Result Install(string package = null)
    {
        return SupportSetup("install", "--service-name", "RustDesk", "--client", package ?? Package,
            "--protocol", "galtetor-support", "--id-server", "id.example.test",
            "--relay-server", "relay.example.test", "--public-key", "PUBLICKEY=");
    }

    public Result Uninstall()
    {
        return SupportSetup(
            "uninstall", "--service-name", "RustDesk", "--protocol", "galtetor-support");
    }

    // A file passed as --client that msiexec can't open.
    public string UnreadablePackage()
    {
        string package = Path.Combine(Folder, "unreadable.msi");
        File.WriteAllText(package, "not a package");
        return package;
    }

    // A value of a key under HKEY_LOCAL_MACHINE, as Mono stores it; null when there is none.
    public string Value(string key, string name)
    {
        // Reads the element text whatever its type, so the DWord Start set by sc.exe comes back as
        // "2".
        string file = ValuesFile(key);
        if (!File.Exists(file)) return null;
        XElement value = XElement.Load(file).Elements("value")
            .FirstOrDefault(v => (string)v.Attribute("name") == name);
        return value == null ? null : value.Value;
    }

    public bool KeyExists(string key)
    {
        // Only the key's folder is checked, so a key without any values still counts as existing.
        return Directory.Exists(Path.GetDirectoryName(ValuesFile(key)));
    }

    public void SetValue(string key, string name, string value)
    {
        string file = ValuesFile(key);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
        // Drops an earlier value of the same name, so each name appears once.
        values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
        values.Add(new XElement("value", new XAttribute("name", name),
            new XAttribute("type", "string"), value));
        File.WriteAllText(file, values.ToString());
    }

    public void Dispose()
    {
        // Deletes the temp folder with its registry and Program Files; the install log lies
        // elsewhere and stays.
        Directory.Delete(Folder, true);
    }

    private string ValuesFile(string key)
    {
        // Maps a key to Mono's file layout, lower-cased with '/' separators:
        // SYSTEM\CurrentControlSet\Services\RustDesk becomes
        // registry/LocalMachine/system/currentcontrolset/services/rustdesk/values.xml under
        // Folder.
        return Path.Combine(Folder, "registry", "LocalMachine",
            key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
    }

    private Result Mono(string program, string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono");
        info.ArgumentList.Add(program);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.WorkingDirectory = ProgramFiles;
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + Path.PathSeparator
            + Environment.GetEnvironmentVariable("PATH");
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            // Both pipes are drained while waiting; reading them only after exit could block a
            // child that fills one.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(120000))
            {
                process.Kill(true);
                throw new TimeoutException(Path.GetFileName(program) + " did not exit.");
            }
            return new Result(process.ExitCode, output.Result, error.Result);
        }
    }

    private static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        // If no folder up to the root holds the file, the loop ends in an exception and Machine
        // can't be used at all.
        while (!File.Exists(Path.Combine(folder, "SupportSetup.slnx")))
        {
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        }
        return folder;
    }
}

public sealed class Result
{
    public readonly int ExitCode;
    public readonly string Output;
    public readonly string Error;

    public Result(int exitCode, string output, string error)
    {
        ExitCode = exitCode;
        Output = output;
        Error = error;
    }
}
