/*
 * A progress bar that animates toward a target between 0 and 100. Setting Value clamps and stores
 * the target, then starts a 15 ms timer whose ticks ease the drawn value toward it. Painting draws
 * a pill-shaped track and a gradient bar sized from the eased value, not the target. Reset stops
 * the animation and drops both values to zero.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelreTix
{
    internal sealed class FlatProgress : Control
    {
        /// <summary>
        /// _shown is the animated value that gets drawn; _target is what Value returns.
        /// </summary>
        private float _shown;
        private int _target;
        private readonly Timer _timer = new Timer { Interval = 15 };

        public FlatProgress()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.ProgressBar;
            _timer.Tick += delegate
            {
                // Each tick closes 18% of the remaining gap, so going from 0 to 100 passes 18,
                // then 32.76, and so on. Once the gap is under 0.25, the value snaps to the target
                // and the timer stops.
                _shown += (_target - _shown) * 0.18f;
                if (Math.Abs(_target - _shown) < 0.25f)
                {
                    _shown = _target;
                    _timer.Stop();
                }
                Invalidate();
            };
        }

        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int Value
        {
            get { return _target; }
            set
            {
                // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0. A clamped
                // value equal to the current target returns without restarting the timer.
                int clamped = Math.Max(0, Math.Min(100, value));
                if (clamped == _target) return;
                _target = clamped;
                AccessibleDescription = string.Format("%{0}", clamped);
                _timer.Start();
            }
        }

        public void Reset()
        {
            // Unlike setting Value to 0, Reset skips the animation and does not update
            // AccessibleDescription.
            _timer.Stop();
            _target = 0;
            _shown = 0f;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Background);
            Shapes.Smooth(g);

            RectangleF track = new RectangleF(0f, 0f, Width - 1f, Height - 1f);
            // A radius of half the height turns both ends of the track into semicircles.
            float radius = track.Height / 2f;
            using (GraphicsPath trackPath = Shapes.RoundedRect(track, radius))
            using (SolidBrush trackBrush = new SolidBrush(Palette.Track))
            {
                g.FillPath(trackBrush, trackPath);
            }

            if (_shown <= 0.01f) return;

            // En az dairesel genişlik; ilerlemeyle bar büyür.
            float fill = Math.Max(track.Height, track.Width * _shown / 100f);
            // The bar is never narrower than the track height, so it stays a full circle near the
            // start. For example, with a 200x8 track at 2%, the width is max(8, 4)=8. The gradient
            // spans the whole track rather than just the bar.
            using (GraphicsPath barPath = Shapes.RoundedRect(
                       new RectangleF(track.X, track.Y, fill, track.Height), radius))
            using (LinearGradientBrush gradient = new LinearGradientBrush(track,
                       Palette.Red, Palette.RedHover, LinearGradientMode.Horizontal))
            {
                g.FillPath(gradient, barPath);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on explicit disposal, not from a finalizer.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
