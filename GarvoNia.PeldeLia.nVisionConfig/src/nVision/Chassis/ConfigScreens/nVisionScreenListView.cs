/*
 * Hosts screen rows in a scrolling flow panel, numbering them in child order and marking the first
 * checked row as home. Add subscribes to each row's events before inserting it. When focus enters
 * a row, that row becomes the only Selected row and the SelectedItem; its arrow events move focus
 * to the neighbouring row, and its check changes are passed on with the row as sender.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens {
  public partial class nVisionScreenListView : UserControl {
    public nVisionScreenListView() {
      InitializeComponent();

      // Removes the placeholder row that InitializeComponent adds, so the list starts empty.
      _panelItems.Controls.Clear();

      // Focus given to the view itself is passed on to the first row.
      this.GotFocus += new EventHandler(nVisionScreenListView_GotFocus);
    }

    [Browsable(false)]
    public List<nVisionScreenListItem> Items {
      get {
        // Builds a new list on each read; any control that is not a row fails the cast and is
        // skipped.
        List<nVisionScreenListItem> list = new List<nVisionScreenListItem>();
        foreach ( Control item in _panelItems.Controls ) {
          try {
            list.Add((nVisionScreenListItem)item);
          } catch ( Exception ) {
          }
        }
        return list;
      }
    }

    public void Add( nVisionScreenListItem item ) {
      item.CheckStateChanged += new EventHandler(item_CheckStateChanged);
      item.SelectedItemChanged += new EventHandler(item_SelectedItemChanged);
      item.ArrowKeyUp += new KeyEventHandler(item_ArrowKeyUp);
      item.ArrowKeyDown += new KeyEventHandler(item_ArrowKeyDown);
      _panelItems.Controls.Add(item);
      // Renumbers at once so the new row shows its position and home state.
      SetScreenNumbers();
    }

    void item_ArrowKeyDown( object sender, KeyEventArgs e ) {
      nVisionScreenListItem i = sender as nVisionScreenListItem;
      // Focus moves only if a next row exists; the key is marked handled even on the last row.
      if ( i.CanMoveDown ) i.FocusDown();
      e.Handled = true;
    }

    void item_ArrowKeyUp( object sender, KeyEventArgs e ) {
      nVisionScreenListItem i = sender as nVisionScreenListItem;
      if ( i.CanMoveUp ) i.FocusUp();
      e.Handled = true;
    }

    /// <summary>
    /// For example, rows [unchecked, checked, checked] get the numbers 1, 2 and 3, and only the
    /// second shows home, since unchecked rows are counted too. A Selected row is scrolled into
    /// view.
    /// </summary>
    public void SetScreenNumbers() {
      bool bFoundHome = false;
      int iNumber = 1;
      for ( int i2 = 0; i2 < _panelItems.Controls.Count; i2++ ) {
        nVisionScreenListItem screenItem = _panelItems.Controls[i2] as nVisionScreenListItem;
        if ( ( screenItem != null ) && ( !bFoundHome ) && ( screenItem.Checked ) ) {
          screenItem.HomeScreen = true;
          bFoundHome = true;
        } else {
          screenItem.HomeScreen = false;
        }

        if ( screenItem != null ) {
          screenItem.Number = iNumber++;

          if ( screenItem.Selected ) {
            ScrollControlIntoView(_panelItems.Controls[i2]);
          }
        }
      }
    }

    [Browsable(true)]
    public event EventHandler SelectedItemChanged;
    void item_SelectedItemChanged( object sender, EventArgs e ) {
      // Clears every row's highlight before setting the sender's, so that only one row stays
      // Selected.
      foreach ( Control item in _panelItems.Controls ) {
        try {
          ( (nVisionScreenListItem)item ).Selected = false;
        } catch ( Exception ) {
        }
      }
      try {
        ( (nVisionScreenListItem)sender ).Selected = true;
        _selectedItem = (nVisionScreenListItem)sender;
      } catch ( Exception ) {
      }

      // Raises the view's event with the row as sender; any exception it throws, including the one
      // when nobody has subscribed, is swallowed.
      try {
        SelectedItemChanged(sender, e);
      } catch ( Exception ) {
      }
    }

    [Browsable(true)]
    public event EventHandler CheckStateChanged;
    void item_CheckStateChanged( object sender, EventArgs e ) {
      // Passes the event on with the original row as sender.
      EventHandler handle = CheckStateChanged;
      if ( handle != null )
        handle(sender, e);
    }

    [Browsable(false)]
    public nVisionScreenListItem SelectedItem {
      get { return _selectedItem; }
    }
    private nVisionScreenListItem _selectedItem = null;

    public void Clear() {
      _panelItems.Controls.Clear();
    }

    public void ScrollControlIntoView( Control activeControl ) {
      _panelItems.ScrollControlIntoView(activeControl);
    }

    public class ItemNotFoundException : Exception {
      public ItemNotFoundException() : base() { }
    }

    private void nVisionScreenListView_GotFocus( object sender, EventArgs e ) {
      // With an empty panel the index throws, and the catch ignores it.
      try { _panelItems.Controls[0].Focus(); } catch { }
    }

    /// <summary>
    /// Each row whose state changes raises CheckStateChanged, which this view passes on; home
    /// markers and numbers are not recomputed here.
    /// </summary>
    public void CheckAllItems() {
      foreach ( Control item in _panelItems.Controls ) {
        try {
          nVisionScreenListItem x = item as nVisionScreenListItem;
          if ( x != null ) x.Checked = true;
        } catch ( Exception ) {
        }
      }
    }
  }
}
