/*
 * Checks the form's start-up state and what SaveSettings, the tray menu, Close and the reports tab
 * do. Harness restores the registry key and list files only around each test, so a second form
 * made in the same test sees what the first one saved.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElreVo;
using Xunit;

public class StartTests : Harness
{
    [Fact]
    public void StartsWithTitleAndTabs_AndMinimizedOnceSettingsAreSaved()
    {
        var f = NewForm();
        Assert.Contains("v4.4", f.Text);
        Assert.Equal(new[] { "Lanvonix Agent (NXP)", "WinControl Мониторинг", "Автозапуск", "Отчёты" },
            Get<TabControl>(f, "tabs").TabPages.Cast<TabPage>().Select(t => t.Text));
        Assert.Equal(FormWindowState.Normal, f.WindowState);
        Assert.True(f.ShowInTaskbar);

        // Before saving, the window opens normal and in the taskbar; only after SaveSettings does
        // an autorun start come up minimized and off the taskbar.
        Call(f, "SaveSettings");
        var again = NewForm(true);
        Assert.Equal(FormWindowState.Minimized, again.WindowState);
        Assert.False(again.ShowInTaskbar);
    }

    [Fact]
    public void AgentSettingsComeBackInANewWindow()
    {
        var f = NewForm();
        // The checkbox is cleared and the port set to 3051 so that the values read back differ
        // from a fresh form's and from SetAgent's.
        Get<CheckBox>(f, "chkEnableAgent").Checked = false;
        SetAgent(f, 2, "secret", new[] { "1001", "tok-1001", "1, 3" }, new[] { "77", "tok-77", "" });
        Get<TextBox>(f, "txtDbPort").Text = "3051";
        Call(f, "SaveSettings");

        var g = NewForm();
        Assert.False(Get<CheckBox>(g, "chkEnableAgent").Checked);
        Assert.Equal(2, Get<ComboBox>(g, "comboSystem").SelectedIndex);
        Assert.Equal(new[] { "127.0.0.1", "3051", "/var/lib/firebird/3.0/data/strelets.fdb", "ELREVO", "secret" },
            new[] { "txtDbServer", "txtDbPort", "txtDbName", "txtDbUser", "txtDbPass" }.Select(n => Get<TextBox>(g, n).Text));
        // The grid's new-row placeholder is skipped; an empty sections cell comes back empty, as
        // in "77|tok-77|".
        var rows = Get<DataGridView>(g, "gridAgentObjects").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
        Assert.Equal(new[] { "1001|tok-1001|1, 3", "77|tok-77|" }, rows);
    }

    [Fact]
    public void TrayOpensReports_AndClosingHidesToTray()
    {
        var f = NewForm();
        // The fourth tray item must select the fourth tab, Отчёты, and leave the window visible.
        Get<NotifyIcon>(f, "trayIcon").ContextMenu.MenuItems[3].PerformClick();
        Assert.Equal(3, Get<TabControl>(f, "tabs").SelectedIndex);
        Assert.True(f.Visible);

        // Closing must hide the window, not dispose the form.
        f.Close();
        Assert.False(f.IsDisposed);
        Assert.False(f.Visible);
    }

    [Fact]
    public void ReportLinesAreStampedQueuedAndCleared()
    {
        var f = NewForm();
        Call(f, "LogToReports", "Тест", "строка журнала");
        // Each line is stamped with the time and the source in brackets, and the same text is also
        // queued in logQueue.
        Assert.Matches(new Regex(@"^\[\d\d:\d\d:\d\d\] \[Тест\] строка журнала$", RegexOptions.Multiline), Reports(f));
        Assert.Contains(Get<System.Collections.Generic.List<string>>(f, "logQueue"), l => l.EndsWith("[Тест] строка журнала"));

        // The only button on the Отчёты tab must empty the reports box.
        var clear = Get<TabControl>(f, "tabs").TabPages[3].Controls.OfType<Button>().Single();
        Click(clear);
        Assert.Equal("", Reports(f));
    }
}
