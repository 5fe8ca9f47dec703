/*
 * Drives the form's agent through reflection against the Station that Harness starts, then checks
 * what the station recorded or what the form's labels show. Each test fills the agent tab with
 * object rows, turns the agent on, calls one private method such as the health check, the log sync
 * or the update check, and pumps messages with WaitFor until the expected PACKET or UPDATE line
 * appears. The station records a PACKET line only for a closed frame whose contact id has a token
 * it knows and whose HMAC signature matches; Harness registers 1001 and 1002.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElreVo;
using Xunit;

// The agent against the station stand-in (the program's App.config for the tests points at it).
public class AgentTests : Harness
{
    /// <summary>
    /// Forget runs after the rows are set and before ToggleAgent(true), so only lines from this
    /// start are counted.
    /// </summary>
    MainForm Started(params string[][] rows)
    {
        var f = NewForm();
        SetAgent(f, 1, "elrevo", rows);
        Forget();
        Call(f, "ToggleAgent", true);
        return f;
    }

    [Fact]
    public void StartPingsEveryObjectSigned_AndStatusIsNormal()
    {
        // The middle row has an empty contact id and must send nothing, which is why exactly two
        // pings are expected; ids arrive zero-padded to eight digits, so 1001 is recorded as
        // 00001001.
        var f = Started(new[] { "1001", "tok-1001", "" }, new[] { "", "tok-x", "" }, new[] { "1002", "tok-1002", "" });
        Assert.True(WaitFor(() => Seen("PACKET").Count == 2 && Get<Label>(f, "lblAgentApiStatus").Text.StartsWith("ПЦН: НОРМА")));
        Assert.Equal(new[] { "00001001", "00001002" }, Seen("PACKET").Select(l => l.Split(' ')[1]).OrderBy(c => c));
        // Either value of db_ok is accepted, so this test does not depend on whether the database
        // answers.
        Assert.All(Seen("PACKET"), l => Assert.Matches("^PACKET \\d+ SYS PING \\{\"db_ok\": (true|false), ", l));
    }

    [Fact]
    public void ObjectUnknownToTheStationGetsTheErrorLabel()
    {
        // 1003 has no token at the station, which answers NAK;UNKNOWN_ID and records nothing; the
        // form must show the NXP error in its status label.
        var f = Started(new[] { "1003", "tok-1003", "" });
        Assert.True(WaitFor(() => Get<Label>(f, "lblAgentApiStatus").Text.StartsWith("ПЦН: ОШИБКА NXP")));
        Assert.Empty(Seen("PACKET"));
    }

    [Fact]
    public void HealthPulseCarriesThisMachinesFigures()
    {
        var f = Started(new[] { "1001", "tok-1001", "" });
        Call(f, "AgentHealthCheck", null, null);
        Assert.True(WaitFor(() => Seen("PACKET 00001001 SYS HEALTH").Count == 1));
        var m = Regex.Match(Seen("PACKET 00001001 SYS HEALTH").Single(), "\"hdd_free_gb\": (\\d+), \"ram_free_mb\": (\\d+), \"software_running\": true");
        // Free disk is whole gigabytes on the program folder's drive, and a difference of one is
        // allowed: with 40 measured here, 39 to 41 passes.
        long hdd = new DriveInfo(Path.GetPathRoot(Dir)).AvailableFreeSpace / 1073741824;
        long ram = (long)(new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory / 1048576);
        Assert.InRange(long.Parse(m.Groups[1].Value), hdd - 1, hdd + 1);
        // Free memory moves between the two readings, so a band of 75% to 125% is allowed: with
        // 8000 MB measured, 6000 to 10000 passes.
        Assert.InRange(long.Parse(m.Groups[2].Value), ram * 3 / 4, ram * 5 / 4);
    }

    [Fact]
    public void ASilentStationDoesNotHoldTheWindow()
    {
        // This listener accepts connections on port 9050 but never reads or answers; SetStation
        // points the form at it, and the finally puts the old host back and stops it.
        var silent = new TcpListener(IPAddress.Parse("127.0.0.3"), 9050);
        silent.Start();
        string station = SetStation("127.0.0.3");
        try
        {
            var watch = Stopwatch.StartNew();
            var f = Started(new[] { "1001", "tok-1001", "" });
            Call(f, "AgentHealthCheck", null, null);
            // The health check must come back to the caller within three seconds even though no
            // answer ever arrives.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 3000);
        }
        finally { SetStation(station); silent.Stop(); }
    }

    [Fact]
    public void LogSyncSendsTheQueueToEachObjectAndEmptiesIt()
    {
        var f = Started(new[] { "1001", "tok-1001", "" }, new[] { "1002", "tok-1002", "" });
        // One report line is queued; each of the two objects must get a LOGS packet carrying it,
        // and the queue must be empty afterwards.
        Call(f, "LogToReports", "Тест", "для синхронизации");
        Call(f, "SyncLogs", null, null);
        Assert.True(WaitFor(() => Seen("PACKET").Count(l => l.Contains(" SYS LOGS ")) == 2));
        Assert.All(Seen("PACKET").Where(l => l.Contains(" SYS LOGS ")), l => Assert.Matches("\\{\"logs\": \\[\".*\\[Тест\\] для синхронизации\"\\]\\}$", l));
        Assert.Empty(Get<System.Collections.Generic.List<string>>(f, "logQueue"));
    }

    [Fact]
    public void UpdateCheckPostsTokenAndVersion_AndStopsWhenNoUpdate()
    {
        var f = Started(new[] { "1001", "tok-1001", "" });
        Call(f, "CheckForUpdates", null, null);
        // The station's latest version is MainForm.CurrentVersion, so the version sent is not
        // older and the station records False.
        Assert.True(WaitFor(() => Seen("UPDATE tok-1001 4.4 False").Count == 1));
        // An always-false condition just pumps messages for half a second, giving the form time to
        // act on the answer before checking that nothing was reported or downloaded.
        WaitFor(() => false, 500);
        Assert.DoesNotContain("обновление", Reports(f));
        Assert.False(File.Exists(Path.Combine(Dir, "ElreVo_new.exe")));
    }
}
