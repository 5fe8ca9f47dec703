/*
 * Starts the Windows Forms app from the executable's folder and opens MainForm, passing true only
 * when the first argument is exactly "-autorun".
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ElreVo
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // A failure here is ignored, so relative paths then resolve against the launch
            // directory.
            try { Directory.SetCurrentDirectory(Application.StartupPath); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool autoRun = args.Length > 0 && args[0] == "-autorun";
            Application.Run(new MainForm(autoRun));
        }
    }
}
