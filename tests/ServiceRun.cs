using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Installs an account with the installutil stand-in, then runs the built service under
/// mono-service with its own event-log folder, as the README's commands do. The stand-ins must
/// be running (stubs/start.sh).
/// </summary>
public sealed class ServiceRun : IDisposable
{
    // The build output, not xunit's shadow copy, so installutil.exe stands beside it.
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valraTor.exe");
    public static readonly string Updater = Path.Combine(Path.GetDirectoryName(Exe), "3dpvupsvc.exe");
    static readonly string RecordsFile = Environment.GetEnvironmentVariable("PORTAL_RECORDS") ?? "/tmp/valraTor-stubs/records.jsonl";

    readonly string eventLogDir = Path.Combine(Path.GetTempPath(), "valraTor-eventlog-" + Guid.NewGuid());
    readonly int recordsBefore;
    public readonly Process Process;

    public ServiceRun(string account)
    {
        Install(account, "secret");
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor", true))
            key.DeleteValue("fullAuditData", false);
        File.Delete(Updater);
        recordsBefore = AllRecords().Count;
        var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + eventLogDir + ".lock -m:valraTor " + Exe) { UseShellExecute = false };
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogDir;
        Process = Process.Start(start);
    }

    public static void Install(string email, string password)
    {
        string installUtil = Path.Combine(Path.GetDirectoryName(Exe), "installutil.exe");
        Process.Start(new ProcessStartInfo("mono", installUtil + " /email=" + email + " /password=" + password + " " + Exe) { UseShellExecute = false }).WaitForExit();
    }

    public static string Registry(string name)
    {
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor"))
            return Convert.ToString(key.GetValue(name));
    }

    static List<Dictionary<string, object>> AllRecords()
    {
        if (!File.Exists(RecordsFile)) return new List<Dictionary<string, object>>();
        var json = new JavaScriptSerializer();
        return File.ReadAllLines(RecordsFile).Select(line => json.Deserialize<Dictionary<string, object>>(line)).ToList();
    }

    /// <summary>The portal stand-in's records of one kind since this run started.</summary>
    public List<Dictionary<string, object>> Records(string kind)
    {
        return AllRecords().Skip(recordsBefore).Where(r => (string)r["kind"] == kind).ToList();
    }

    public string EventLog()
    {
        if (!Directory.Exists(eventLogDir)) return "";
        return string.Join("\n", Directory.GetFiles(eventLogDir, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    /// <summary>Polls until the probe gives a non-default value or the time is up.</summary>
    public static T WaitFor<T>(Func<T> probe, int seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        T value = probe();
        while (EqualityComparer<T>.Default.Equals(value, default(T)) && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(250);
            value = probe();
        }
        return value;
    }

    /// <summary>Stops the service as the service host does on SIGTERM; true when the process ended in time.</summary>
    public bool Stop(int seconds)
    {
        Process.Start("kill", "-TERM " + Process.Id).WaitForExit();
        return Process.WaitForExit(seconds * 1000);
    }

    public void Dispose()
    {
        if (!Process.HasExited && !Stop(10)) Process.Kill();
    }
}
