/*
 * A grid cell that shows the navigation items returned by the column's NavigationItems delegate
 * for the current row value as an underlined, clickable label. Setting Value fetches the items,
 * rebuilds the label text, tooltip and cursor on the UI thread when something visible may have
 * changed, and then picks a bold or regular font from the first item's "read" field. A primary
 * click navigates straight to a single item or opens a menu listing every item. SetPopupExtras
 * reads the same first-item fields to decide whether the popup offers to mark a discussion as
 * read. The items are fetched again by invoking the delegate at each of these points, so none of
 * them caches a list.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio.Cells.Grid.Views
{

    public class CellNavigationView : CellRootView
    {
        /// <summary>
        /// The setter ignores the assigned value and always passes true to the base, so assigning
        /// false leaves the view enabled.
        /// </summary>
        public override bool Enabled { get => base.Enabled; set => base.Enabled = true; }

        public override IListItem Value {
            get
            {
                return _value;
            }
            set
            {
                var changed = false;
                // Keys are compared rather than objects, and the comparison is null-safe: two
                // different row objects with the same key skip ResetProperties, while going from
                // null to a keyed value counts as a change.
                if (_value?.Key != value?.Key)
                {
                    ResetProperties();
                    changed = true;
                }
                _value = value;
                var items = PrilatixColumn.NavigationItems?.Invoke(Value);
                // The first item's value is used only to detect change; with no items it becomes
                // an empty string.
                var text = items?.Count > 0 ? items[0].value : "";
                // The label is rebuilt only when the key changed, the item count differs from the
                // last rebuild, or the label no longer shows the first item's value.
                if (changed || items?.Count != lastCount || Label.Text != text)
                {
                    Application.Instance.Invoke(() =>
                    {
                        // lastCount is written inside the UI callback, so it tracks what was
                        // actually rendered; a null list records 0.
                        lastCount = items?.Count ?? 0;
                        if (items != null && items.Count == 1)
                        {
                            Label.Text = items[0].value;
                            Label.ToolTip = null;
                            Label.Cursor = Cursors.Pointer;
                        }
                        else if (items != null && items.Count > 1)
                        {
                            // For example, three items in a column titled Orders show "(3)
                            // Orders", and the tooltip lists the three values one per line.
                            Label.Text = "(" + items.Count + ") " + PrilatixColumn.Title;
                            Label.ToolTip = string.Join("\n", items.Select(arg => arg.value));
                            Label.Cursor = Cursors.Pointer;
                        }
                        else
                        {
                            Label.Text = null;
                            Label.ToolTip = null;
                            Label.Cursor = Cursors.Default;
                        }

                        SetStyle();

                        // Only a string under "tooltip" is applied, and it goes to the view's own
                        // ToolTip rather than to the label's.
                        if (items?.Count > 0 && (Dictionary<object, object>)items[0].customFields != null && ((Dictionary<object, object>)items[0].customFields).TryGetValue("tooltip", out object v2))
                        {
                            if (v2 is string s)
                                ToolTip = s;
                        }


                        Enabled = true;
                    });
                }

                // This runs on every assignment, whatever the change check decided. The bold font
                // is used only when "read" is the boolean false; a missing or true value keeps the
                // regular underline font.
                Application.Instance.Invoke(() =>
                {
                    if (items?.Count > 0 && (Dictionary<object, object>)items[0].customFields != null && ((Dictionary<object, object>)items[0].customFields).TryGetValue("read", out object v) && v is bool b && !b)
                    {
                        Label.Font = FormHelper.DefaultUnderlineFontBold;
                    }
                    else
                    {
                        if (Label.Font != FormHelper.DefaultUnderlineFont)
                            Label.Font = FormHelper.DefaultUnderlineFont;
                    }
                });

                
            }
        }

        protected override void SetPopupExtras()
        {
            var items = PrilatixColumn.NavigationItems?.Invoke(Value);
            if (items?.Count > 0 && (Dictionary<object, object>)items[0].customFields != null && ((Dictionary<object, object>)items[0].customFields).TryGetValue("read", out object v) && v is bool b)
            {
                if (b == false)
                {
                    // Without an int "req_id" the button stays hidden, even for an unread item.
                    if (((Dictionary<object, object>)items[0].customFields).TryGetValue("req_id", out object v2) && v2 is int result)
                    {
                        var reqId = result;
                        popup.MarkDiscusssionVisible = true;
                        // The repository lookup runs only when the action is invoked, using the id
                        // captured here.
                        popup.MarkDiscussionAction = () => DiscussionManager.MarkDiscussionAsRead(PrilatixRepository.GetItem<Request>(reqId));
                    }
                    else
                    {
                        popup.MarkDiscusssionVisible = false;
                        popup.MarkDiscussionAction = null;
                    }
                }
                else
                {
                    popup.MarkDiscusssionVisible = false;
                    popup.MarkDiscussionAction = null;
                }
            }
            else
            {
                popup.MarkDiscusssionVisible = false;
                popup.MarkDiscussionAction = null;
            }
        }

        protected override Color DefaultForeground => PrilatixColors.TableHighlightedText;

        /// <summary>
        /// Item count from the last label rebuild, compared in the Value setter.
        /// </summary>
        private int lastCount;

        public CellNavigationView(int customHeight) : base(customHeight)
        {
        
        }
        /// <summary>
        /// This is the starting font; the Value setter may later swap it for the bold variant.
        /// </summary>
        protected override void Initialize(int customHeight)
        {
            base.Initialize(customHeight);
            Label.Font = FormHelper.DefaultUnderlineFont;
            Enabled = true;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached on load and detached on unload, so a view that is loaded several times
            // holds one subscription at a time.
            Label.MouseUp += Label_MouseUp;
        }
        protected override void OnUnLoad(EventArgs e)
        {
            Label.MouseUp -= Label_MouseUp;
            base.OnUnLoad(e);
        }
        protected override void SetView()
        {

        }
        private void Label_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Buttons == MouseButtons.Primary)
            {
                // The items are fetched again at click time, so the choice uses the current list
                // rather than the one last rendered.
                var items = PrilatixColumn.NavigationItems?.Invoke(Value);
                if (items != null && items.Count == 1)
                {
                    PrilatixColumn.NavigationAction?.Invoke(items[0].id);
                }
                else if (items != null && items.Count > 1)
                {
                    ContextMenu menu = new ContextMenu();
                    foreach (var item in items)
                    {
                        // Each command captures its own loop item, so every entry navigates to its
                        // own id.
                        Command myMenuButton = new Command((se2, e2) =>
                        {
                            PrilatixColumn.NavigationAction?.Invoke(item.id);
                        })
                        { MenuText = item.value };
                        // Inserting each command at index 0 reverses the order: items A, B, C
                        // appear as C, B, A.
                        menu.Items.Add(myMenuButton, 0);
                    }
                    // The menu opens at the cell's left edge, just below its bottom.
                    menu.Show(this, new PointF(0, Height));
                }
            }
        }
    }
}
