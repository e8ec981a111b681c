/*
 * Draws a decorative, non-interactive background made of a dark fill, two large radial glows that
 * drift slowly, and fourteen small dots that wobble around fixed fractional positions. Motion is
 * read from a stopwatch on each render, and a 50 ms dispatcher timer only invalidates the visual
 * so that Render runs again. The timer and stopwatch run only while the control is attached to the
 * visual tree and IsMotionEnabled is true. Otherwise both pause, so elapsed time resumes where it
 * stopped instead of jumping. RenderFrame is static and takes size and time as arguments, so it
 * can draw a frame for any size and moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Diagnostics;

namespace TORLARIA.Core.MidiX.UI
{
    public sealed class MidiXStudioBackdrop : Control
    {
        /// <summary>
        /// Defaults to true. Changing it starts or pauses the animation and forces a redraw.
        /// </summary>
        public static readonly StyledProperty<bool> IsMotionEnabledProperty =
            AvaloniaProperty.Register<MidiXStudioBackdrop, bool>(nameof(IsMotionEnabled), true);

        private readonly DispatcherTimer _animationTimer;
        /// <summary>
        /// Stop only pauses this clock and keeps the elapsed time, so turning motion off freezes
        /// the current frame instead of resetting it.
        /// </summary>
        private readonly Stopwatch _animationClock = new();
        private bool _isAttached;

        private static readonly IBrush FoundationBrush = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)).ToImmutable();
        private static readonly IBrush VioletGlow = CreateGlow(0x22, 0x89, 0x3E, 0xC0);
        private static readonly IBrush PlumGlow = CreateGlow(0x1B, 0x74, 0x31, 0xA3);
        private static readonly IBrush DustBrush = new SolidColorBrush(Color.FromArgb(0x2B, 0xC0, 0x84, 0xFC)).ToImmutable();
        /// <summary>
        /// X and Y are fractions of the control's width and height, Radius is in layout units, and
        /// Phase is an offset in radians.
        /// </summary>
        private static readonly DustPoint[] DustPoints =
        {
            new(0.04, 0.15, 0.80, 0.2), new(0.13, 0.35, 0.60, 1.9), new(0.06, 0.64, 1.00, 3.4),
            new(0.20, 0.87, 0.70, 4.7), new(0.30, 0.09, 0.60, 2.8), new(0.37, 0.72, 0.80, 5.6),
            new(0.48, 0.28, 0.60, 0.9), new(0.57, 0.91, 0.80, 4.1), new(0.66, 0.13, 0.70, 2.3),
            new(0.73, 0.63, 0.60, 5.0), new(0.82, 0.37, 1.00, 3.0), new(0.90, 0.11, 0.70, 0.5),
            new(0.95, 0.58, 0.80, 4.0), new(0.88, 0.88, 0.60, 5.9)
        };

        public MidiXStudioBackdrop()
        {
            // The control is decoration only, so it takes no pointer input and no focus.
            IsHitTestVisible = false;
            Focusable = false;
            ClipToBounds = true;

            // A 50 ms interval gives about 20 redraws per second.
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _animationTimer.Tick += AnimationTimer_Tick;
        }

        public bool IsMotionEnabled
        {
            get => GetValue(IsMotionEnabledProperty);
            set => SetValue(IsMotionEnabledProperty, value);
        }

        internal bool IsAnimationRunning => _animationTimer.IsEnabled;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            RenderFrame(context, Bounds.Size, _animationClock.Elapsed.TotalSeconds);
        }

        internal static void RenderFrame(DrawingContext context, Size size, double elapsedSeconds)
        {
            // A zero or negative size draws nothing.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            using (context.PushClip(new Rect(size)))
            {
                context.DrawRectangle(FoundationBrush, null, new Rect(size));

                var width = size.Width;
                var height = size.Height;
                // At t=0, sin is 0 and cos is 1, so the centre sits at (0.04w, 0.355h). It moves
                // at most ±0.035 of the width and ±0.045 of the height, and one full horizontal
                // cycle takes about 97 seconds.
                var violetX = 0.04 + Math.Sin(elapsedSeconds * 0.065) * 0.035;
                var violetY = 0.31 + Math.Cos(elapsedSeconds * 0.065 * 0.8) * 0.045;
                // The radii are more than half the control's size, so the glow reaches past the
                // edges and the clip trims it.
                context.DrawEllipse(VioletGlow, null, new Point(width * violetX, height * violetY), width * 0.59, height * 0.77);

                var plumX = 0.94 + Math.Cos(elapsedSeconds * 0.048) * 0.025;
                var plumY = 0.80 + Math.Sin(elapsedSeconds * 0.048 * 0.9) * 0.045;
                context.DrawEllipse(PlumGlow, null, new Point(width * plumX, height * plumY), width * 0.56, height * 0.73);

                for (var index = 0; index < DustPoints.Length; index++)
                {
                    var point = DustPoints[index];
                    // The speed cycles through 0.040, 0.048 and 0.056 by index mod 3, so
                    // neighbouring dots drift out of step. For example, index 5 uses 0.056.
                    var phase = elapsedSeconds * (0.040 + index % 3 * 0.008) + point.Phase;
                    // The wobble is a fixed ±9 horizontally and ±12 vertically and does not scale
                    // with the control's size.
                    var center = new Point(
                        width * point.X + Math.Sin(phase) * 9.0,
                        height * point.Y + Math.Cos(phase * 0.8) * 12.0);
                    context.DrawEllipse(DustBrush, null, center, point.Radius, point.Radius);
                }
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _isAttached = true;
            UpdateAnimationState();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // The flag is cleared before UpdateAnimationState, so the timer and clock stop once
            // the control leaves the tree.
            _isAttached = false;
            UpdateAnimationState();
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == IsMotionEnabledProperty)
            {
                UpdateAnimationState();
                // The redraw shows the frame for the current elapsed time, including when motion
                // has just been turned off.
                InvalidateVisual();
            }
        }

        private void UpdateAnimationState()
        {
            // Both conditions must hold, so setting the property while detached leaves the
            // animation stopped until the control is attached.
            if (_isAttached && IsMotionEnabled)
            {
                _animationClock.Start();
                _animationTimer.Start();
                return;
            }

            _animationTimer.Stop();
            _animationClock.Stop();
        }

        private void AnimationTimer_Tick(object? sender, EventArgs e)
        {
            InvalidateVisual();
        }

        private static IBrush CreateGlow(byte alpha, byte red, byte green, byte blue)
        {
            // Each glow fades from full alpha at the centre, to one third alpha at 55% of the
            // radius, to transparent at the edge. For example, alpha 0x22 (34) becomes 11 at the
            // middle stop.
            var brush = new RadialGradientBrush();
            brush.GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(alpha, red, green, blue), 0),
                new GradientStop(Color.FromArgb((byte)(alpha / 3), red, green, blue), 0.55),
                new GradientStop(Color.FromArgb(0, red, green, blue), 1)
            };

            return brush.ToImmutable();
        }

        private readonly record struct DustPoint(double X, double Y, double Radius, double Phase);
    }
}
