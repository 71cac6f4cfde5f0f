/*
 * Shows the devices attached to an object of type T as a list in a detail tab, and lets the user
 * add devices or mark one deleted. Lazily built controls feed a shared flow: the add dialog and
 * the delete command change the object, a save goes through PostManager, and a successful post or
 * a Refresh calls the subclass's SyncObject. The subclass then fills list and calls RefreshUI.
 * RefreshUI builds the tab content once, rebuilds the rows only when the serialized list has
 * changed, and updates the tab title. GetCount supplies the count shown in that title.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenlaVio
{
    public abstract class BaseObjectLayout<T> : DetailSubLayout, IObjectController
    {
        /// <summary>
        /// JSON snapshots of list from the current and the previous RefreshUI. The starting values
        /// are placeholders that can never equal a serialized list, so the first RefreshUI always
        /// fills the rows.
        /// </summary>
        private string hash = "hash";
        private string prevHash = "prevHash";

        protected List<DeviceObject> devicesAll;
        protected bool downloaded;
        protected List<DeviceObject> list;
        protected Dictionary<string, List<DeviceObject>> objects;
        protected List<DeviceObject> selectableDevicesAll;
        protected List<DeviceObject> selectableSuppliesAll;
        protected List<DeviceObject> suppliesAll;
        private Button _addButton;
        private CdeskListBox _layout;
        private PostManager _postManager;
        protected BaseObjectLayout(string title, T o) : base(title)
        {
            Object = o;
        }

        public int Id_obj { get; set; }

        public override Control Layout
        {
            get
            {
                // Built once on first access and reused. The right-click handler passes the row id
                // to RightClick, which indexes list with it, so rows must stay in the same order
                // as list.
                if (_layout == null)
                {
                    _layout = new CdeskListBox
                    {
                        Style = "unified",
                        BackgroundColor = ColorHelper.White,
                        ColumnsConfig = DeviceColumns.Columns
                    };

                    _layout.MouseDoubleClick += (sender, e) =>
                    {
                    };

                    _layout.OnRightClick += (sender, e) =>
                    {
                        RightClick(e.Id);
                    };
                }

                return _layout;
            }
        }

        public string Original_object { get; set; }
        protected T Object { get; set; }

        private Button AddButton
        {
            get
            {
                if (_addButton == null)
                {
                    _addButton = new Button(((sender, e) =>
                    {
                        // The dialog gets the current object and the candidate devices. When it
                        // saves, SyncObject reloads the data so the new devices appear.
                        DialogAddDevices<T> dialog = new DialogAddDevices<T>(_addButton, Object, selectableDevicesAll);
                        dialog.SavePressed += (sender2, e2) =>
                        {
                            SyncObject();
                        };
                        dialog.ShowInTaskbar = false;
                        dialog.ShowActivated = true;
                        dialog.Show();
                    }))
                    {
                        Font = FormHelper.SansProRegular,
                        BackgroundColor = ColorHelper.CdeskOrange,
                        TextColor = ColorHelper.White,
                        Text = Language.Translate("cdesk_add_item"),
                        Style = "orange"
                    };
                }

                return _addButton;
            }
        }

        private PostManager PostManager
        {
            get
            {
                if (_postManager == null)
                {
                    // Created on first use with this layout as its controller, and then shared by
                    // every save.
                    _postManager = new PostManager(this, false);
                }

                return _postManager;
            }
        }

        public override string GetCount()
        {
            try
            {
                var text = " (";
                // Counts only entries that are not groups. For example, three devices under one
                // group header give " (3)". A null list throws here, and the catch returns an
                // empty string, so the title then shows no count.
                var count = list.Where(arg => !arg.IsGroup).Count();
                return text + count + ")";
            }
            catch
            {
                return "";
            }
        }

        public void HideProgressBar()
        {
        }

        public void HighlightRow()
        {
        }

        public override void LoadContent()
        {
            // Runs on the UI thread. It replaces the whole panel with a header row holding the add
            // button, followed by the device list stretched to fill the rest of the space.
            Application.Instance.Invoke(() =>
            {
                ContentPanel.Items.Clear();
                ContentPanel.Items.Add(new StackLayout
                {
                    Items = { AddButton },
                    Padding = new Padding(20, 5),
                    BackgroundColor = ColorHelper.HeaderBackgroud
                });
                ContentPanel.Items.Add(new StackLayoutItem
                {
                    Control = Layout,
                    Expand = true,
                    HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                    VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch
                });
                RemoveProgressBar();
            });
        }

        public void PostError()
        {
        }

        public void PostSuccess()
        {
            // After a successful post, the data is reloaded from the subclass so the list matches
            // what was saved.
            SyncObject();
        }

        public override void Refresh()
        {
            SyncObject();
        }

        public virtual void RightClick(int position)
        {
            try
            {
                // The position comes from the clicked row. An index outside list throws, and the
                // catch below logs the error instead of passing it on.
                var cm = list[position];
                var menu = new ContextMenu();
                // The first menu entry is disabled and only shows the device's name as a heading.
                var item = new Command((sender2, e2) =>
                {
                    menu.Dispose();
                }) { MenuText = cm.name, Enabled = false };
                menu.Items.Add(item);

                Command removeItem = new Command((sender2, e2) =>
                {
                    // Deletion only sets a flag on the entry. The whole object is then saved
                    // through PostManager, and on success PostSuccess resyncs the list.
                    cm.deleted = true;
                    SaveObject();
                })
                { MenuText = Language.Translate("req_device_delete"), Enabled = true };
                menu.Items.Add(removeItem);

                menu.Show();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
            }
        }

        public void SaveObject()
        {
            PostManager.SaveObject(false, null);
        }

        public abstract void AddSupply(DeviceObject device);
        public abstract InovaMsg Post();
        public void SaveOffline()
        {
        }

        public void ShowProgressBar(string title)
        {
        }

        public abstract void SyncObject();

        protected void RefreshUI()
        {
            Application.Instance.Invoke(() =>
            {
                // The inherited first flag makes sure LoadContent builds the panel only once,
                // before any rows are added.
                if (first == true)
                {
                    first = false;
                    LoadContent();
                }

                // The list is serialized and compared with the last snapshot so that rows are
                // cleared and re-added only when the data has really changed. An identical sync
                // leaves the list untouched.
                hash = JsonConvert.SerializeObject(list);
                if (Layout is CdeskListBox layout && prevHash != hash)
                {
                    layout.Items.Clear();
                    if (list != null && list.Count > 0)
                    {
                        layout.ChangeCellStyle(CellStyle.Columns, false);
                        layout.Items.AddRange(list);
                    }
                    else
                    {
                        layout.ChangeCellStyle(CellStyle.LargeText, false);
                        layout.Items.Add(new ListItem
                        {
                            Text = InternetAccess.HasInternetAccess ? downloaded ? Language.Translate("cm_no_items_filter") : Language.Translate("cdesk_syncing") : Language.Translate("cdesk_no_network_connection_lbl")
                        });
                    }
                }

                // The snapshot is stored and the tab title refreshed on every call, even when the
                // rows were not rebuilt.
                prevHash = hash;
                SetTabTitle();
            });
        }
    }
}
