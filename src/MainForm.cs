/*
 * Polls UIProvider.ProcessProvider every 100 ms from a Windows Forms timer, which ticks on the
 * window's own thread, and copies the provider's two tips and its progress into two labels and a
 * bar. Workers only swap the provider or change its properties, and the window never waits on
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AOODownloader.UpdateUtils;

namespace AOODownloader
{
    /// <summary>
    /// The progress window: shows the tips and progress of UIProvider.ProcessProvider.
    /// </summary>
    public class MainForm : Form
    {
        private const int REFRESH_INTERVAL = 100;

        private readonly Label _leftTip = new Label { Location = new Point(12, 12), Size = new Size(300, 20) };
        private readonly Label _rightTip = new Label { Location = new Point(312, 12), Size = new Size(100, 20), TextAlign = ContentAlignment.TopRight };
        /// <summary>
        /// A Maximum of 1000 gives the bar a step of a tenth of a percent of Process.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Location = new Point(12, 40), Size = new Size(400, 24), Maximum = 1000 };
        private readonly Timer _timer = new Timer { Interval = REFRESH_INTERVAL };

        public MainForm()
        {
            this.Text = "Age of Origins Updater";
            this.ClientSize = new Size(424, 76);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.AddRange(new Control[] { this._leftTip, this._rightTip, this._progress });
            this._timer.Tick += (sender, e) => this.ShowProvider(UIProvider.ProcessProvider);
            this._timer.Start();
        }

        private void ShowProvider(IProcessProvider provider)
        {
            // With no provider, the labels and the bar keep what they last showed.
            if (null == provider)
            {
                return;
            }

            this._leftTip.Text = provider.LeftTip;
            this._rightTip.Text = provider.RightTip;
            // Process is clamped to 0..1 before scaling, because a ProgressBar throws on a Value
            // outside its range: 0.5 gives 500, 2.0 gives 1000 and -0.3 gives 0.
            this._progress.Value = (int)(Math.Max(0.0f, Math.Min(1.0f, provider.Process)) * this._progress.Maximum);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
