/*
 * Inserts rows straight into the PostgreSQL (system 1) or Firebird (system 2) database and checks,
 * through the station's PACKET and UNKNOWN lines, what the agent sent for them. Each theory runs
 * once per system, and Insert returns the new row's id so it can be matched against the raw_id at
 * the start of a packet's JSON. The tests start the agent, let its startup pings pass, clear the
 * recorded lines, and drive the database through Poll, which waits for pollTimer to be enabled
 * before and after each PollDatabase call.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ElreVo;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using Npgsql;
using Xunit;

// The agent reading FireSec (1, PostgreSQL) and Strelets (2, Firebird) from the stand-in databases that .ci/setup creates.
public class DatabaseTests : Harness
{
    /// <summary>
    /// One body serves both providers by going through DbConnection and adding parameters by name;
    /// the RETURNING clause makes ExecuteScalar yield the new row's id.
    /// </summary>
    static int Insert(int system, string code, int section)
    {
        DbConnection conn = system == 1
            ? (DbConnection)new NpgsqlConnection("Server=127.0.0.1;Port=5432;Database=firesec;User Id=elrevo;Password=elrevo;")
            : new FbConnection("Server=127.0.0.1;Database=/var/lib/firebird/3.0/data/strelets.fdb;User=ELREVO;Password=elrevo;Charset=UTF8;");
        using (conn)
        using (var cmd = conn.CreateCommand())
        {
            conn.Open();
            cmd.CommandText = system == 1
                ? "INSERT INTO events (code, description, zone_id, device_name) VALUES (@code, @text, @section, 'Датчик') RETURNING id"
                : "INSERT INTO JOURNAL (EVENT_CODE, MESSAGE, OBJECT_ID) VALUES (@code, @text, @section) RETURNING ID";
            foreach (var p in new[] { Tuple.Create("@code", (object)code), Tuple.Create("@text", (object)("Событие " + code)), Tuple.Create("@section", (object)section) })
            {
                var prm = cmd.CreateParameter();
                prm.ParameterName = p.Item1;
                prm.Value = p.Item2;
                cmd.Parameters.Add(prm);
            }
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    [Theory, InlineData(1), InlineData(2)]
    public void NewEventsAreSentOnceInOrder_MappedAndFilteredBySections(int system)
    {
        // A row that exists before the agent starts must never be sent: after the two startup
        // pings, a first poll records nothing.
        Insert(system, "1", 1);
        var f = NewForm();
        SetAgent(f, system, "elrevo", new[] { "1001", "tok-1001", "" }, new[] { "1002", "tok-1002", "1, 3" });
        Forget();
        Call(f, "ToggleAgent", true);
        Assert.True(WaitFor(() => Seen("PACKET").Count == 2));
        Forget();
        Poll(f);
        Assert.Empty(Seen("PACKET"));

        // Code 1 is expected as 1001 for both objects; 555 goes out unchanged only to 1001, since
        // section 2 is outside 1002's list "1, 3", and is registered as unknown; the empty code
        // becomes 9999 and, with section 3, reaches both objects.
        int a = Insert(system, "1", 1), b = Insert(system, "555", 2), c = Insert(system, "", 3);
        Poll(f);
        // The second poll must add nothing, so each row is sent only once.
        Poll(f);
        string tag = system == 1 ? "RBZ" : "STR";
        // Each line is cut down to the contact id without its zeros, the code field and the raw_id
        // from the JSON: "PACKET 00001001 RBZ 1001 {"raw_id":17,..." gives 1001, 1001, 17; the
        // comparison is ordered, so events must go out in id order.
        Assert.Equal(new[] { $"1001 1001 {a}", $"1002 1001 {a}", $"1001 555 {b}", $"1001 9999 {c}", $"1002 9999 {c}" }.Select(x => x.Split(' ')),
            Seen("PACKET").Select(l => l.Split(' ')).Select(p => new[] { p[1].TrimStart('0'), p[3], p[4].Split(',')[0].Split(':')[1] }));
        Assert.All(Seen("PACKET"), l => Assert.Equal(tag, l.Split(' ')[2]));
        Assert.True(WaitFor(() => Seen("UNKNOWN").Count == 1));
        Assert.Equal($"UNKNOWN {(system == 1 ? "rubezh" : "strelets")} 555 Событие 555", Seen("UNKNOWN")[0]);
        // The last handled id is kept as LastRecordId under the user key that Harness clears
        // before each test.
        using (var rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ElreVo"))
            Assert.Equal(c, Convert.ToInt32(rk.GetValue("LastRecordId")));
    }

    [Theory, InlineData(1), InlineData(2)]
    public void AnEventTheStationDidNotAnswerIsSentOnceItAnswers_AndThePollDoesNotHoldTheWindow(int system)
    {
        var f = NewForm();
        SetAgent(f, system, "elrevo", new[] { "1001", "tok-1001", "" });
        Call(f, "ToggleAgent", true);
        Poll(f);
        var silent = new TcpListener(IPAddress.Parse("127.0.0.3"), 9050);
        silent.Start();
        string station = SetStation("127.0.0.3");
        int a = Insert(system, "1", 1);
        try
        {
            var watch = Stopwatch.StartNew();
            Call(f, "PollDatabase", null, null);
            // The call must return within two seconds while the station stays silent, and the
            // timer being enabled again within fifteen seconds shows that the poll has ended.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            Assert.True(WaitFor(() => Get<System.Windows.Forms.Timer>(f, "pollTimer").Enabled, 15000));
        }
        finally { SetStation(station); silent.Stop(); }
        // With the answering station back, the next poll must send row a exactly once.
        Forget();
        Poll(f);
        string tag = system == 1 ? "RBZ" : "STR";
        // The JSON's first field, with its brace removed, must be "raw_id": followed by a's id.
        Assert.Equal("\"raw_id\":" + a, Seen("PACKET 00001001 " + tag).Single().Split(' ')[4].Split(',')[0].TrimStart('{'));
    }

    [Theory, InlineData(1), InlineData(2)]
    public void DatabaseDownShowsTheReason_AndThePingCarriesIt(int system)
    {
        var f = NewForm();
        // The password "wrong" makes the database login fail; the startup ping still reaches the
        // station.
        SetAgent(f, system, "wrong", new[] { "1001", "tok-1001", "" });
        Forget();
        Call(f, "ToggleAgent", true);
        Assert.True(WaitFor(() => Seen("PACKET").Count == 1));
        Poll(f);
        string status = Get<Label>(f, "lblAgentDbStatus").Text;
        Assert.StartsWith("БД ОШИБКА: ", status);
        string reason = status.Substring("БД ОШИБКА: ".Length);
        Assert.NotEmpty(reason);

        Forget();
        Call(f, "AgentSendPing", null, null);
        Assert.True(WaitFor(() => Seen("PACKET").Count == 1));
        // The next ping must carry db_ok false and the same reason, passed through the form's
        // EscapeJson so that quotes or backslashes in the driver's message still match.
        Assert.EndsWith("SYS PING {\"db_ok\": false, \"db_error\": \"" + Call(f, "EscapeJson", reason) + "\"}", Seen("PACKET").Single());
    }
}
