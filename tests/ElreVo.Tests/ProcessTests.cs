/*
 * Covers WinControl, which starts a listed program that is not running, Autostart, which starts
 * listed programs when the form is made with autorun, and how the sound preset rows are named and
 * edited. Programs come from Harness.Program, so each test looks its process up by name and
 * Harness kills it afterwards. Timer handlers are invoked by reflection instead of waiting for the
 * timers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElreVo;
using Xunit;

// WinControl, Autostart and the sound presets.
public class ProcessTests : Harness
{
    /// <summary>
    /// A cell with no value comes back as null.
    /// </summary>
    static string[] Column(DataGridView grid, string name) => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[name].Value?.ToString()).ToArray();

    [Fact]
    public void WinControlKeepsAListedProgramRunning()
    {
        string program = Program("elrevowc");
        var f = NewForm();
        var grid = Get<DataGridView>(f, "gridWC");
        // The row starts with a made-up path; setting Path afterwards must fill Process from the
        // file name without extension ("elrevowc" from "elrevowc.sh") and save the list.
        grid.Rows.Add("/tmp/none.exe", "none", "Остановлен");
        grid.Rows[0].Cells["Path"].Value = program;
        Assert.Equal("elrevowc", grid.Rows[0].Cells["Process"].Value);
        Assert.Equal(new[] { program }, File.ReadAllLines(Path.Combine(Dir, "lanvonix_wc_config.txt")));
        // A fresh form must read the saved path back into its grid.
        Assert.Equal(new[] { program }, Column(Get<DataGridView>(NewForm(), "gridWC"), "Path"));

        Call(f, "ToggleWC", true);
        // With WinControl on and no process of that name running, one tick starts the program and
        // writes that to its own log under logsDirWC and to the reports box.
        Call(f, "MonitorTimer_Tick", null, null);
        Assert.True(WaitFor(() => Process.GetProcessesByName("elrevowc").Length == 1));
        Assert.Contains("ПРОЦЕСС ЗАПУЩЕН", File.ReadAllText(Path.Combine(Get<string>(f, "logsDirWC"), "elrevowc.log")));
        Assert.Contains("[WinControl] elrevowc: ПРОЦЕСС ЗАПУЩЕН", Reports(f));

        Call(f, "ToggleWC", false);
        // Turning WinControl off sets every row's status back to "Остановлен".
        Assert.Equal(new[] { "Остановлен" }, Column(grid, "Status"));
    }

    [Fact]
    public void AutostartRunsOnlyWithAutorun_StartingEachProgramOnce()
    {
        string program = Program("elrevoas");
        File.WriteAllLines(Path.Combine(Dir, "lanvonix_as_config.txt"), new[] { program, "sound:vol=30;mute=true;persist=false" });
        var f = NewForm(true);
        Assert.True(Get<bool>(f, "isASRunning"));
        // Two ticks must start the program only once; the extra 300 ms of pumping gives a second
        // start time to show before counting again.
        Call(f, "ASTimer_Tick", null, null);
        Call(f, "ASTimer_Tick", null, null);
        Assert.True(WaitFor(() => Process.GetProcessesByName("elrevoas").Length == 1));
        WaitFor(() => false, 300);
        Assert.Single(Process.GetProcessesByName("elrevoas"));
        // The program row reads "Запущено" and the sound row "Ожидание".
        Assert.Equal(new[] { "Запущено", "Ожидание" }, Column(Get<DataGridView>(f, "gridAS"), "Status"));

        var manual = NewForm();
        Assert.False(Get<bool>(manual, "isASRunning"));
        Assert.Contains("[Автозапуск] Программа запущена вручную. Модуль автозапуска оставлен в режиме ожидания.", Reports(manual));
    }

    [Fact]
    public void SoundPresetsAreNamedAndEdited()
    {
        var grid = Get<DataGridView>(NewForm(), "gridAS");
        grid.Rows.Add("", "", "Остановлен");
        grid.Rows.Add("", "", "Остановлен");
        grid.Rows[0].Cells["Path"].Value = "sound:vol=30;mute=true;persist=true";
        // The bare word mute does not mute: this row is named with 50%, sound on and once, as a
        // row with no settings would be.
        grid.Rows[1].Cells["Path"].Value = "sound:mute";
        Assert.Equal(new[] { "Звук: 30% (Без звука, Постоянно)", "Звук: 50% (Звук ВКЛ, Однократно)" }, Column(grid, "Process"));

        // The dialog opens with 30, muted and persistent and the slider is moved to 80: OK must
        // give 80, true, true, while Cancel must give 0, false, false rather than the values it
        // opened with.
        foreach (var button in new[] { "btnOk", "btnCancel" })
            using (var form = new SoundSettingsForm(30, true, true))
            {
                Get<TrackBar>(form, "trackVolume").Value = 80;
                Click(Get<Button>(form, button));
                Assert.Equal(button == "btnOk" ? Tuple.Create(80, true, true) : Tuple.Create(0, false, false), Tuple.Create(form.Volume, form.IsMuted, form.IsPersistent));
            }
    }
}
