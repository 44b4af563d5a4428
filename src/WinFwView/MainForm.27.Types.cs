using System;
using System.Windows.Forms;
using App.Controls;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>Closes the scan dialog once the check is done, or keeps it from opening.</summary>
        private sealed class FormCloser
        {
            public MainForm Owner;
            public Form Form;
            public bool Closing;

            public void CloseForm()
            {
                Closing = true;
                if (Form.Visible) Form.Close();
            }
        }

        /// <summary>The progress dialog's controls, updated from the running job's tracker.</summary>
        private sealed class ProgressDialogState
        {
            public Func<ProgressTracker> ProgressSource;
            public Label StatusLabel;
            public ProgressBar ProgressBar;

            public void OnTick(object sender, EventArgs e)
            {
                ProgressTracker tracker = ProgressSource();
                // Until the job has its tracker, the marquee keeps running.
                if (tracker == null) return;
                StatusLabel.Text = tracker.Text;
                if (ProgressBar.Style != ProgressBarStyle.Continuous) { ProgressBar.Style = ProgressBarStyle.Continuous; ProgressBar.Maximum = 100; }
                ProgressBar.Value = Math.Max(0, Math.Min(100, (int)(tracker.Fraction * 100f)));
            }
        }

        private sealed class ProgressTimerHandler
        {
            public ProgressDialogState Updater;
            public System.Windows.Forms.Timer Timer;

            public void StartTimer(object sender, EventArgs e)
            {
                Timer.Start();
            }

            public void StopTimer(object sender, FormClosedEventArgs e)
            {
                Timer.Stop();
                Timer.Dispose();
            }
        }
    }
}
