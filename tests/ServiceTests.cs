using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Shared by every DemoAccountTests case, so the service starts once for the class and is disposed
/// only after the last case.
/// </summary>
public class DemoAccountRun : IDisposable
{
    public readonly ServiceRun Run = new ServiceRun("demo@example.com");

    public void Dispose()
    {
        Run.Dispose();
    }
}

/// <summary>One service run with the demo account: 127.0.0.1-127.0.0.3, an OID list, audit on.</summary>
public class DemoAccountTests : IClassFixture<DemoAccountRun>
{
    readonly ServiceRun run;

    public DemoAccountTests(DemoAccountRun fixture)
    {
        run = fixture.Run;
    }

    [Fact]
    public void LoginPostsTheAccountLocationAndHostName()
    {
        var login = ServiceRun.WaitFor(() => run.Records("login").FirstOrDefault(), 20);

        Assert.NotNull(login);
        Assert.Equal("demo@example.com", login["un"]);
        Assert.Equal("HQ", login["location"]);
        Assert.Equal(System.Net.Dns.GetHostName(), login["hostName"]);
    }

    [Fact]
    public void PrinterDataIsUploadedWhole()
    {
        var record = ServiceRun.WaitFor(() => run.Records("addData").FirstOrDefault(r => (string)r["thisIP"] == "127.0.0.2"), 30);

        Assert.NotNull(record);
        Assert.Equal("00-1B-2C-3D-4E-5F", record["theMac"]);
        Assert.Equal("Stand-in|Laser|5000", record["theName"]);
        string data = (string)record["data"];
        Assert.True(data.Length > 300);
        // Each OID is joined to its value by "::::::", and the pairs are separated by ";;;;;;".
        Assert.StartsWith("1.3.6.1.2.1.1.1.0::::::Stand-in|Laser|5000|printer|agent;;;;;;1.3.6.1.2.1.1.3.0::::::", data);
        // After the OID list comes a dash-and-"!!" separator, then a hyphenated hex reply of the
        // form CPCA.getCPCA returns.
        Assert.Contains(";;;;;;1.3.6.1.2.1.1.4.0::::::admin@example.com;;;;;;1.3.6.1.2.1.1.5.0::::::printer-standin;;;;;;"
            + "1.3.6.1.2.1.1.6.0::::::Print|&|copy|room;;;;;;1.3.6.1.2.1.1.2.0::::::1.3.6.1.4.1.8072.3.2.10;;;;;;"
            + "----------------------!!----------------------00-00-3B-7E-00-00-2E-EB-00-00-0C-93-00-00-03-74", data);
    }

    [Fact]
    public void AuditNamesEachNonPrinterOnce()
    {
        // addComputer records are posted one by one, so wait for both before comparing.
        var computers = ServiceRun.WaitFor(() => { var found = run.Records("addComputer"); return found.Count >= 2 ? found : null; }, 30);

        Assert.NotNull(computers);
        Assert.Equal(new[] { "127.0.0.1=localhost", "127.0.0.3=127.0.0.3" },
            computers.Select(c => c["theIP"] + "=" + c["theHostName"]).OrderBy(c => c));
        // The registry value is polled until it holds the last address, as it may lag behind the
        // posted records.
        string audit = ServiceRun.WaitFor(() => { string stored = ServiceRun.Registry("fullAuditData"); return stored.Contains("127.0.0.3") ? stored : null; }, 10);
        Assert.Contains("[[[127.0.0.1::::localhost]]]", audit);
        Assert.Contains("[[[127.0.0.3::::127.0.0.3]]]", audit);
    }

    [Fact]
    public void UpdaterIsFetchedWhenThePortalHasANewVersion()
    {
        // Four levels up from the test binary's directory to stubs/portal.json.
        var portal = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/portal.json")));

        // The expected version is read from the stub, so editing portal.json doesn't require
        // touching this test.
        Assert.True(ServiceRun.WaitFor(() => ServiceRun.Registry("updaterVersion") == (string)portal["updaterVersion"], 40));
        Assert.True(File.Exists(ServiceRun.Updater));
    }
}

public class ServiceTests
{
    [Fact]
    public void InstallerStoresTheAccountAndDefaults()
    {
        ServiceRun.Install("installer@example.com", "pa55word");

        Assert.Equal("installer@example.com", ServiceRun.Registry("Username"));
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor"))
            Assert.Equal("pa55word", Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])key.GetValue("Password"), null, DataProtectionScope.LocalMachine)));
        Assert.Equal("HQ", ServiceRun.Registry("Location"));
        Assert.Equal("0.0.9.7", ServiceRun.Registry("version"));
        Assert.Equal("0.0.0.0", ServiceRun.Registry("updaterVersion"));
        Assert.Equal("1", ServiceRun.Registry("useSSL"));
    }

    [Fact]
    public void StartedServiceEndsOnStop()
    {
        using (var run = new ServiceRun("demo@example.com"))
        {
            // Once the scan has started its ping threads: Mono's runtime can hang at exit when a
            // thread is aborted while it starts another.
            Assert.NotNull(ServiceRun.WaitFor(() => run.Records("addData").FirstOrDefault(), 30));

            Assert.True(run.Stop(15));
            Assert.Contains("STOPPED WELROVEX Service", run.EventLog());
        }
    }

    [Fact]
    public void FullMibAccountWalksBeyondTheList()
    {
        using (var run = new ServiceRun("fullmib@example.com"))
        {
            var record = ServiceRun.WaitFor(() => run.Records("addData").FirstOrDefault(), 30);

            Assert.NotNull(record);
            string data = (string)record["data"];
            Assert.Contains("1.3.6.1.2.1.1.5.0::::::printer-standin;;;;;;", data);
            // A full-MIB walk goes beyond the system group, e.g. to the hrDevice type column.
            Assert.Contains("1.3.6.1.2.1.25.3.2.1.2.1::::::1.3.6.1.2.1.25.3.1.5;;;;;;", data);
            Assert.Contains(";;;;;;----------------------!!----------------------00-00-3B-7E", data);
        }
    }

    [Fact]
    public void FullMibWalkSendsWhatItGotWhenThePrinterFallsSilent()
    {
        // A printer on 127.0.0.4 that passes its first eight requests to the stand-in agent:
        // the device type, name and MAC, then five steps of the walk. Then it falls silent.
        using (var printer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 161)))
        using (var agent = new UdpClient { Client = { ReceiveTimeout = 2000 } })
        {
            // Relays eight request/reply pairs, then stops answering. A receive timeout or the
            // disposed sockets end the thread through the empty catch.
            new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 8; i++)
                    {
                        IPEndPoint from = null, agentEnd = null;
                        byte[] request = printer.Receive(ref from);
                        // The agent client is on an ephemeral port, so replies come back to it
                        // rather than to the printer socket.
                        agent.Send(request, request.Length, "127.0.0.2", 161);
                        byte[] reply = agent.Receive(ref agentEnd);
                        printer.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception) { }
            }).Start();

            using (var run = new ServiceRun("silent@example.com"))
            {
                var record = ServiceRun.WaitFor(() => run.Records("addData").FirstOrDefault(), 30);

                Assert.NotNull(record);
                // The record is still posted, holding the values gathered before the silence.
                Assert.StartsWith("1.3.6.1.2.1.1.1.0::::::Stand-in|Laser|5000|printer|agent;;;;;;", (string)record["data"]);
            }
        }
    }

    [Fact]
    public void ScanGoesOnPastARangeThatEndsInAnotherSubnet()
    {
        using (var run = new ServiceRun("ranges@example.com"))
        {
            // The second range starts after the first and a 30-second pause.
            var record = ServiceRun.WaitFor(() => run.Records("addData").FirstOrDefault(), 45);

            Assert.NotNull(record);
            Assert.Equal("127.0.0.2", record["thisIP"]);
        }
    }

    [Fact]
    public void UnknownAccountIsRefusedAndTheWatchdogLogsInAgain()
    {
        using (var run = new ServiceRun("nobody@example.com"))
        {
            Assert.True(ServiceRun.WaitFor(() => run.EventLog().Contains("Error! Incorrect login details"), 20));
            // Exactly one login before the watchdog retries.
            Assert.Single(run.Records("login"));

            // The watchdog's second login must come within 45 seconds.
            Assert.True(ServiceRun.WaitFor(() => run.Records("login").Count >= 2, 45));
            Assert.Empty(run.Records("addData"));
        }
    }
}
