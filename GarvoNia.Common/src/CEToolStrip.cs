/*
 * A ToolStrip that fills the area being repainted with its own BackColor in place of the default
 * background. When the strip is vertical, OnPaint also draws a two-pixel edge down the right side,
 * first a light gray line and then a white one.
 */
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace GarvoNia.Common
{
    public class CEToolStrip : ToolStrip
    {
        private IContainer components;

        public CEToolStrip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// base.OnPaintBackground is not called, so this fill is the only background drawn. Using
        /// Graphics.ClipBounds limits it to the region being repainted rather than the whole
        /// control.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Brush brush = new SolidBrush(this.BackColor);

            e.Graphics.FillRectangle(brush, e.Graphics.ClipBounds);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (this.Orientation == Orientation.Vertical)
            {
                // With a Width of 100, the gray line runs down x=98 and the white line down x=99,
                // which is the last visible column.
                e.Graphics.DrawLine(new Pen(Color.LightGray), new Point(this.Size.Width - 2, 0), new Point(this.Size.Width - 2, this.Size.Height));
                e.Graphics.DrawLine(new Pen(Color.White), new Point(this.Size.Width - 1, 0), new Point(this.Size.Width - 1, this.Size.Height));
            }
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
