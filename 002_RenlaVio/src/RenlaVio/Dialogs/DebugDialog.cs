/*
 * Debug window that gathers timing records in four categories (HTTP, SQL, form-cell save and
 * form-cell load) and shows one category at a time in a single shared grid. With auto-refresh on,
 * each Log method posts its item through AsyncInvoke to be added to that category's observable
 * collection. Otherwise the item goes under a lock into a pending list. The Refresh toolbar
 * buttons move a pending list into its collection, and the Clear buttons empty the collection.
 * Changing the selected tab rebinds the grid's DataStore to that tab's collection.
 */
using Prilatix.Utils;
using static Prilatix.Utils.DebugHelper;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RenlaVio.Dialogs
{
    public class DebugDialog : Form
    {
        /// <summary>
        /// These lists hold records while auto-refresh is off. Each list is also its own lock
        /// object, shared by its Log method and the matching Refresh handler.
        /// </summary>
        private List<DebugItem> HttpStack { get; set; } = new List<DebugItem>();
        private List<DebugItem> SqlStack { get; set; } = new List<DebugItem>();
        private List<DebugItem> FcSaveStack { get; set; } = new List<DebugItem>();
        private List<DebugItem> FcLoadStack { get; set; } = new List<DebugItem>();
        /// <summary>
        /// These collections are bound to the grid. They are changed only from button handlers or
        /// from actions posted with AsyncInvoke.
        /// </summary>
        private ObservableCollection<DebugItem> httpCollection = new ObservableCollection<DebugItem>();
        private ObservableCollection<DebugItem> sqlCollection = new ObservableCollection<DebugItem>();
        private ObservableCollection<DebugItem> fcLoadCollection = new ObservableCollection<DebugItem>();
        private ObservableCollection<DebugItem> fcSavelCollection = new ObservableCollection<DebugItem>();

        private DynamicLayout dynamicLayout;
        /// <summary>
        /// One grid serves all four tabs. The tab pages get no content and only select which
        /// collection the grid shows.
        /// </summary>
        private GridView grid;

        private TabPage httpPage;
        private CheckToolItem checkToolItem;
        private TabPage sqlPage;
        private TabPage fcSavePage;
        private TabPage fcLoadPage;
        private TabControl tabControl;

        /// <summary>
        /// Decides whether the Log methods show an item at once or hold it back. It is set from the
        /// toolbar check item.
        /// </summary>
        private bool autoRefresh = false;

        /// <summary>
        /// The constructor builds the layout and then shows the form itself, so creating an
        /// instance opens the window.
        /// </summary>
        public DebugDialog()
        {
            ClientSize = new Size(1024, 768);

            InitLayout();
            Show();
        }

        /// <summary>
        /// Builds the toolbar, tabs and grid. The tab and check-item event handlers are attached
        /// later, in OnLoad, not here.
        /// </summary>
        private void InitLayout()
        {
            ToolBar = new ToolBar();

            // The check item starts from autoRefresh, which is false, so records are held back
            // until it is ticked.
            checkToolItem = new CheckToolItem
            {
                Text = "AutoRefresh",
                Checked = autoRefresh
            };
            ToolBar.Items.Add(checkToolItem);

            ToolBar.Items.Add(new ButtonToolItem(this.RefreshHttp_Click)
            {
                Text = "RefreshHttp"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.ClearHttp_Click)
            {
                Text = "ClearHttp"
            });

            ToolBar.Items.Add(new SeparatorToolItem());

            ToolBar.Items.Add(new ButtonToolItem(this.RefreshSql_Click)
            {
                Text = "RefreshSql"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.ClearSql_Click)
            {
                Text = "ClearSql"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.RefreshFcSave_Click)
            {
                Text = "RefreshFormCellSave"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.ClearFcSave_Click)
            {
                Text = "ClearFormCellSave"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.RefreshFcLoad_Click)
            {
                Text = "RefreshFormCellLoad"
            });

            ToolBar.Items.Add(new ButtonToolItem(this.ClearFcLoad_Click)
            {
                Text = "ClearFormCellLoad"
            });

            httpPage = new TabPage() { Text = "HTTP", Style = "TabSection" };
            sqlPage = new TabPage() { Text = "SQL", Style = "TabSection" };
            fcLoadPage = new TabPage() { Text = "FormCellLoad", Style = "TabSection" };
            fcSavePage = new TabPage() { Text = "FormCellSave", Style = "TabSection" };

            tabControl = new TabControl();
            tabControl.Pages.Add(httpPage);
            tabControl.Pages.Add(sqlPage);
            tabControl.Pages.Add(fcLoadPage);
            tabControl.Pages.Add(fcSavePage);


            grid = new GridView
            {
                RowHeight = 30
            };
            // The Id column's text comes from a binding that calls ToString on the record's Id.
            grid.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<DebugItem, string>(r => r.Id.ToString())
                },
                Editable = false,
                AutoSize = false,
                Expand = false,
                Resizable = true,
                Sortable = true,
                MinWidth = 50,
                HeaderText = "Id"
            });

            // The Name column shows the record's name, with its stack trace as the tooltip. Both
            // lambdas return null for a row that is not a DebugItem.
            grid.Columns.Add(new GridColumn
            {
                DataCell = new DebugTooltipCell
                {
                    ToText = (obj) =>
                    {
                        return (obj as DebugItem)?.Name;
                    },
                    ToTooltip = (obj) =>
                    {
                        return (obj as DebugItem)?.StackTrace;
                    }
                },
                Editable = false,
                AutoSize = false,
                Expand = false,
                Resizable = true,
                Sortable = true,
                MinWidth = 200,
                HeaderText = "Name"
            });
            // The Ms column colours the duration using the thresholds in DebugMsCell.
            grid.Columns.Add(new GridColumn
            {
                DataCell = new DebugMsCell
                {
                    ToMs = (obj) =>
                    {
                        return (obj as DebugItem)?.Miliseconds;
                    }
                },
                Editable = false,
                AutoSize = false,
                Expand = false,
                Resizable = true,
                Sortable = true,
                MinWidth = 200,
                HeaderText = "Ms"
            });


            // The tabs sit in their own vertical section above the grid. Only the grid's section
            // scales in both directions, so the grid takes the extra space.
            dynamicLayout = new DynamicLayout();
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(tabControl, true);
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical(xscale: true, yscale: true);
            dynamicLayout.Add(grid, true);
            dynamicLayout.EndVertical();

            Content = dynamicLayout;
        }

        /// <summary>
        /// Copies and empties the pending list inside the lock, then adds to the collection outside
        /// it. Log calls therefore only wait for the copy. The other three Refresh handlers follow
        /// the same pattern.
        /// </summary>
        private void RefreshHttp_Click(object sender, EventArgs e)
        {
            DebugItem[] items;
            lock (HttpStack)
            {
                items = HttpStack.ToArray();
                HttpStack.Clear();
            }
            foreach (DebugItem item in items)
            {
                httpCollection.Add(item);
            }
        }

        /// <summary>
        /// Clears only the records already shown. Items still waiting in HttpStack stay there and
        /// appear on the next refresh.
        /// </summary>
        private void ClearHttp_Click(object sender, EventArgs e)
        {
            httpCollection.Clear();
        }

        private void RefreshSql_Click(object sender, EventArgs e)
        {
            DebugItem[] items;
            lock (SqlStack)
            {
                items = SqlStack.ToArray();
                SqlStack.Clear();
            }
            foreach (DebugItem item in items)
            {
                sqlCollection.Add(item);
            }
        }

        private void ClearSql_Click(object sender, EventArgs e)
        {
            sqlCollection.Clear();
        }

        private void RefreshFcSave_Click(object sender, EventArgs e)
        {
            DebugItem[] items;
            lock (FcSaveStack)
            {
                items = FcSaveStack.ToArray();
                FcSaveStack.Clear();
            }
            foreach (DebugItem item in items)
            {
                fcSavelCollection.Add(item);
            }
        }

        private void ClearFcSave_Click(object sender, EventArgs e)
        {
            fcSavelCollection.Clear();
        }

        private void RefreshFcLoad_Click(object sender, EventArgs e)
        {
            DebugItem[] items;
            lock (FcLoadStack)
            {
                items = FcLoadStack.ToArray();
                FcLoadStack.Clear();
            }
            foreach (DebugItem item in items)
            {
                fcLoadCollection.Add(item);
            }
        }

        private void ClearFcLoad_Click(object sender, EventArgs e)
        {
            fcLoadCollection.Clear();
        }

        /// <summary>
        /// Swapping the DataStore instead of filtering lets each category keep its own rows while
        /// its tab is not selected.
        /// </summary>
        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabControl.SelectedPage == httpPage)
            {
                grid.DataStore = httpCollection;
                
            }
            else if(tabControl.SelectedPage == sqlPage)
            {
                grid.DataStore = sqlCollection;
            }
            else if (tabControl.SelectedPage == fcSavePage)
            {
                grid.DataStore = fcSavelCollection;
            }
            else if (tabControl.SelectedPage == fcLoadPage)
            {
                grid.DataStore = fcLoadCollection;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Handlers attached here are removed in OnUnLoad, so the two methods must stay in
            // step.
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            checkToolItem.CheckedChanged += CheckToolItem_CheckedChanged;

            // Selecting an already selected page raises no event, so the handler is also called
            // directly and the grid starts bound to the HTTP records.
            tabControl.SelectedPage = httpPage;
            TabControl_SelectedIndexChanged(tabControl, EventArgs.Empty);
        }

        private void CheckToolItem_CheckedChanged(object sender, EventArgs e)
        {
            this.autoRefresh = checkToolItem.Checked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            tabControl.SelectedIndexChanged -= TabControl_SelectedIndexChanged;
            checkToolItem.CheckedChanged -= CheckToolItem_CheckedChanged;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// When auto-refresh is on, the add is posted with AsyncInvoke, because the collection is
        /// bound to the grid. Otherwise the item waits in HttpStack under its lock until
        /// RefreshHttp runs. The flag is read at call time, so items logged before the box was
        /// ticked stay pending.
        /// </summary>
        public void LogHttp(DebugItem item)
        {
            if (autoRefresh)
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    httpCollection.Add(item);

                });
            }
            else
            {
                lock (HttpStack) { HttpStack.Add(item); }
            }
        }

        /// <summary>
        /// Same routing as LogHttp, using the SQL collection and SqlStack.
        /// </summary>
        public void LogSql(DebugItem item)
        {
            if (autoRefresh)
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    sqlCollection.Add(item);

                });
            }
            else
            {
                lock (SqlStack) { SqlStack.Add(item); }
            }
        }

        /// <summary>
        /// Same routing as LogHttp, using fcSavelCollection and FcSaveStack.
        /// </summary>
        public void LogFcSave(DebugItem item)
        {
            if (autoRefresh)
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    fcSavelCollection.Add(item);
                });
            }
            else
            {
                lock (FcSaveStack) { FcSaveStack.Add(item); }
            }
        }

        /// <summary>
        /// Same routing as LogHttp, using fcLoadCollection and FcLoadStack.
        /// </summary>
        public void LogFcLoad(DebugItem item)
        {
            if (autoRefresh)
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    fcLoadCollection.Add(item);
                });
            }
            else
            {
                lock (FcLoadStack) { FcLoadStack.Add(item); }
            }
        }
    }

    /// <summary>
    /// Grid cell that shows a record's millisecond value in a Label coloured by its size.
    /// </summary>
    public class DebugMsCell : CustomCell
    {
        public Func<Object, long?> ToMs { get; set; }
        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            var lbl = control as Label;
            if (lbl != null)
            {
                // A missing ToMs, or a null result, shows "-" in black, because value then becomes
                // -1.
                var ms = ToMs == null ? null : ToMs(args.Item);
                long value = ms == null ? -1 : ms.Value;
                lbl.Text = ms == null ? "-" : ms.Value.ToString();
                // Colour bands: under 5 is green, 5 to 19 green-yellow, 20 to 49 orange, 50 to 99
                // orange-red, and 100 or more red. For example, 37 ms is orange.
                if (value < 0)
                {
                    lbl.TextColor = Colors.Black;
                }else if (value < 5)
                {
                    lbl.TextColor = Colors.Green;
                }
                else if (value < 20)
                {
                    lbl.TextColor = Colors.GreenYellow;
                }
                else if (value < 50)
                {
                    lbl.TextColor = Colors.Orange;
                }
                else if (value < 100)
                {
                    lbl.TextColor = Colors.OrangeRed;
                }
                else
                {
                    lbl.TextColor = Colors.Red;
                }
            }
        }

        /// <summary>
        /// OnCreateCell creates the Label that OnConfigureCell fills in; OnConfigureCell ignores
        /// any control that is not a Label.
        /// </summary>
        protected override Control OnCreateCell(CellEventArgs args)
        {
            return new Label();
        }
    }

    /// <summary>
    /// Grid cell whose Label text and tooltip come from two functions supplied by the caller. If
    /// either function is left null, the text or tooltip is null.
    /// </summary>
    public class DebugTooltipCell : CustomCell
    {
        public Func<Object, string> ToText { get; set; }
        public Func<Object, string> ToTooltip { get; set; }
        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            var lbl = control as Label;
            if (lbl != null)
            {
                lbl.Text = ToText == null ? null : ToText(args.Item);
                lbl.ToolTip = ToTooltip == null ? null : ToTooltip(args.Item);
            }
        }
        protected override Control OnCreateCell(CellEventArgs args)
        {
            return new Label();
        }
    }
}
