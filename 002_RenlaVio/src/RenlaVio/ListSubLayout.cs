/*
 * Shows a list of records inside a detail tab, with an optional header row holding an add button.
 * A double click passes the selected key to itemClick, the add button passes "-1", and a right
 * click passes the id to rightClick. Refresh moves UpdateList onto the UI thread. On its first
 * call UpdateList lays out the content. After that it rebuilds the rows only when the list's JSON
 * differs from the previous pass.
 */
using Prilatix;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class ListSubLayout<T> : DetailSubLayout where T : class, Prilatix.IDatabaseObject, Prilatix.IOfflineObject, Eto.Forms.IListItem, new()
    {
        private Button _addButton;
        /// <summary>
        /// hash and prevHash start as different strings, so the first comparison sees a change and
        /// fills the rows.
        /// </summary>
        private string hash = "hash";
        private CdeskListBox _layout;
        private CellStyle cellStyle;
        private ColumnsConfig columnsConfig;
        private Action<string> itemClick;
        private Action<int> rightClick;
        private string prevHash = "prevHash";

        public bool AddButtonSupported { get; set; }
        public Button AltButton { get; set; }

        /// <summary>
        /// Built once, so the double-click and right-click handlers are attached only once.
        /// Exceptions from itemClick are logged and not rethrown.
        /// </summary>
        public override Control Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new CdeskListBox
                    {
                        Style = "unified",
                        BackgroundColor = ColorHelper.White
                    };

                    if (columnsConfig != null) _layout.ColumnsConfig = columnsConfig;

                    _layout.MouseDoubleClick += (sender, e) =>
                    {
                        try
                        {
                            if (itemClick != null) itemClick(_layout.SelectedKey);
                        }
                        catch (Exception ex)
                        {
                            PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
                        }
                    };
                    _layout.OnRightClick += RightClick;
                }

                return _layout;
            }
        }

        /// <summary>
        /// Replacing this list has no effect on screen until Refresh runs.
        /// </summary>
        public List<T>               List { get; set; }
        /// <summary>
        /// "-1" is the key that callers treat as "create a new item".
        /// </summary>
        private Button AddButton
        {
            get
            {
                if (_addButton == null)
                    _addButton = new Button(
                        (sender, e) =>
                        {
                            if (itemClick != null) itemClick("-1");
                        })
                    {
                        Text = "+ " + Language.Translate("cdesk_default_add"),
                        BackgroundColor = ColorHelper.CdeskOrange,
                        TextColor = ColorHelper.White,
                        ImagePosition = ButtonImagePosition.Right,
                        Style = "orange",
                        Font = FormHelper.SansProRegular
                    };

                return _addButton;
            }
        }

        public ListSubLayout(List<T> list, string title, Action<string> itemClick, Action<int> rightClick,
            CellStyle cellStyle = CellStyle.Default, ColumnsConfig columnsConfig = null)
            : base(title)
        {
            List            = list;
            this.cellStyle  = cellStyle;
            this.itemClick  = itemClick;
            this.rightClick = rightClick;
            this.columnsConfig = columnsConfig;
        }

        /// <summary>
        /// Returns " (n)", for example " (3)" for three items. A null List makes Count throw, and
        /// that gives "".
        /// </summary>
        public override string GetCount()
        {
            try
            {
                return " (" + List.Count().ToString() + ")";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Clears and rebuilds the panel on the UI thread. The optional header row comes first:
        /// AddButton, then AltButton if one is set. The list follows and stretches to fill the
        /// remaining space.
        /// </summary>
        public override void LoadContent()
        {
            Application.Instance.Invoke(() =>
            {

                ContentPanel.Items.Clear();
                if (AddButtonSupported)
                {
                    var hl = new StackLayout
                    {
                        Orientation     = Orientation.Horizontal,
                        Items           = { AddButton },
                        Padding         = new Padding(20, 5, 20, 5),
                        BackgroundColor = ColorHelper.HeaderBackgroud,
                        Spacing         = 10
                    };
                    if (AltButton != null) hl.Items.Add(AltButton);
                    ContentPanel.Items.Add(hl);
                }

                ContentPanel.Items.Add(new StackLayoutItem
                {
                    Control           = Layout,
                    Expand            = true,
                    HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                    VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch,
                });

                RemoveProgressBar();

            });
        }

        public override void Refresh()
        {

            Application.Instance.Invoke(UpdateList);
        }

        private void RightClick(object sender, Prilatix.EventArgs.ID e)
        {
            rightClick?.Invoke(e.Id);
        }

        /// <summary>
        /// The first call lays out the content, so the rows below have a panel to live in.
        /// </summary>
        private void UpdateList()
        {
            if (first)
            {
                first = false;
                LoadContent();
           }



            // JSON is used as a change detector. A null List serializes to "null". The same items
            // give the same JSON and leave the rows alone, while any changed field triggers a
            // rebuild.
            hash = JsonConvert.SerializeObject(List);

            if (Layout is CdeskListBox list && prevHash != hash)
            {
                list.Items.Clear();
                // A null or empty list is shown as a single translated "no items" row in large
                // text, instead of the configured cell style.
                if (List != null && List.Count > 0)
                {
                    list.ChangeCellStyle(cellStyle, false);
                    list.Items.AddRange(List);
                }
                else
                {
                    list.ChangeCellStyle(CellStyle.LargeText, false);
                    list.Items.Add(new ListItem { Text = Language.Translate("cm_no_items_filter") });
                }
            }

            // Stored on every pass, so the next call compares against this list.
            prevHash = hash;

            // The title is refreshed even when the rows were left unchanged.
            SetTabTitle();



        }
    }
}
