/*
 * Lets a user edit a notification's recipients, kept as three lists on the shared Section object:
 * manual, auto and deleted. Each list has its own grid inside a labelled stack, and the stack is
 * hidden while its list is null or empty. Clicking a grid's icon column moves an item between
 * lists. An item leaves auto or manual for deleted, and coming back from deleted it returns to
 * auto if its id was in the auto snapshot taken at construction, otherwise to manual. The entry
 * box at the top adds picked or typed recipients to manual. Every change ends in Refresh, which
 * rebinds the grids and resets the stacks' visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using static Prilatix.Notify;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Dialogs
{
  /// <summary>
  /// Every change is made in place on the Section passed in, so the caller sees the edited lists
  /// without any copy-back step.
  /// </summary>
  internal class NotifyPanel : Eto.Forms.Panel
  {
    private Label autoLbl;
    /// <summary>
    /// Copy of the auto list taken before any edit; moving items later leaves it unchanged, and it
    /// is only read to decide where a restored item goes.
    /// </summary>
    private List<Item> autoOriginal;

    private GridView autoRequestGrid;
    private StackLayout autoStack;
    private Section data;

    private Label deletedLbl;
    private GridView deletedRequestGrid;
    private StackLayout deletedStack;
    private DynamicLayout layout;

    private Label manualLbl;
    private GridView manualRequestGrid;
    private StackLayout manualStack;
    /// <summary>
    /// Its selection is cleared after each pick, so it works as an entry field and not as a store
    /// of recipients.
    /// </summary>
    private MultiEntryBox recipientsSelect;

    /// <summary>
    /// Candidates offered by the entry box; each is filtered to IListItem when the box is built.
    /// </summary>
    private List<SearchItem> searchItems;


    public NotifyPanel(Section data, List<SearchItem> searchItems)
    {
      this.data = data;
      this.searchItems = searchItems;

      // Taken before InitLayout and before any handler can run, so it holds the auto list exactly
      // as received; null when data.auto is null.
      autoOriginal = data.auto?.ToList();

      InitLayout();
    }

    /// <summary>
    /// The lists are plain List&lt;Item&gt; values, which raise no change events, so every add or
    /// remove is followed by this call to show the new contents.
    /// </summary>
    public void Refresh()
    {
      // Assigning again also binds a list that AddAuto, AddDeleted or AddManual created after the
      // grid was built from a null list.
      autoRequestGrid.DataStore = data.auto;
      deletedRequestGrid.DataStore = data.deleted;
      manualRequestGrid.DataStore = data.manual;

      // A stack is hidden for both null and empty, e.g. a deleted list whose only item was just
      // restored shows nothing until another item is deleted.
      autoStack.Visible = data.auto != null && data.auto.Count > 0;
      deletedStack.Visible = data.deleted != null && data.deleted.Count > 0;
      manualStack.Visible = data.manual != null && data.manual.Count > 0;
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // Handlers are attached here and detached in OnUnLoad in matching pairs, so a panel that is
      // loaded again does not run each handler twice.
      autoRequestGrid.CellClick += AutoRequestGrid_CellClick;
      manualRequestGrid.CellClick += ManualRequestGrid_CellClick;
      deletedRequestGrid.CellClick += DeletedRequestGrid_CellClick;
      recipientsSelect.ItemAdded += RecipientsSelect_ItemAdded;

      // One handler formats all three grids; it only sets the font.
      autoRequestGrid.CellFormatting += AutoRequestGrid_CellFormatting;
      deletedRequestGrid.CellFormatting += AutoRequestGrid_CellFormatting;
      manualRequestGrid.CellFormatting += AutoRequestGrid_CellFormatting;
    }

    protected override void OnUnLoad(EventArgs e)
    {
      autoRequestGrid.CellClick -= AutoRequestGrid_CellClick;
      manualRequestGrid.CellClick -= ManualRequestGrid_CellClick;
      deletedRequestGrid.CellClick -= DeletedRequestGrid_CellClick;
      recipientsSelect.ItemAdded -= RecipientsSelect_ItemAdded;

      autoRequestGrid.CellFormatting -= AutoRequestGrid_CellFormatting;
      deletedRequestGrid.CellFormatting -= AutoRequestGrid_CellFormatting;
      manualRequestGrid.CellFormatting -= AutoRequestGrid_CellFormatting;

      base.OnUnLoad(e);
    }

    /// <summary>
    /// AddAuto, AddDeleted and AddManual create the target list on first use, because any list in
    /// data may start as null.
    /// </summary>
    private void AddAuto(Item notifyItem)
    {
      if (data.auto == null)
      {
        data.auto = new List<Item>();
      }

      data.auto.Add(notifyItem);
    }

    private void AddDeleted(Item notifyItem)
    {
      if (data.deleted == null)
      {
        data.deleted = new List<Item>();
      }

      data.deleted.Add(notifyItem);
    }

    private void AddManual(Item notifyItem)
    {
      if (data.manual == null)
      {
        data.manual = new List<Item>();
      }

      data.manual.Add(notifyItem);
    }

    /// <summary>
    /// Column 4 is the close icon, the fifth column in the grid from CreateAutoGrid; clicks on
    /// other columns fall through to the grid's default handling.
    /// </summary>
    private void AutoRequestGrid_CellClick(object sender, GridCellMouseEventArgs e)
    {
      // reason x
      if (e.Column == 4)
      {
        var item = e.Item as Item;
        if (item != null)
        {
          e.Handled = true;
          // data.auto cannot be null here, because the clicked item came from this grid, which is
          // bound to data.auto.
          data.auto.Remove(item);
          AddDeleted(item);
          Refresh();
        }
      }
    }

    private void AutoRequestGrid_CellFormatting(object sender, GridCellFormatEventArgs e)
    {
      e.Font = FormHelper.PoppinsRegular;
    }

    /// <summary>
    /// Same layout as CreateGrid, plus a reason column before the icon, which moves the icon to
    /// index 4.
    /// </summary>
    private GridView CreateAutoGrid(List<Item> list)
    {
      var layout = new GridView
        {
          Style = "unified3",
          DataStore = list,
          Columns =
            {
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.id.ToString()) },
                  Expand = false,
                  HeaderText = Prilatix.Language.Translate("prilatix_default_number"),
                  Width = 60
                },
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.NotifyType) },
                  Expand = true,
                  HeaderText = Prilatix.Language.Translate("notify_type")
                },
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.name.ToString()) },
                  Expand = false,
                  HeaderText = Prilatix.Language.Translate("customer_basic_name_lbl"),
                  Width = 150
                },
                new GridColumn
                {
                  DataCell = new CustomCell()
                  {
                    CreateCell = args => new FlexLayout(),
                    ConfigureCell = (args, Control) =>
                    {
                      // Eto may reuse a cell control for another row, so the chip set is cleared
                      // before chips are added for the current item.
                      var item = Control as FlexLayout;
                      if (item != null)
                      {
                        var notifyItem = args.Item as Item;
                        // Only items with an add collection are rebuilt; each entry becomes one
                        // chip whose text is the translation of "code_" plus its code.
                        if (notifyItem != null && notifyItem.add != null)
                        {
                          item.Clear();
                          foreach (var itemAdd in notifyItem.add)
                          {
                            var panel = new Panel()
                                          {
                                            Style = "rounded",
                                            BackgroundColor = PrilatixColors.DefaultForeground,
                                            Padding = new Padding(3, 1)
                                          };
                            panel.Content = new Label
                                              {
                                                Font = FormHelper.PoppinsRegular8,
                                                TextColor = Colors.White,
                                                Text = Prilatix.Language.Translate("code_" + itemAdd.code)
                                              };
                            var inputContainer = panel;
                            inputContainer.Margin(0, 0, 2, 2);
                            item.AddControl(inputContainer);
                          }
                        }
                      }
                    }
                  },
                  Expand = false,
                  HeaderText = Prilatix.Language.Translate("reason"),
                  Width = 150,
                  MinWidth = 150,
                  MaxWidth = 150
                },
                new GridColumn
                {
                  DataCell = new CustomCell
                    {
                      CreateCell = args =>
                        {
                          // Every row shows the same close icon, so only CreateCell is given;
                          // there is no per-row configuration.
                          var iconLayout = new DynamicLayout { Cursor = Cursors.Pointer };
                          iconLayout.AddCentered(new Eto.Forms.ImageView { Size = new Size(12, 12), Image = ResourcesManager.GetImage("ico-close") });
                          iconLayout.Margin(0, 0, 5, 0);
                          return iconLayout;
                        }
                    },
                  Width = 30,
                  MinWidth = 30,
                  MaxWidth = 30
                }
            }
        };
      return layout;
    }

    /// <summary>
    /// Used for the manual and deleted grids, which differ only by icon; the icon is at column
    /// index 3, which the click handlers test.
    /// </summary>
    private GridView CreateGrid(List<Item> list, string iconRef)
    {
      var layout = new GridView
        {
          Style = "unified3",
          DataStore = list,
          Columns =
            {
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.id.ToString()) },
                  Expand = false,
                  HeaderText = Prilatix.Language.Translate("prilatix_default_number"),
                  Width = 50
                },
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.NotifyType) },
                  Expand = true,
                  HeaderText = Prilatix.Language.Translate("notification_email")
                },
              new GridColumn
                {
                  DataCell = new TextBoxCell { Binding = Binding.Property((Item r) => r.name.ToString()) },
                  Expand = false,
                  HeaderText = Prilatix.Language.Translate("customer_basic_name_lbl"),
                  Width = 150
                },
                new GridColumn
                {
                  DataCell = new CustomCell
                    {
                      CreateCell = args =>
                        {
                          var iconLayout = new DynamicLayout { Cursor = Cursors.Pointer };
                          iconLayout.AddCentered(new Eto.Forms.ImageView { Size = new Size(12, 12), Image = ResourcesManager.GetImage(iconRef) });
                          iconLayout.Margin(0, 0, 5, 0);
                          return iconLayout;
                        }
                    },
                  Width = 30,
                  MinWidth = 30,
                  MaxWidth = 30
                }
            }
        };
      return layout;
    }

    /// <summary>
    /// Restores a deleted item; where it goes depends on autoOriginal and not on where it was
    /// deleted from.
    /// </summary>
    private void DeletedRequestGrid_CellClick(object sender, GridCellMouseEventArgs e)
    {
      // plus
      if (e.Column == 3)
      {
        var notifyItem = e.Item as Item;
        if (notifyItem != null)
        {
          e.Handled = true;
          data.deleted.Remove(notifyItem);
          // Matching is by id against the first snapshot. For example, an item with id 7 that came
          // in with the auto list goes back to auto after being deleted and restored, while a
          // recipient the user typed goes to manual.
          if (autoOriginal != null && autoOriginal.FirstOrDefault(arg => arg.id == notifyItem.id) != null)
          {
            AddAuto(notifyItem);
          }
          else
          {
            AddManual(notifyItem);
          }
          Refresh();
        }
      }
    }

    /// <summary>
    /// Builds the entry box on top and a scrollable column below it holding the manual, auto and
    /// deleted stacks in that order, then calls Refresh to set the first visibility.
    /// </summary>
    private void InitLayout()
    {
      Padding = 10;
      BackgroundColor = PrilatixColors.DefaultBackground;
      layout = new DynamicLayout();
      // Typed text is accepted only as a valid email address, and then becomes a SearchItem with a
      // null id whose name and email are both that text.
      recipientsSelect = new MultiEntryBox
        {
          ItemSource = searchItems.OfType<IListItem>().ToList(),
          OpenOnBackgroundClick = true,
          Placeholder = Prilatix.Language.Translate("notification_email_hint"),
          AddNewRecordFunc = str =>
            {
              SearchItem item = null;
              if (!string.IsNullOrEmpty(str) && StringUtils.IsValidEmail(str))
              {
                item = new SearchItem
                  {
                    id = null,
                    email = str,
                    name = str
                  };
              }

              // On bad input the user sees the error and the dropdown is reopened; returning null
              // tells the box that no record was created.
              if (item == null)
              {
                MessageBox.Show(Prilatix.Language.Translate("prilatix_wrong_format") + ":\n" + str);
                recipientsSelect.IsDropDownOpen = true;
              }
              return item;
            },
          ContainsItemFunc = (item1, item2) => item2?.Text.ToLower() == item1?.Text.ToLower()
        };

      // grids
      autoRequestGrid = CreateAutoGrid(data.auto);
      // Grids are built before the stacks because each stack's Items initializer takes its grid.
      manualRequestGrid = CreateGrid(data.manual, "ico-close");
      deletedRequestGrid = CreateGrid(data.deleted, "ico-plus");

      // layout
      layout.BeginVertical();
      layout.Add(recipientsSelect, true, true);
      layout.EndVertical();
      var scrollable = layout.BeginScrollable(BorderType.None, new Padding(0,15));
      manualLbl = new Label { Font = FormHelper.PoppinsRegular11, Text = Prilatix.Language.Translate("prilatix_notify_manual")};
      manualStack = new StackLayout()
        {
          HorizontalContentAlignment =  HorizontalAlignment.Stretch,
          Orientation = Orientation.Vertical,
          Padding = new Padding(0, 15),
          Spacing = 15,
          Items =
            {
              manualLbl,
              manualRequestGrid
            }
        };
      autoLbl = new Label { Font = FormHelper.PoppinsRegular11, Text = Prilatix.Language.Translate("prilatix_notify_auto")};
      autoStack = new StackLayout()
        {
          HorizontalContentAlignment =  HorizontalAlignment.Stretch,
          Orientation = Orientation.Vertical,
          Spacing = 15,
          Padding = new Padding(0, 15),
          Items =
            {
              autoLbl,
              autoRequestGrid
            }
        };
      deletedLbl = new Label { Font = FormHelper.PoppinsRegular11, Text = Prilatix.Language.Translate("prilatix_notify_deleted")};
      deletedStack = new StackLayout()
        {
          HorizontalContentAlignment =  HorizontalAlignment.Stretch,
          Orientation = Orientation.Vertical,
          Spacing = 15,
          Padding = new Padding(0, 15),
          Items =
            {
              deletedLbl,
              deletedRequestGrid
            }
        };
      autoStack.FadeInPanel();
      manualStack.FadeInPanel();
      deletedStack.FadeInPanel();
      // The trailing scalable space takes the free height, so the stacks stay packed at the top of
      // the scroll area.
      layout.BeginVertical(xscale: true, yscale: true);
      layout.Add(manualStack, true, false);
      layout.Add(autoStack, true, false);
      layout.Add(deletedStack, true, false);
      layout.AddSpace(true, true);
      layout.EndVertical();
      layout.EndScrollable();
      // Create realizes the begin/end calls into controls; the scrollable's style is set
      // afterwards, once Content holds the built layout.
      layout.Create();

      Content = layout;
      scrollable.Scrollable.Style = "smooth";
      Refresh();
    }

    /// <summary>
    /// Column 3 is the close icon in the manual grid; a hit moves the item to deleted, the same
    /// flow as for auto.
    /// </summary>
    private void ManualRequestGrid_CellClick(object sender, GridCellMouseEventArgs e)
    {
      if (e.Column == 3)
      {
        var item = e.Item as Item;
        if (item != null)
        {
          e.Handled = true;
          data.manual.Remove(item);
          AddDeleted(item);
          Refresh();
        }
      }
    }

    /// <summary>
    /// Turns a picked recipient into a manual Item; entries that are not SearchItem are ignored,
    /// though the selection is still cleared.
    /// </summary>
    private void RecipientsSelect_ItemAdded(object sender, IListItem e)
    {
      // Clearing and reloading leaves the box empty for the next entry, because the recipient now
      // lives in the manual grid.
      recipientsSelect.SelectedValues.Clear();
      recipientsSelect.SelectedItems.Clear();
      recipientsSelect.ReloadItems();
      var searchItem = e as SearchItem;
      if (searchItem != null)
      {
        // type is 1 when the search item has no email and 0 otherwise; notify holds the email, or
        // null or empty when there is none.
        var notifyItem = new Item()
                           {
                             id = searchItem.id,
                             name = searchItem.name,
                             notify = searchItem.email,
                             type = string.IsNullOrEmpty(searchItem.email)? 1 : 0
                           };

        if ((data.manual == null || data.manual.FirstOrDefault(arg => (arg.id.HasValue && arg.id == notifyItem.id) || (!arg.id.HasValue && arg.notify == notifyItem.notify)) == null))
        {
          // Deleted entries are checked too, so a removed recipient comes back only through the
          // restore icon; the auto list is not checked.
          if (data.deleted == null ||
              data.deleted.FirstOrDefault(arg => (arg.id.HasValue && arg.id == notifyItem.id) || (!arg.id.HasValue && arg.notify == notifyItem.notify)) == null)
          {
            AddManual(notifyItem);
            Refresh();
          }
        }
      }
    }
  }
}
