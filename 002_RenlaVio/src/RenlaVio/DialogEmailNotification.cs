/*
 * Lets the user edit who receives email notifications for one notify object, whose NotifyData
 * keeps recipients in three lists: auto, manual and deleted. The constructor asks the server at
 * apiPath for the automatic recipients and rebuilds the auto list from them, leaving out any entry
 * already marked deleted. The picker adds entries to manual, and each table row's button moves its
 * entry between lists. Every change ends in Refresh, which rebuilds all three tables from the
 * lists. Edits go straight onto the passed object's NotifyData; nothing in this class stores them
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    public class DialogEmailNotification : Dialog
    {
        /// <summary>
        /// Hint strip above the picker; clicking it opens the picker's dropdown.
        /// </summary>
        private Panel addEmails;

        private string apiPath;

        /// <summary>
        /// Server-side automatic recipients, kept so that an entry restored from deleted can be
        /// sent back to auto instead of manual.
        /// </summary>
        private List<Prilatix.Notify.Item> autoList;

        private StackLayout content;

        private ApiSelectQuery emailSelect;

        private INotifyObject notifyObject;

        private Scrollable scrollable;

        private TableLayout tableAuto;

        /// <summary>
        /// Panels stay in the layout for the dialog's lifetime; only their Content is swapped when
        /// tables are regenerated.
        /// </summary>
        private Panel tableAutoPanel = new Panel();

        private TableLayout tableDeleted;

        private Panel tableDeletedPanel = new Panel();

        private TableLayout tableManual;

        private Panel tableManualPanel = new Panel();

        public DialogEmailNotification(INotifyObject notifyObject, string apiPath)
        {
            addEmails = new Panel
            {
                Style = "border",
                Height = 30
            };

            this.notifyObject = notifyObject;
            this.apiPath = apiPath;

            // Posts the notify object to apiPath and takes only the email section of the returned
            // list.
            autoList = Prilatix.ApiPortal
                .PostObject<Prilatix.NotifyList>(apiPath, notifyObject, null, null)
                .Data.email;

            // These null checks guarantee that all three lists exist, so later Any and Add calls
            // need no guards.
            if (notifyObject.NotifyData == null)
            {
                notifyObject.NotifyData = new Notify
                {
                    email = new Notify.Section()
                };
            }

            if (notifyObject.NotifyData.email.auto == null)
            {
                notifyObject.NotifyData.email.auto = new List<Notify.Item>();
            }

            if (notifyObject.NotifyData.email.manual == null)
            {
                notifyObject.NotifyData.email.manual = new List<Notify.Item>();
            }

            if (notifyObject.NotifyData.email.deleted == null)
            {
                notifyObject.NotifyData.email.deleted = new List<Notify.Item>();
            }

            //  нотификеры, за которыми мы будем следить
            notifyObject.NotifyData.email.auto.Clear();

            // An entry counts as deleted only when both id and address match. For example, a
            // server item with id 5 and address a@x still goes into auto if the deleted item with
            // id 5 has a different address.
            foreach (var item in autoList)
            {
                if (!notifyObject.NotifyData.email.deleted.Any(
                    arg => arg.id == item.id && arg.notify == item.notify))
                {
                    notifyObject.NotifyData.email.auto.Add(item);
                }
            }

            ClientSize = new Size(800, 600);
            BackgroundColor = ColorHelper.White;

            InitView();
        }

        private TableLayout createTable()
        {
            return new TableLayout { Padding = new Padding(10) };
        }

        /// <summary>
        /// Builds the button cell for one row. With delete true, the button moves the item to
        /// deleted; otherwise it restores the item to auto or manual.
        /// </summary>
        private TableCell createTableAction(int index, List<Notify.Item> data, Notify.Item item, bool delete)
        {
            string img = delete ? "RenlaVio.Resources.fa.small.close.png" : "RenlaVio.Resources.fa.small.plus.png";

            Button button = new Button(delegate (object s, EventArgs e)
            {
                // Removing by position only works while index matches the item's place in data.
                // That holds because every click ends in Refresh, which rebuilds all rows with
                // fresh indexes.
                data.RemoveAt(index);
                if (delete)
                {
                    if (notifyObject.NotifyData.email.deleted == null)
                    {
                        notifyObject.NotifyData.email.deleted = new List<Notify.Item>();
                    }

                    notifyObject.NotifyData.email.deleted.Add(item);
                }
                else
                {
                    // A restored item goes back to auto only if the server's automatic list still
                    // holds the same id and address; otherwise it becomes manual.
                    if (autoList.Any(
                        arg => arg.id == item.id && arg.notify == item.notify))
                    {
                        notifyObject.NotifyData.email.auto.Add(item);
                    }
                    else
                    {
                        notifyObject.NotifyData.email.manual.Add(item);
                    }
                }

                Refresh();
            })
            {
                Image = Bitmap.FromResource(img),
                ImagePosition = ButtonImagePosition.Overlay,
                BackgroundColor = ColorHelper.WelvaVik_TabBackgorund,
                Style = "rounded",
                Size = new Size(20, 20)
            };

            // Even rows get the alternate colour and odd rows white (row 0 tinted, row 1 white),
            // matching the label cells.
            return new TableCell(new Panel
            {
                Content = button,
                Padding = new Padding(5),
                BackgroundColor = index % 2 == 0 ? ColorHelper.WelvaVik_AlternateColor : ColorHelper.White
            }, false);
        }

        private TableCell createTableRow(int index, string data)
        {
            return new TableCell(new Label
            {
                Text = data,
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = ColorHelper.CdeskDark,
                BackgroundColor = index % 2 == 0 ? ColorHelper.WelvaVik_AlternateColor : ColorHelper.White
            }, false);
        }

        private StackLayout createTitle(string title)
        {
            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = new Padding(10, 5, 5, 5),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            layout.Items.Add(new Label { Text = title, TextColor = ColorHelper.CdeskDark, Font = FormHelper.TitleFont });

            layout.Items.Add(new StackLayoutItem
            {
                Control = new Panel { BackgroundColor = ColorHelper.CdeskOrange, Height = 2 },
                Expand = true
            });

            return layout;
        }

        /// <summary>
        /// Replaces the panel's content with a new table for data: a header row, then one row per
        /// item with id, name, address and the action button. The middle two columns stretch. A
        /// null or empty list returns after detaching, so the panel stays blank, with no header.
        /// </summary>
        private void GenerateTableData(TableLayout table, Panel panel, List<Notify.Item> data, bool delete)
        {
            if (panel.Content != null)
            {
                panel.Content.Detach();
            }

            if (table != null)
            {
                table.Dispose();
            }

            table = createTable();

            if (data == null || data.Count == 0)
            {
                return;
            }

            table.Rows.Add(new TableRow
            {
                Cells = {
                    new TableCell(new Label { Text = "ID", TextColor = ColorHelper.Black, Font = new Font(SystemFont.Bold, 12) }, false),
                    new TableCell(new Label { Text = Language.Translate("contact_basic_name_lbl"), TextColor = ColorHelper.Black, Font = new Font(SystemFont.Bold, 12) }, true),
                    new TableCell(new Label { Text = Language.Translate("notification_"), TextColor = ColorHelper.Black, Font = new Font(SystemFont.Bold, 12) }, true),
                    new TableCell(new Label { Text = "" }, false)
                }
            });

            // The counter drives both the stripe colour and the index the action button removes.
            int i = 0;
            foreach (var item in data)
            {
                table.Rows.Add(new TableRow
                {
                    Cells = {
                        createTableRow(i, item.id.ToString()),
                        createTableRow(i, item.name.ToString()),
                        createTableRow(i, item.notify),
                        createTableAction(i, data, item, delete)
                    }
                });

                i++;
            }

            panel.Content = table;
        }

        private void InitView()
        {
            addEmails.Content = new Label
            {
                Text = Language.Translate("cdesk_add_recipients"),
                VerticalAlignment = VerticalAlignment.Center,
                Font = FormHelper.CellHintFont,
                TextColor = ColorHelper.WelvaVik_HintColor
            };

            // The handler reads emailSelect when the mouse goes up, and by then the assignment
            // below has run.
            addEmails.MouseUp += delegate
            {
                emailSelect.ShowDropDown();
            };

            // The picker lists users through these query parts, giving id and email as value for
            // active users with a non-empty email, ordered by email.
            emailSelect = new ApiSelectQuery(false)
            {
                AllowMultipleTokens = true,
                Height = 1,
                DbParams = new string[]
                {
                    "User",
                    "id, email as value",
                    "status='A' and length(email) > 0 and id",
                    "status='A' AND  length(email) > 0 AND email",
                    "ORDER BY email ASC"
                }
            };

            emailSelect.ValueChanged += delegate (object sender, EventArgs e)
            {
                // Only the first selected token is used, and the selection is cleared at once so
                // the next pick starts fresh.
                ValroRo.InovaObject item = emailSelect.SelectedItems[0];

                emailSelect.SelectedItems.Clear();

                // A picked user is looked up by id. A found user is added as manual unless the
                // same id and email already sit in any of the three lists. Otherwise only the raw
                // text is added, with id -1.
                Prilatix.User user = PrilatixRepository.GetItem<Prilatix.User>((int)item.id);

                //  добавляем сотрудника как ручной нотификатор, если он есть
                if (user != null)
                {
                    //  пропускаем, если этот нотификатор был ранее удален
                    //  то есть его снова добавлять не будем
                    if (notifyObject.NotifyData.email.deleted.Any(
                        arg => arg.id == user.id && arg.notify == user.email))
                    {
                        return;
                    }

                    //  пропускаем, если этот нотификатор автоматический
                    if (notifyObject.NotifyData.email.auto.Any(
                        arg => arg.id == user.id && arg.notify == user.email))
                    {
                        return;
                    }

                    //  пропускаем, если этот нотификатор уже ручной
                    if (notifyObject.NotifyData.email.manual.Any(
                        arg => arg.id == user.id && arg.notify == user.email))
                    {
                        return;
                    }

                    notifyObject.NotifyData.email.manual.Add(new Notify.Item
                    {
                        id = user.id,
                        is_group = user.Is_group,
                        name = user.name,
                        locked = false,
                        notify = user.email
                    });
                }
                else
                {
                    //  если такого сотрудника нет, то добавляем только email
                    notifyObject.NotifyData.email.manual.Add(new Notify.Item
                    {
                        id = -1,
                        is_group = false,
                        name = item.value,
                        locked = false,
                        notify = item.value
                    });
                }

                emailSelect.SelectedItems.Clear();

                Refresh();
            };

            // Text typed into the picker becomes a new item with id -1 and the text as value.
            // SupportNewRecords below turns this on.
            emailSelect.NewRecordAction = new Func<string, ValroRo.InovaObject>((arg) =>
            {
                return new ValroRo.InovaObject
                {
                    id = -1,
                    value = arg
                };
            });

            emailSelect.SupportNewRecords = true;

            // The selection list must exist before Init and before ValueChanged reads index 0.
            emailSelect.SelectedItems = new List<ValroRo.InovaObject>();

            emailSelect.Init();

            // Order on screen: hint strip, picker, then title and table panel for auto, manual and
            // deleted.
            content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = new Padding(10, 20),
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    addEmails,
                    emailSelect,
                    createTitle(Language.Translate("cdesk_notify_auto")),
                    tableAutoPanel,
                    createTitle(Language.Translate("cdesk_notify_manual")),
                    tableManualPanel,
                    createTitle(Language.Translate("cdesk_notify_deleted")),
                    tableDeletedPanel                
                }
            };

            scrollable = new Scrollable
            {
                Content = content
            };

            Refresh();
        }

        /// <summary>
        /// Detaches the scroller, regenerates the three tables from the current lists, then sets it
        /// back as the dialog content.
        /// </summary>
        private void Refresh()
        {
            scrollable.Detach();

            GenerateTableData(tableAuto, tableAutoPanel, notifyObject.NotifyData.email.auto, true);

            GenerateTableData(tableManual, tableManualPanel, notifyObject.NotifyData.email.manual, true);

            // Deleted rows get the restore (plus) button instead of the remove one.
            GenerateTableData(tableDeleted, tableDeletedPanel, notifyObject.NotifyData.email.deleted, false);

            Content = scrollable;
        }
    }
}
