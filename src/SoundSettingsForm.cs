/*
 * A fixed-size modal dialog lets the user pick a volume from 0 to 100 and two flags, starting from
 * values the caller passes in. Moving the slider updates a percentage label as it moves. The three
 * public properties are filled only when the save button is clicked, so callers should read them
 * after ShowDialog returns OK. Cancel, Escape or closing the window leaves them at 0 and false,
 * not at the initial values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElreVo
{
    // Диалог настройки громкости звука
    public class SoundSettingsForm : Form
    {
        private TrackBar trackVolume;
        private Label lblVolumeVal;
        private CheckBox chkMute;
        private CheckBox chkPersist;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Set only in the save handler, so it stays 0 until the user saves.
        /// </summary>
        public int Volume { get; private set; }
        public bool IsMuted { get; private set; }
        public bool IsPersistent { get; private set; }

        public SoundSettingsForm(int initialVol = 50, bool initialMute = false, bool initialPersist = false)
        {
            this.Text = "\u041F\u0430\u0440\u0430\u043C\u0435\u0442\u0440\u044B \u0437\u0432\u0443\u043A\u0430";
            this.Size = new Size(320, 240);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Label lblTitle = new Label { Text = "\u0413\u0440\u043E\u043C\u043A\u043E\u0441\u0442\u044C:", Left = 15, Top = 15, AutoSize = true };

            // Minimum and Maximum are set before Value in the initializer, because the default
            // range would reject a value like 50.
            trackVolume = new TrackBar
            {
                Left = 15, Top = 35, Width = 220,
                Minimum = 0, Maximum = 100,
                Value = Math.Max(0, Math.Min(100, initialVol)),
                TickFrequency = 10
            };

            lblVolumeVal = new Label
            {
                Text = trackVolume.Value + "%",
                Left = 245, Top = 40,
                AutoSize = true,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };

            trackVolume.ValueChanged += (s, e) =>
            {
                lblVolumeVal.Text = trackVolume.Value + "%";
            };

            chkMute = new CheckBox
            {
                Text = "\u041E\u0442\u043A\u043B\u044E\u0447\u0438\u0442\u044C \u0437\u0432\u0443\u043A (Mute)",
                Left = 15, Top = 85,
                AutoSize = true,
                Checked = initialMute
            };

            chkPersist = new CheckBox
            {
                Text = "\u041A\u043E\u043D\u0442\u0440\u043E\u043B\u0438\u0440\u043E\u0432\u0430\u0442\u044C \u043F\u043E\u0441\u0442\u043E\u044F\u043D\u043D\u043E",
                Left = 15, Top = 115,
                AutoSize = true,
                Checked = initialPersist
            };

            btnOk = new Button { Text = "\u0421\u043E\u0445\u0440\u0430\u043D\u0438\u0442\u044C", Left = 110, Top = 155, Width = 85, Height = 30 };
            btnCancel = new Button { Text = "\u041E\u0442\u043C\u0435\u043D\u0430", Left = 205, Top = 155, Width = 85, Height = 30 };

            // Copies the control states into the properties before closing, so they reflect only a
            // confirmed save.
            btnOk.Click += (s, e) =>
            {
                Volume = trackVolume.Value;
                IsMuted = chkMute.Checked;
                IsPersistent = chkPersist.Checked;
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            this.Controls.AddRange(new Control[] { lblTitle, trackVolume, lblVolumeVal, chkMute, chkPersist, btnOk, btnCancel });
            // Enter clicks save and Escape clicks cancel through these bindings.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
    }
}
