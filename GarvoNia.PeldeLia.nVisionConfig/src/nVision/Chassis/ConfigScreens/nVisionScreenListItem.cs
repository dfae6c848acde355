/*
 * A selectable list row for one screen, showing an image, a caption, a page number and an optional
 * home marker beside a checkbox, painted as a rounded rectangle whose fill follows the checked and
 * selected state. The constructors build the child controls and then call the colour and size
 * handlers directly, because those events have not fired yet and Paint needs the pens, path and
 * brushes. A click on any part of the row moves focus to the checkbox, or to a zero-size button
 * when the checkbox is disabled, and gaining focus raises SelectedItemChanged so an owning list
 * can set Selected. Releases of the Up and Down keys are re-raised as ArrowKeyUp and ArrowKeyDown,
 * and the Move and Focus methods work on the row's index in its parent's Controls collection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens
{
    public partial class nVisionScreenListItem : UserControl
    {
        #region Private Data
        /// <summary>
        /// Thin border used when the row is not selected; a new pen is made on every system colour
        /// change.
        /// </summary>
        private Pen _penBorder;
        /// <summary>
        /// Border 3 pixels wide in the control text colour, drawn when Selected is true.
        /// </summary>
        private Pen _penBorderSelected;
        /// <summary>
        /// Rounded outline, rebuilt on every size change; Paint both fills and strokes it, so it
        /// must be built before the first paint.
        /// </summary>
        private GraphicsPath _borderPath = new GraphicsPath();
        /// <summary>
        /// Corner radius in pixels; _kWidth is the bounding square of each quarter arc, here 8
        /// pixels.
        /// </summary>
        private const int _kArcRadius = 4;
        private const int _kWidth = 2 * _kArcRadius;
        /// <summary>
        /// Each brush spans the client rectangle as it was at the last size change, so the brushes
        /// are recreated together with the path.
        /// </summary>
        private System.Drawing.Brush _gradientBrushChecked;
        private System.Drawing.Brush _gradientBrushUnchecked;
        private System.Drawing.Brush _gradientBrushFocus;
        /// <summary>
        /// Lock flags: while either one is set, the checkbox is disabled and its state is forced.
        /// </summary>
        private bool _bAlwaysChecked;
        private bool _bAlwaysUnChecked;
        /// <summary>
        /// Identifies the screen this row stands for; it is stored only and never shown.
        /// </summary>
        private GarvoNia.Chassis.ChassisnVision.ScreenID _id;
        /// <summary>
        /// Highlight flag set by the owner; when it is true, Paint adds the focus fill and the
        /// thick border.
        /// </summary>
        private bool _selected;
        [Browsable(true), Bindable(false)]
        private int _number = 1;
        #endregion

        /// <summary>
        /// Parameterless form, which the list view's designer code calls; it leaves the row
        /// unchecked with both lock flags cleared.
        /// </summary>
        public nVisionScreenListItem()
        {
            InitializeComponent();
            // The handlers are called by hand so that the pens, path and brushes exist before the
            // control is first painted.
            nVisionScreenListItem_SystemColorsChanged(this, new EventArgs());
            nVisionScreenListItem_SizeChanged(this, new EventArgs());

            // The row itself is not a tab stop; keyboard focus rests on the checkbox or on
            // _btnFocus.
            this.TabStop = false;
            // Both focus targets send their key releases to the same handler, so the arrow keys
            // work whether or not the checkbox is enabled.
            _ckCheck.KeyUp += new KeyEventHandler(_ckCheck_KeyUp);
            _btnFocus.KeyUp += new KeyEventHandler(_ckCheck_KeyUp);

            _bAlwaysChecked = false;
            _bAlwaysUnChecked = false;
            this.Checked = false;
        }

        /// <summary>
        /// Builds a complete row in which bEnabledScreenID gives the initial check state; unlike
        /// the other constructor, it also removes the checkbox from the tab order.
        /// </summary>
        public nVisionScreenListItem( GarvoNia.Chassis.ChassisnVision.ScreenID id, string text, Image image, bool bEnabledScreenID )
        {
            InitializeComponent();
            nVisionScreenListItem_SystemColorsChanged(this, new EventArgs());
            nVisionScreenListItem_SizeChanged(this, new EventArgs());

            this.TabStop = false;
            _ckCheck.TabStop = false;

            this.ScreenID = id;
            this.Text = text;
            this.Image = image;
            if( bEnabledScreenID ) {
                this.Checked = true;
            } else {
                this.Checked = false;
            }
            _ckCheck.KeyUp += new KeyEventHandler(_ckCheck_KeyUp);
            _btnFocus.KeyUp += new KeyEventHandler(_ckCheck_KeyUp);
        }

        // arrow key events
        private void _ckChecked_ArrowKeyUp(object sender, KeyEventArgs e)
        {
            // Repaints first, then re-raises the event with this row as sender so that listeners
            // can find its position in the parent.
            Invalidate();
            if( ArrowKeyUp != null ) {
                KeyEventHandler handler = ArrowKeyUp;
                if( handler != null ) handler(this, e);
            }
        }
        [Browsable(true), Bindable(false)]
        public event KeyEventHandler ArrowKeyUp;

        private void _ckChecked_ArrowKeyDown(object sender, KeyEventArgs e)
        {
            Invalidate();
            if( ArrowKeyDown != null ) {
                KeyEventHandler handler = ArrowKeyDown;
                if( handler != null ) handler(this, e);
            }
        }
        [Browsable(true), Bindable(false)]
        public event KeyEventHandler ArrowKeyDown;

        /// <summary>
        /// Up and Down become the row's arrow events and are marked handled. Space toggles the
        /// checkbox only when the checkbox is enabled and the key came from some other control,
        /// since the checkbox handles Space on its own. Any other key is left unhandled.
        /// </summary>
        private void _ckCheck_KeyUp(object sender, KeyEventArgs e)
        {
            if( e.KeyCode == Keys.Up ) {
                _ckChecked_ArrowKeyUp(sender, e);
                e.Handled = true;
            } else if( e.KeyCode == Keys.Down ) {
                _ckChecked_ArrowKeyDown(sender, e);
                e.Handled = true;
            } else if( e.KeyCode == Keys.Space ) {
                if( _ckCheck.Enabled && sender != _ckCheck ) {
                    _ckCheck.Checked = !_ckCheck.Checked;
                    e.Handled = true;
                }
            } else {
                e.Handled = false;
            }
        }

        private void nVisionScreenListItem_Load(object sender, EventArgs e)
        {
        }

        // Public Properties
        [Browsable(false), Bindable(false)]
        public GarvoNia.Chassis.ChassisnVision.ScreenID ScreenID {
            get { return _id; }
            set {
                _id = value;
            }
        }

        [Browsable(true), Bindable(false)]
        public override string Text {
            // The label holds the text, so the base Text storage is not used.
            get { return _lblText.Text; }
            set {
                _lblText.Text = value;
            }
        }

        [Browsable(true), Bindable(false)]
        public Image Image {
            // The image is shown as the picture box's background, placed according to ImageLayout.
            get { return _pbImage.BackgroundImage; }
            set {
                _pbImage.BackgroundImage = value;
            }
        }

        [Browsable(true), Bindable(false)]
        public System.Windows.Forms.ImageLayout ImageLayout {
            get { return _pbImage.BackgroundImageLayout; }
            set {
                _pbImage.BackgroundImageLayout = value;
            }
        }

        [Browsable(true), Bindable(false)]
        public bool Checked {
            get { return _ckCheck.Checked; }
            set {
                _ckCheck.Checked = value;
                // The page label's enabled state is set here as well as in the check-state
                // handler, because the checkbox raises CheckStateChanged only when its value
                // actually changes.
                _lblPageNumber.Enabled = value;
            }
        }

        /// <summary>
        /// Setting this to true forces the row checked and disables the checkbox; setting it to
        /// false unchecks the row and enables the checkbox.
        /// </summary>
        [Browsable(true), Bindable(false)]
        public bool AlwaysChecked {
            get { return _bAlwaysChecked; }
            set {
                _bAlwaysChecked = value;
                Checked = value;
                _ckCheck.Enabled = !value;
            }
        }

        /// <summary>
        /// This is the inverse of AlwaysChecked: true forces the row unchecked and disables the
        /// checkbox, while false enables the checkbox and checks the row. Whichever of
        /// AlwaysChecked, AlwaysUnChecked and Checked is assigned last therefore decides the state.
        /// </summary>
        [Browsable(true), Bindable(false)]
        public bool AlwaysUnChecked
        {
            get { return _bAlwaysUnChecked; }
            set
            {
                _bAlwaysUnChecked = value;
                Checked = !value;
                _ckCheck.Enabled = !value;
            }
        }

        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
                // Every assignment shows the page label; for example, Number = 3 displays "3".
                _lblPageNumber.Text = _number.ToString();
                _lblPageNumber.Visible = true;
            }
        }

        [Browsable(true), Bindable(false)]
        public bool HomeScreen
        {
            // The home marker is nothing more than the visibility of the home picture box.
            get { return _pbHome.Visible; }
            set { _pbHome.Visible = value; }
        }

        private void _ckChecked_CheckStateChanged(object sender, EventArgs e)
        {
            Invalidate();
            // The page label is greyed out while the row is unchecked; the event is then re-raised
            // with this row as sender.
            _lblPageNumber.Enabled = this.Checked;
            if( CheckStateChanged != null ) {
                EventHandler handler = CheckStateChanged;
                if( handler != null ) handler(this, e);
            }
        }

        [Browsable(true), Bindable(false)]
        public event EventHandler CheckStateChanged;

        /// <summary>
        /// The fills are opaque, so when the row is selected the orange focus gradient covers the
        /// check-state fill. The border is drawn last so it sits on top of both.
        /// </summary>
        private void nVisionScreenListItem_Paint(object sender, PaintEventArgs e)
        {
            // draw square rows with rounded corners
            if( _ckCheck.Checked ) {
                e.Graphics.FillPath(_gradientBrushChecked, _borderPath);
            } else {
                e.Graphics.FillPath(_gradientBrushUnchecked, _borderPath);
            }

            if( _selected ) {
                e.Graphics.FillPath(_gradientBrushFocus, _borderPath);
            }

            if( _selected ) {
                e.Graphics.DrawPath(_penBorderSelected, _borderPath);
            } else {
                e.Graphics.DrawPath(_penBorder, _borderPath);
            }
        }

        private void nVisionScreenListItem_SystemColorsChanged(object sender, EventArgs e)
        {
            // The pens are rebuilt from the current system colours; both constructors call this
            // method as well.
            _penBorder = new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark);

            _penBorderSelected = new System.Drawing.Pen(System.Drawing.SystemColors.ControlText,3);

        }

        /// <summary>
        /// Rebuilds the outline clockwise: top-left arc, top edge, top-right arc, right edge,
        /// bottom-right arc, bottom-left arc, left edge. With the designer size of 327 by 100, the
        /// right arcs start at x = 327 - 8 - 1 = 318 and the bottom arcs at y = 91, which keeps the
        /// outline inside the last pixel column and row.
        /// </summary>
        private void nVisionScreenListItem_SizeChanged(object sender, EventArgs e)
        {
            Point[] leftTopPoints = new Point[2];
            Point[] rightTopPoints = new Point[2];
            Point[] leftBottomPoints = new Point[2];
            Point[] rightBottomPoints = new Point[2];

            // Whatever their names, leftTopPoints holds the top edge, leftBottomPoints the bottom
            // edge, rightTopPoints the left edge and rightBottomPoints the right edge.
            leftTopPoints[0] = new Point(this.ClientRectangle.Left + _kArcRadius, this.ClientRectangle.Top);
            leftTopPoints[1] = new Point(this.ClientRectangle.Right - _kArcRadius - 1, this.ClientRectangle.Top);

            leftBottomPoints[0] = new Point(this.ClientRectangle.Left + _kArcRadius, this.ClientRectangle.Bottom - 1);
            leftBottomPoints[1] = new Point(this.ClientRectangle.Right - _kArcRadius - 1, this.ClientRectangle.Bottom - 1);

            rightTopPoints[0] = new Point(this.ClientRectangle.Left, this.ClientRectangle.Top + _kArcRadius);
            rightTopPoints[1] = new Point(this.ClientRectangle.Left, this.ClientRectangle.Bottom - _kArcRadius - 1);

            rightBottomPoints[0] = new Point(this.ClientRectangle.Right - 1, this.ClientRectangle.Top + _kArcRadius);
            rightBottomPoints[1] = new Point(this.ClientRectangle.Right - 1, this.ClientRectangle.Bottom - _kArcRadius - 1);

            // Reset clears the previous outline so that repeated size changes do not keep adding
            // figures to it.
            _borderPath.Reset();
            _borderPath.AddArc(0, 0, _kWidth, _kWidth, 180, 90); // start at left, going clock wise
            _borderPath.AddLine(leftTopPoints[0], leftTopPoints[1]);

            _borderPath.AddArc(this.ClientRectangle.Right - _kWidth - 1, this.ClientRectangle.Top, _kWidth, _kWidth, 270, 90);
            _borderPath.AddLine(rightBottomPoints[0], rightBottomPoints[1]);

            _borderPath.AddArc(this.ClientRectangle.Right - _kWidth - 1, this.ClientRectangle.Bottom - _kWidth - 1, _kWidth, _kWidth, 0, 90);
            _borderPath.AddLine(leftBottomPoints[0], leftBottomPoints[0]);

            _borderPath.AddArc(0, this.ClientRectangle.Bottom - _kWidth - 1, _kWidth, _kWidth, 90, 90);
            _borderPath.AddLine(rightTopPoints[0], rightTopPoints[1]);

            // At an angle of 80 degrees the gradients run nearly top to bottom across the current
            // client rectangle: light grey to blue when checked, system control colours when
            // unchecked, and light grey to orange for focus.
            _gradientBrushChecked = new LinearGradientBrush(this.ClientRectangle, Color.FromArgb(240, 240, 240), Color.FromArgb(145, 180, 219), 80);

            _gradientBrushUnchecked = new LinearGradientBrush(this.ClientRectangle, SystemColors.ControlLight, SystemColors.Control, 80);

            _gradientBrushFocus = new LinearGradientBrush(this.ClientRectangle, Color.FromArgb(240, 240, 240), Color.FromArgb(255, 194, 105), 80);
        }

        /// <summary>
        /// Focus goes to the checkbox when it is enabled and otherwise to the zero-size _btnFocus,
        /// so a locked row can still take focus and receive key events.
        /// </summary>
        private void _lblText_Click(object sender, EventArgs e)
        {
            if( _ckCheck.Enabled ) {
                _ckCheck.Focus();
            } else {
                _btnFocus.Focus();
            }
        }

        private void _lblText_DoubleClick(object sender, EventArgs e)
        {
            _lblText_Click(sender, e);
        }

        /// <summary>
        /// Clicks on the image and on the row background run through the double-click handler and
        /// end in the same focus logic.
        /// </summary>
        private void _pbImage_Click(object sender, EventArgs e)
        {
            _lblText_DoubleClick(sender, e);
        }

        private void nVisionScreenListItem_Click(object sender, EventArgs e)
        {
            _lblText_DoubleClick(sender, e);
        }

        public event EventHandler SelectedItemChanged;

        /// <summary>
        /// When focus enters, the row repaints, moves focus onto a child and announces itself so
        /// that the owner can update Selected.
        /// </summary>
        private void nVisionScreenListItem_Enter(object sender, EventArgs e)
        {
            this.Invalidate();
            _lblText_Click(sender, e);
            EventHandler handler = SelectedItemChanged;
            if( handler != null ) handler(this, e);
        }

        private void nVisionScreenListItem_Leave(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        [Browsable(false)]
        public bool Selected
        {
            get { return _selected; }
            set {
                // The row repaints only when the value actually changes.
                if( _selected != value ) Invalidate();
                _selected = value;
            }
        }

        private void nVisionScreenListItem_ChangeUICues(object sender, UICuesEventArgs e)
        {
            // Repaints when the focus cues change.
            if( e.ChangeFocus ) Invalidate();
        }

        public bool CanMoveUp
        {
            get
            {
                // Requires a parent; the result is true unless the row is first in the parent's
                // Controls.
                return (this.Parent.Controls.IndexOf(this) > 0);
            }
        }

        /// <summary>
        /// Moves the row one place earlier in the parent's child order, which a FlowLayoutPanel
        /// uses for layout; page numbers are not changed here. Call it only when CanMoveUp is true.
        /// </summary>
        public void MoveUp()
        {
            int index = this.Parent.Controls.IndexOf(this);
            this.Parent.Controls.SetChildIndex(this, index - 1);
        }

        public bool CanMoveDown
        {
            get
            {
                return (this.Parent.Controls.IndexOf(this) < this.Parent.Controls.Count - 1);
            }
        }
        public void MoveDown()
        {
            int index = this.Parent.Controls.IndexOf(this);
            this.Parent.Controls.SetChildIndex(this, index + 1);
        }

        /// <summary>
        /// Focuses the next sibling, whose Enter then moves the selection; index + 1 must be within
        /// Controls, which the list view checks through CanMoveDown first.
        /// </summary>
        public void FocusDown()
        {
            int index = this.Parent.Controls.IndexOf(this);
            this.Parent.Controls[index + 1].Focus();
        }

        public void FocusUp()
        {
            int index = this.Parent.Controls.IndexOf(this);
            this.Parent.Controls[index - 1].Focus();
        }
    }
}
