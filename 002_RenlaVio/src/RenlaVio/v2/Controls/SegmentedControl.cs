/*
 * Turns a set of ToggleButtons into a single-choice segmented bar. The buttons are laid out in one
 * row with left, center and right styles. While the control is loaded, their CheckedChanged
 * handler unchecks the other buttons, records the index and raises SelectedIndexChanged. It also
 * re-checks the selected button if it is unchecked. SelectedSegment starts at -1, meaning nothing
 * is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    public class SegmentedControl : DynamicLayout
    {
        /// <summary>
        /// Set while the handler unchecks the other buttons, so that their own CheckedChanged
        /// events return immediately instead of re-entering.
        /// </summary>
        private bool ignore;
        private List<ToggleButton> segments;
        public event EventHandler<int> SelectedIndexChanged;

        public int SelectedSegment
        {
            get { return _selectedSegment; }
            // SelectionChanged only checks the button. While the control is loaded, the
            // CheckedChanged handler then unchecks the others and raises the event before the
            // field is assigned here.
            set
            {
                if (SelectionChanged(value))
                {
                    _selectedSegment = value;
                }
            }
        }

        private int _selectedSegment = -1;

        public SegmentedControl(ToggleButton[] segments)
        {
            // The list is copied, but the button instances are shared with the caller.
            this.segments = segments.ToList();

            InitLayout();
        }

        public void InitLayout()
        {
            BeginVertical();
            BeginHorizontal();            
            // buttons

            for (var i = 0; i < segments.Count; i++)
            {
                var control = segments[i];
               
                // With one button it gets only the left style. With three, the styles are left,
                // center and right.
                if (i == 0)
                {
                    control.Style = "SegmentedButtonLeft";
                }
                else if (i == (segments.Count - 1))
                {
                    control.Style = "SegmentedButtonRight";
                }
                else
                {
                    control.Style = "SegmentedButtonCenter";
                }

                Add(control, true, true);
            }

            EndHorizontal();
            EndVertical();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            foreach (var item in segments)
            {
                // Handlers are attached only while the control is loaded and removed again in
                // OnUnLoad, so changes made before loading raise no events.
                item.CheckedChanged += Item_CheckedChanged;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            foreach (var item in segments)
            {
                item.CheckedChanged -= Item_CheckedChanged;
            }

            base.OnUnLoad(e);
        }

        private void Item_CheckedChanged(object sender, EventArgs e)
        {
            if (ignore)
            {
                return;
            }

            if (sender is ToggleButton item)
            {
                // Gives -1 if the sender is not one of the segments, and then no index is
                // recorded.
                var indx = segments.IndexOf(item);
                if(item.Checked == true)
                {
                    ignore = true;
                    foreach (var other in segments)
                    {
                        if (item != other)
                        {
                            other.Checked = false;
                        }
                    }

                    // A button that is not in the list still clears the others but changes no
                    // selection.
                    if (indx >= 0)
                    {
                        _selectedSegment = indx;
                        SelectedIndexChanged?.Invoke(this, indx);
                    }
                    ignore = false;
                }else
                {
                    // Unchecking the currently selected button checks it again, so the selection
                    // cannot be cleared by clicking it.
                    if(indx == SelectedSegment)
                    {
                        item.Checked = true;
                    }
                }

                

            }
        }

        /// <summary>
        /// Returns true only if the value differs from the current one, lies within the segments
        /// and its button was not already checked. Example with three segments and 0 selected: 5
        /// returns false, while 1 checks button 1 and returns true.
        /// </summary>
        bool SelectionChanged(int newValue)
        {
            if (newValue == SelectedSegment)
            {
                return false;
            }
            if (newValue < 0 || newValue >= segments.Count)
            {
                return false;
            }

            var item = segments[newValue];
            if (!item.Checked)
            {
                item.Checked = true;
                return true;
            }
            return false;
        }
    }
}
