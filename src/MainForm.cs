/*
 * The assistant's main window. It says whether her helper runs, offers a restart, and comes back
 * to the front each time a second launch sets the show event.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solace
{
    internal class MainForm : Form
    {
        readonly EventWaitHandle showEvent;
        readonly Label status = new Label { Dock = DockStyle.Fill, Text = "Starting her helper..." };

        public MainForm(EventWaitHandle showEvent, string[] args)
        {
            this.showEvent = showEvent;
            Text = "Solace";
            ClientSize = new Size(360, 120);
            Button restart = new Button { Text = "Restart", Dock = DockStyle.Bottom, Height = 32 };
            restart.Click += (s, e) => Program.Restart();
            Controls.Add(status);
            Controls.Add(restart);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // waits off the UI thread; each set of the event brings the window back on the UI thread
            new Thread(() => { while (showEvent.WaitOne() && !IsDisposed) BeginInvoke((Action)BringBack); }) { IsBackground = true }.Start();
        }

        void BringBack()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Task.Run(() =>
            {
                string say = Program.EnsureHelper(10000) ? "Her helper is running." : "Her helper didn't start: " + Program.HelperProblem();
                Program.HelperLog(say);
                BeginInvoke((Action)(() => status.Text = say));
            });
        }
    }
}
