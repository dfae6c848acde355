/*
 * A ToolStrip button that acts as one radio tab in a group. Clicking it checks it and unchecks
 * every other CEToolStripRadioTab on the same owner that has the same TabGroup. Each bounds change
 * rebuilds a rounded tab outline in _path and two gradient brushes built from that path, so
 * OnBoundsChanged has to run before OnPaint can use them. OnPaint draws everything itself: it
 * fills the path according to the checked and hover state, outlines it, and then draws the image
 * and the text. Mouse enter and leave toggle _bHilite and invalidate the item, so the hover fill
 * follows the pointer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace GarvoNia.Common
{
    public class CEToolStripRadioTab : ToolStripButton
    {
        /// <summary>
        /// Fill used for the checked state; it stays null until the first bounds change creates it.
        /// </summary>
        private PathGradientBrush _gradientBrushChecked;
        private PathGradientBrush _gradientBrushHilight;
        /// <summary>
        /// Starts empty and is replaced on every bounds change. It holds an open outline, with the
        /// side facing the strip left undrawn, and OnPaint both fills and strokes it.
        /// </summary>
        private GraphicsPath _path = new GraphicsPath();
        private IContainer components;

        /// <summary>
        /// Tabs affect each other only when their TabGroup values are equal, so all tabs left at
        /// the default -1 form one group.
        /// </summary>
        private int _tabGroup = -1;
        private bool _bHilite;
        /// <summary>
        /// Pixel size of each rounded corner. The Radius setter does not rebuild _path, so a new
        /// value takes effect only at the next bounds change.
        /// </summary>
        private int _radius = 6;

        [Browsable(true)]
        public int TabGroup
        {
            get { return _tabGroup; }
            set { _tabGroup = value; }
        }

        [Browsable(true)]
        public int Radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        public CEToolStripRadioTab()
        {
            InitializeComponent();

            this.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // Checked is set before the loop, and the Equals test inside the loop skips this
            // instance, so it stays checked.
            this.Checked = true;

            // Only items on this tab's own owning strip are visited, so tabs on other strips with
            // the same group number keep their state.
            foreach (ToolStripItem ti in this.Owner.Items)
            {
                if (ti is CEToolStripRadioTab)
                {
                    CEToolStripRadioTab t = (CEToolStripRadioTab)ti;
                    if (t.TabGroup == this.TabGroup)
                    {
                        if (!t.Equals(this))
                        {
                            t.Checked = false;
                        }
                    }
                }
            }
        }

        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();

            // With no owner yet, the layout is treated as horizontal.
            int orientation = this.Owner != null ? (int)this.Owner.Orientation : (int)Orientation.Horizontal;

            _path = new GraphicsPath();

            Rectangle rect = new Rectangle(new Point(0, 0), this.Size);

            // Horizontal tab: the path starts at the bottom left, goes up the left edge, rounds
            // the top-left corner, runs across the top, rounds the top-right corner and comes down
            // the right edge. The bottom stays open. Example with size 60x25, zero padding and
            // radius 6: rect width becomes 59, the left line runs (0,25)→(0,6), the curve passes
            // (1,3) and (3,1) to (6,0), the top runs to (53,0), the next curve ends at (59,6), and
            // the right line runs down to (59,25).
            if (orientation == (int)Orientation.Horizontal)
            {
                // Shrinking the width by one keeps the right edge on the item's last pixel column
                // instead of one pixel past it.
                rect.Width -= 1;

                _path.AddLine(rect.Left + this.Padding.Left, rect.Bottom, rect.Left + this.Padding.Left, rect.Top + this.Padding.Top + _radius);
                Point[] curve = { new Point(rect.Left + this.Padding.Left, rect.Top + this.Padding.Top + _radius), 
                                        new Point(rect.Left + this.Padding.Left + 1, rect.Top + this.Padding.Top + _radius / 2), 
                                        new Point( rect.Left + this.Padding.Left + _radius /2 , rect.Top + this.Padding.Top + 1), 
                                        new Point(rect.Left + this.Padding.Left + _radius, rect.Top + this.Padding.Top) };
                _path.AddCurve(curve);

                _path.AddLine(rect.Left + this.Padding.Left + _radius, rect.Top + this.Padding.Top,
                    rect.Right - this.Padding.Right - _radius, rect.Top + this.Padding.Top);

                Point[] curve2 = { new Point(rect.Right - this.Padding.Right - _radius, rect.Top + this.Padding.Top), 
                                        new Point(rect.Right - this.Padding.Right - _radius / 2, rect.Top + this.Padding.Top + 1), 
                                        new Point( rect.Right - this.Padding.Right - 1 , rect.Top + this.Padding.Top + _radius / 2), 
                                        new Point(rect.Right - this.Padding.Right, rect.Top + this.Padding.Top + _radius) };
                _path.AddCurve(curve2);

                _path.AddLine(rect.Right - this.Padding.Right, rect.Top + this.Padding.Top + _radius,
                    rect.Right - this.Padding.Right, rect.Bottom);
            }
            else
            {
                // Vertical tab: the path runs from the right edge leftward along the bottom,
                // rounds the bottom-left corner, goes up the left edge, rounds the top-left corner
                // and returns along the top to the right edge. The right side stays open. The
                // height is shrunk by one for the same reason as the horizontal width.
                rect.Height -= 1;

                _path.AddLine(rect.Right, rect.Bottom - this.Padding.Bottom, rect.Left + this.Padding.Left + _radius,
                    rect.Bottom - this.Padding.Bottom);
                Point[] curve = { new Point(rect.Left + this.Padding.Left + _radius, rect.Bottom - this.Padding.Bottom), 
                                        new Point(rect.Left + this.Padding.Left + _radius / 2, rect.Bottom - this.Padding.Bottom - 1), 
                                        new Point( rect.Left + this.Padding.Left + 1 , rect.Bottom - this.Padding.Top - _radius / 2), 
                                        new Point(rect.Left + this.Padding.Left, rect.Bottom - this.Padding.Bottom - _radius) };
                _path.AddCurve(curve);
                _path.AddLine(rect.Left + this.Padding.Left, rect.Bottom - this.Padding.Bottom - _radius,
                    rect.Left + this.Padding.Left, rect.Top + this.Padding.Top + _radius);
                Point[] curve2 = { new Point(rect.Left + this.Padding.Left, rect.Top + this.Padding.Top + _radius), 
                                        new Point(rect.Left + this.Padding.Left + 1, rect.Top + this.Padding.Top + _radius / 2), 
                                        new Point(rect.Left + this.Padding.Left + _radius / 2, rect.Top + this.Padding.Top + 1), 
                                        new Point(rect.Left + this.Padding.Left + _radius, rect.Top + this.Padding.Top) };
                _path.AddCurve(curve2);
                _path.AddLine(rect.Left + this.Padding.Left + _radius, rect.Top + this.Padding.Top, rect.Right, rect.Top + this.Padding.Top);
            }

            this.Parent.RectangleToClient(this.Bounds);

            // The hover brush blends from near-white at the item's centre to orange at the path's
            // edge. The centre uses integer halves of the item's width and height.
            _gradientBrushHilight = new PathGradientBrush(_path);
            _gradientBrushHilight.CenterPoint = new PointF((this.Bounds.Width) / 2, (this.Bounds.Height) / 2);
            _gradientBrushHilight.CenterColor = Color.FromArgb(240, 240, 240);
            _gradientBrushHilight.SurroundColors = new Color[] { Color.FromArgb(255, 194, 105) };

            _gradientBrushChecked = new PathGradientBrush(_path);
            // The checked brush is centred on the item's top-left corner, so its blend from
            // near-white to blue is lopsided rather than centred.
            _gradientBrushChecked.CenterPoint = new PointF(0, 0);
            _gradientBrushChecked.CenterColor = Color.FromArgb(240, 240, 240);
            _gradientBrushChecked.SurroundColors = new Color[] { Color.FromArgb(145, 180, 219) };
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _bHilite = true;
            this.Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _bHilite = false;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Pen borderPenChecked = Checked ? new Pen(Color.Black) : new Pen(Color.LightGray);

            Brush brush = new SolidBrush(this.BackColor);

            // base.OnPaint is not called, so this method draws all of the item. Filling with
            // BackColor first clears any earlier hover or checked fill.
            e.Graphics.FillRectangle(brush, e.Graphics.ClipBounds);

            Rectangle rect = new Rectangle(new Point(0, 0), this.Size);

            // X starts past the margin and padding. Y places the image centred vertically; for
            // example, a height of 25 with a 16-pixel image gives 12 - 8 = 4.
            PointF ptOrigin = new PointF(rect.Left + this.Margin.Left + this.Padding.Left, rect.Top + rect.Height / 2 - (this.Image != null ? this.Image.Height : 0) / 2);

            if (Checked)
            {
                // A checked tab shifts its image and text 1 pixel left and 2 pixels down.
                ptOrigin.X -= 1;
                ptOrigin.Y += 2;
            }

            if (Checked)
            {
                e.Graphics.FillPath(_gradientBrushChecked, _path);
            }
            else if (!Checked && _bHilite)
            {
                e.Graphics.FillPath(_gradientBrushHilight, _path);
            }
            else
            {
                e.Graphics.FillPath(brush, _path);
            }

            // The border is drawn after the fill so the fill cannot cover it. It is black when
            // checked and light gray otherwise.
            e.Graphics.DrawPath(borderPenChecked, _path);

            // Leaves a 4-pixel gap inside the outline before the image.
            ptOrigin.X += 4;
            if (this.Image != null)
                e.Graphics.DrawImage(this.Image, (int)ptOrigin.X, (int)ptOrigin.Y, this.Image.Width, this.Image.Height);

            // The text starts after the image width plus Padding.Left again.
            ptOrigin.X = ptOrigin.X + (this.Image != null ? this.Image.Width : 0) + this.Padding.Left;

            SizeF szText = e.Graphics.MeasureString(this.Text, this.Font);

            // Y is the image's top, so adding half the image height and subtracting half the text
            // height centres the text on the image. With no image, this centres the text on the
            // item's middle row.
            ptOrigin.Y += ((this.Image != null ? this.Image.Height : 0) / 2) - szText.Height / 2;
            e.Graphics.DrawString(this.Text, this.Font, new SolidBrush(this.ForeColor), ptOrigin);


        }

        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize)
        {
            Size size = base.GetPreferredSize(constrainingSize);

            int orientation = this.Owner != null ? (int)this.Owner.Orientation : (int)Orientation.Horizontal;

            // Adds room beyond the base size: 4 pixels wider when the owner is horizontal, or 8
            // pixels taller when it is vertical.
            if (orientation == (int)Orientation.Horizontal)
            {
                size.Width += 4;
            }
            else
            {
                size.Height += 8;
            }

            return size;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
