/*
 * A vertical panel that lays out its controls in rows and wraps a control onto a new row when it
 * would run past the panel's width. Callers add controls to the Items list, not to the base
 * StackLayout; the real children of the base are the generated row layouts. Init rebuilds every
 * row from scratch. It runs in the constructor and, while the panel is loaded, on any change to
 * Items and on each width change. The Layout property hands out the current row, and setting
 * wrapNext makes its next access start a new row.
 */
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio {
    public class WrapPanel : StackLayout {
        private ObservableControlList _items;
        private StackLayout _layout;
        private int lastWidth;
        private System.Timers.Timer resizeTimer;
        private bool wrapNext;
        private bool canResize = true;

        /// <summary>
        /// Hides the base Items, so the controls added here are arranged by Init rather than
        /// becoming direct children.
        /// </summary>
        public new ObservableControlList Items {
            get {
                if(_items == null) {
                    _items = new ObservableControlList();
                }
                return _items;
            }
        }

        /// <summary>
        /// When wrapNext is set or no row exists yet, it creates a new horizontal row, appends it
        /// to the panel and clears the flag.
        /// </summary>
        public StackLayout Layout {
            get {
                if(_layout == null || wrapNext) {
                    wrapNext = false;
                    _layout = new StackLayout {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        Spacing = 5
                    };
                    base.Items.Add(_layout);
                }
                return _layout;
            }
        }

        public WrapPanel() {
            Orientation = Orientation.Vertical;
            HorizontalContentAlignment = HorizontalAlignment.Left;
            VerticalContentAlignment = VerticalAlignment.Top;
            Spacing = 5;
            Init();
        }

        /// <summary>
        /// Does nothing while Width is 0. The first Layout access may create a row, which the base
        /// clear then discards, so wrapNext starts a fresh first row. Each control's width comes
        /// from GetWidth, or from control.Width when that returns 0. The row total adds the spacing
        /// after each control. For example, with Width 200, spacing 5 and controls 90 wide, the
        /// totals are 95, then 190, then 285. The third control goes past 200, so it is moved to a
        /// new row, whose total starts again at 95.
        /// </summary>
        public void Init() {
            if(Width == 0) {
                return;
            }
            Layout.Items.Clear();
            base.Items.Clear();
            wrapNext = true;
            int rowWidth = 0;
            foreach(Control control in Items.Controls) {
                // A Divider, or a control with ID "div", gets a row to itself: wrapNext is set
                // both before and after adding it.
                if(control is Divider || control.ID == "div") {
                    control.Detach();
                    wrapNext = true;
                    Layout.Items.Add(control);
                    wrapNext = true;
                    rowWidth = 0;
                } else {
                    control.Detach();
                    int width = PrilatixApplication.PrilatixInstance.GetWidth(control);
                    if(width == 0) {
                        width = control.Width;
                    }
                    Layout.Items.Add(control);
                    rowWidth += width + Layout.Spacing;
                    if(rowWidth > Width) {
                        Layout.Items.RemoveAt(Layout.Items.Count - 1);
                        wrapNext = true;
                        Layout.Items.Add(control);
                        rowWidth = width + Layout.Spacing;
                    }
                }
            }
        }

        /// <summary>
        /// The handlers are attached only while the panel is loaded and removed again in OnUnLoad,
        /// so changes to Items made before loading trigger no rebuild.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            SizeChanged += WrapPanel_SizeChanged;
            Items.OnAdd += ItemChanged;
            Items.OnRemove += ItemChanged;
            Items.OnClear += ItemChanged;
            Items.OnAddRange += ItemChanged;
            base.OnLoad(e);
        }

        protected override void OnUnLoad(EventArgs e) {
            SizeChanged -= WrapPanel_SizeChanged;
            Items.OnAdd -= ItemChanged;
            Items.OnRemove -= ItemChanged;
            Items.OnClear -= ItemChanged;
            Items.OnAddRange -= ItemChanged;
            base.OnUnLoad(e);
        }

        protected void ResizingDone(object sender, System.Timers.ElapsedEventArgs e) {
            resizeTimer.Stop();
            canResize = true;
        }

        private void ItemChanged(object sender, Control e) {
            Init();
        }

        private void ItemChanged(object sender, EventArgs e) {
            Init();
        }

        /// <summary>
        /// Rebuilds only when the width actually changed, so a change of height alone does not
        /// trigger a new layout.
        /// </summary>
        private void WrapPanel_SizeChanged(object sender, EventArgs e) {
            if(lastWidth == Width) {
                return;
            }
            lastWidth = Width;
            Init();
        }

        public class Divider : StackLayout {
        }

        /// <summary>
        /// A control list that raises an event after each change. Assigning Controls directly
        /// replaces the list without raising any event.
        /// </summary>
        public class ObservableControlList {
            private List<Control> _controls;

            public event EventHandler<Control> OnAdd;
            public event EventHandler OnAddRange;
            public event EventHandler OnClear;
            public event EventHandler<Control> OnRemove;

            public List<Control> Controls {
                get {
                    if(_controls == null) {
                        _controls = new List<Control>();
                    }
                    return _controls;
                }
                set { _controls = value; }
            }

            public void Add(Control control) {
                Controls.Add(control);
                OnAdd?.Invoke(this, control);
            }

            public void AddRange(List<Control> range) {
                Controls.AddRange(range);
                OnAddRange?.Invoke(this, new EventArgs());
            }

            public void Clear() {
                Controls.Clear();
                OnClear?.Invoke(this, new EventArgs());
            }

            public void Remove(Control control) {
                Controls.Remove(control);
                OnRemove?.Invoke(this, control);
            }
        }
    }
}
