/*
 * Shows a timed splash window that fills a progress bar, updates a percentage and stage label, and
 * fades in and out over a fixed duration. Opening the window records a start timestamp and starts
 * a dispatcher timer ticking about every 16 ms. Each tick derives progress from elapsed time
 * rather than from a tick count. When progress reaches 1, the timer stops, the window becomes
 * transparent and LaunchCompleted is raised once.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Diagnostics;

namespace TORLARIA.Core.MidiX.UI
{
    public sealed partial class MidiXSplashWindow : Window
    {
        private static readonly TimeSpan SplashDuration = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(280);

        private readonly DispatcherTimer _progressTimer;
        private long _startedAt;
        /// <summary>
        /// Set once the splash finishes so that LaunchCompleted cannot be raised a second time by a
        /// later tick.
        /// </summary>
        private bool _launchCompleted;

        public MidiXSplashWindow()
        {
            InitializeComponent();

            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _progressTimer.Tick += ProgressTimer_Tick;

            Opened += Window_Opened;
            Closed += Window_Closed;
        }

        internal event EventHandler? LaunchCompleted;

        private void Window_Opened(object? sender, EventArgs e)
        {
            _startedAt = Stopwatch.GetTimestamp();
            UpdateProgress(0);
            _progressTimer.Start();
        }

        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            // For example, 2.5 s elapsed out of 5 s gives progress 0.5, which shows "50%" and the
            // stage "LOADING VISUAL MODULES".
            var elapsedSeconds = (Stopwatch.GetTimestamp() - _startedAt) / (double)Stopwatch.Frequency;
            var durationSeconds = SplashDuration.TotalSeconds;
            var progress = Math.Clamp(elapsedSeconds / durationSeconds, 0, 1);

            UpdateProgress(progress);
            UpdateOpacity(elapsedSeconds, durationSeconds);

            if (progress < 1 || _launchCompleted)
                return;

            _launchCompleted = true;
            _progressTimer.Stop();
            Opacity = 0;
            LaunchCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateProgress(double progress)
        {
            // The fill width follows the track's current laid-out width on every tick, and Max
            // keeps it from going negative.
            LoadingFill.Width = Math.Max(0, LoadingTrack.Bounds.Width * progress);
            // Floor means 0.999 shows "99%", and Min caps the text at "100%".
            LaunchPercentText.Text = $"{Math.Min(100, (int)Math.Floor(progress * 100))}%";
            LaunchStageText.Text = progress switch
            {
                < 0.34 => "INITIALIZING WORKSPACE",
                < 0.72 => "LOADING VISUAL MODULES",
                _ => "PREPARING MIDIX STUDIO"
            };
        }

        private void UpdateOpacity(double elapsedSeconds, double durationSeconds)
        {
            var fadeIn = FadeDuration.TotalSeconds;
            // With the 0.28 s fade, opacity is 0.5 at 0.14 s and again at 4.86 s.
            if (elapsedSeconds < fadeIn)
                Opacity = Math.Clamp(elapsedSeconds / fadeIn, 0, 1);
            else if (elapsedSeconds > durationSeconds - fadeIn)
                Opacity = Math.Clamp((durationSeconds - elapsedSeconds) / fadeIn, 0, 1);
            else
                Opacity = 1;
        }

        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Closing here stops the timer through Window_Closed, so LaunchCompleted is never
            // raised.
            Close();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _progressTimer.Stop();
            _progressTimer.Tick -= ProgressTimer_Tick;
            Opened -= Window_Opened;
            Closed -= Window_Closed;
        }
    }
}
