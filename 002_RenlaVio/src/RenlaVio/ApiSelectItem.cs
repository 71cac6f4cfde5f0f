/*
 * ApiSelectItem filters an in-memory list of InovaObject entries by typed text and fills
 * CdeskListBox with the matches. Init rebuilds the token row from SelectedItems, and PerformSearch
 * turns Items into VisibleItems and then into list rows. The list has no paging, so Next and Prev
 * do nothing.
 */
using System.Linq;
using Prilatix;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    public class ApiSelectItem : ApiSelectBase
    {
        /// <summary>
        /// Source list for every search. A blank search copies it into VisibleItems as is. A
        /// non-blank search calls Where on it directly, so it must be set before the user types.
        /// </summary>
        public System.Collections.Generic.List<InovaObject> Items { get; set; }

        public ApiSelectItem(bool useWrapLayout = false) : base(useWrapLayout)
        {
        }

        /// <summary>
        /// Clears ControlLayout and, when it is a WrapPanel, that panel's own items, then adds one
        /// token per selected entry before the placeholder check.
        /// </summary>
        public override void Init()
        {
            ControlLayout?.Items.Clear();
            if (ControlLayout is WrapPanel panel)
            {
                panel.Items.Clear();
            }
            foreach (var item in SelectedItems)
            {
                AddToken(item, true);
            }
            CheckPlaceholder();
        }

        public override void Next()
        {
        }

        public override void Prev()
        {
        }

        protected override void FillQueryUserProperties(InovaObject item)
        {
        }

        /// <summary>
        /// Both sides are lowercased and stripped of diacritics before a substring test, so "Éva"
        /// becomes "eva" and matches a value such as "Névai", which becomes "nevai".
        /// </summary>
        protected override void PerformSearch(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                VisibleItems = Items;
            }
            else
            {
                string searchFor = text.ToLower();
                searchFor = Prilatix.StringUtils.RemoveDiacritics(searchFor);
                VisibleItems = Items.Where(arg => { return Prilatix.StringUtils.RemoveDiacritics(arg.value.ToLower()).Contains(searchFor); }).ToList();
            }
            // Items may be unset, so a blank search can leave VisibleItems null; an empty list
            // keeps the later Select and foreach working.
            if (VisibleItems == null)
            {
                VisibleItems = new System.Collections.Generic.List<InovaObject>();
            }
            CdeskListBox.Items.Clear();

            var data = new System.Collections.Generic.List<IListItem>();
            switch (CellStyle)
            {
                // Reloads full User rows for the visible ids, with group users (type 'G') after
                // all others and each part sorted by name. The list then follows that order, not
                // the order of Items, and every id must hold a boxed int for the cast.
                case CellStyle.UserSelect:
                {
                        string addon = " ORDER BY CASE WHEN ( User.type='G' ) THEN 1 ELSE 0 END, User.name ";

                    data.AddRange(PrilatixRepository.Query<User>("SELECT * FROM User WHERE id in ( " + string.Join(",", VisibleItems.Select(arg => { return (int)arg.id; })) +" ) " + addon).ToList());
                        break;
                    }
                default:
                {
                    foreach (var item in VisibleItems)
                    {
                        data.Add(new ListItem()
                        {
                            Key = item.id.ToString(),
                            Text = item.value
                        });
                    }
                        break;
                    }
            }
            CdeskListBox.Items.AddRange(data);
            // When nothing matches, one translated message row with no Key is shown in place of
            // results.
            if (CdeskListBox.Items == null || CdeskListBox.Items.Count == 0)
            {
                CdeskListBox.Items.Add(new ListItem() { Text = Prilatix.Language.Translate("cm_no_items_filter") });
            }

            // In single-token mode on Android, this preselects the current choice first by key and
            // then by index. Each attempt has its own try, so a failure in the first does not stop
            // the second.
            if (!AllowMultipleTokens && SelectedItems.Count > 0)
            {
                if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Android)
                {
                    try
                    {
                        CdeskListBox.SelectedKey = SelectedItems[0].id.ToString();
                    }
                    catch
                    {

                    }
                    try
                    {
                        var selected = SelectedItems[0];
                        if (selected != null)
                        {
                            CdeskListBox.SelectedIndex = CdeskListBox.Items.IndexOf(selected);
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
    }
}
