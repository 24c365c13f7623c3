/*
 * A custom-drawn check box that keeps its own checked state. The state toggles on a click, on
 * releasing Space, or through the accessibility default action. The control paints a rounded box
 * with an optional tick, a dotted focus ring and one line of label text. Every size is multiplied
 * by the scale factor passed to the constructor, so layout and painting stay in proportion. Every
 * change of state goes through the Checked setter, which repaints, notifies accessibility clients
 * and raises CheckedChanged. Hover, focus and enabled changes only trigger a repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelreTix
{
    internal sealed class FlatCheck : Control
    {
        /// <summary>
        /// OnPaint reads this field directly, but writes go through Checked so that the repaint,
        /// the notification and the event all happen.
        /// </summary>
        private bool _checked;
        /// <summary>
        /// Set by mouse enter and leave. It only changes which fill or border color OnPaint picks.
        /// </summary>
        private bool _hover;

        public FlatCheck(float uiScale)
        {
            UiScale = uiScale;
            // UserPaint with double buffering lets OnPaint draw the whole surface without flicker.
            // StandardClick makes OnClick fire, and Selectable lets the control take focus so it
            // can receive Space.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.StandardClick |
                     ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        public event EventHandler CheckedChanged;

        public float UiScale { get; }

        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Returning early on an unchanged value means assigning the same state neither
                // repaints nor raises CheckedChanged.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private int BoxSize
        {
            // The 18-pixel base box is scaled and rounded; for example, at a scale of 1.5 it
            // becomes 27 pixels.
            get { return (int)Math.Round(18f * UiScale); }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = TextRenderer.MeasureText(Text, Font);
            // The width is the box, plus a scaled 10-pixel gap, plus the text width. The height is
            // the taller of box and text, plus scaled padding. At scale 1 with text measuring
            // 60x15, this gives 18+10+60=88 by max(18,15)+4=22.
            return new Size(BoxSize + (int)(10f * UiScale) + text.Width,
                Math.Max(BoxSize, text.Height) + (int)(4f * UiScale));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Treats Space as an input key so its key events reach this control.
            return keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // The toggle happens on key release rather than key press, and a disabled control
            // ignores the key.
            if (e.KeyCode == Keys.Space && Enabled)
            {
                Checked = !Checked;
                e.Handled = true;
            }
            base.OnKeyUp(e);
        }

        protected override void OnClick(EventArgs e)
        {
            if (Enabled) Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The parent's back color is used both to clear the control and as the text
            // background, so the control blends into its container. When there is no parent, the
            // palette background is used instead.
            Color backdrop = Parent != null ? Parent.BackColor : Palette.Background;
            g.Clear(backdrop);
            Shapes.Smooth(g);

            int box = BoxSize;
            // The box sits one pixel from the left edge, is two pixels smaller than BoxSize so its
            // stroke is not clipped, and is centered vertically. For example, with Height 30 and
            // box 18, the rectangle is 16x16 with its top at y=6.
            RectangleF boxRect = new RectangleF(1f, (Height - box) / 2f, box - 2f, box - 2f);
            float radius = 5f * UiScale;

            using (System.Drawing.Drawing2D.GraphicsPath boxPath = Shapes.RoundedRect(boxRect, radius))
            {
                // When checked, the box is filled with a red shade chosen by the enabled and hover
                // state, and a white tick is drawn inset by 3 scaled pixels. When unchecked, only
                // the outline is drawn, in the muted color while hovered and enabled.
                if (_checked)
                {
                    using (SolidBrush brush = new SolidBrush(
                        Enabled ? (_hover ? Palette.RedHover : Palette.Red) : Palette.RedDisabled))
                    {
                        g.FillPath(brush, boxPath);
                        Shapes.Check(g,
                            RectangleF.Inflate(boxRect, -3f * UiScale, -3f * UiScale),
                            Color.White, 1.8f * UiScale);
                    }
                }
                else
                {
                    using (Pen pen = new Pen(_hover && Enabled ? Palette.Muted : Palette.Faint, 1.5f * UiScale))
                    {
                        g.DrawPath(pen, boxPath);
                    }
                }
            }

            // The dotted ring sits 2.5 scaled pixels outside the box with a larger corner radius.
            // It appears only while the control is focused and Windows reports that focus cues
            // should be shown.
            if (Focused && ShowFocusCues)
            {
                using (Pen pen = new Pen(Palette.Red, 1.2f * UiScale) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                using (System.Drawing.Drawing2D.GraphicsPath ring =
                    Shapes.RoundedRect(RectangleF.Inflate(boxRect, 2.5f * UiScale, 2.5f * UiScale), 7f * UiScale))
                {
                    g.DrawPath(pen, ring);
                }
            }

            // The text starts at the same offset that GetPreferredSize reserves, so a control at
            // its preferred width shows the label without an ellipsis.
            int textLeft = box + (int)(10f * UiScale);
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(textLeft, 0, Width - textLeft, Height),
                Enabled ? Palette.Ink : Palette.Muted, backdrop,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new Accessible(this);
        }

        /// <summary>
        /// Reports the check-button role and adds the Checked state from the owner. The
        /// default-action text follows the current state. DoDefaultAction toggles through Checked,
        /// so it raises the same event as a click.
        /// </summary>
        private sealed class Accessible : ControlAccessibleObject
        {
            private readonly FlatCheck _owner;

            public Accessible(FlatCheck owner) : base(owner)
            {
                _owner = owner;
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.CheckButton; }
            }

            public override AccessibleStates State
            {
                get { return base.State | (_owner.Checked ? AccessibleStates.Checked : 0); }
            }

            public override string DefaultAction
            {
                get { return _owner.Checked ? "İşareti kaldır" : "İşaretle"; }
            }

            public override void DoDefaultAction()
            {
                _owner.Checked = !_owner.Checked;
            }
        }
    }
}
