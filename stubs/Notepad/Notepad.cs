// Stand-in for Windows Notepad (notepad.exe), which this machine lacks: shows the given file, read-only.
using System;
using System.IO;
using System.Windows.Forms;

static class Notepad
{
    [STAThread]
    static void Main(string[] args)
    {
        string file = string.Join(" ", args).Trim('"');
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = File.ReadAllText(file) };
        var form = new Form { Text = Path.GetFileName(file) + " - Notepad", Width = 640, Height = 480 };
        form.Controls.Add(text);
        Application.Run(form);
    }
}
