/*
 * Always-on-top recording bar in the work area's bottom-right corner. Begin restarts a
 * once-per-second elapsed-time display and shows the window; End stops the timer and hides it so
 * it can be reused. Its buttons raise StopRequested or CancelRequested for the owner to handle.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class RecordingBarWindow : Window
    {
        public event Action StopRequested;
        public event Action CancelRequested;
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private DateTime _start;
        public RecordingBarWindow()
        {
            InitializeComponent();
            _timer.Interval = TimeSpan.FromSeconds(1);
            // Elapsed time is recomputed from _start on each tick rather than counted, so late
            // ticks do not drift.
            _timer.Tick += (_, __) => TimerText.Text = (DateTime.Now - _start).ToString(@"mm\:ss");
            PositionBottomRight();
        }
        /// <summary>
        /// _start is reset before the timer starts, so the first tick measures from this call.
        /// </summary>
        public void Begin() { _start = DateTime.Now; TimerText.Text = "00:00"; _timer.Start(); Show(); Activate(); }
        public void End() { _timer.Stop(); Hide(); }
        private void PositionBottomRight()
        {
            try
            {
                var w = SystemParameters.WorkArea;
                // Uses the XAML size of 260×56 to sit 20 px inside the right and bottom edges of
                // the work area.
                Left = w.Right - Width - 20; Top = w.Bottom - Height - 20;
            }
            catch { }
        }
        private void Stop_Click(object sender, RoutedEventArgs e) { StopRequested?.Invoke(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { CancelRequested?.Invoke(); }
    }
}
