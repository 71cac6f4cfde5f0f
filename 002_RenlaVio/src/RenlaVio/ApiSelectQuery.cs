/*
 * ApiSelectQuery is a paged database picker driven by DbParams, showing up to 20 rows per page in
 * CdeskListBox. PerformSearch builds a count query and a page query from the DbParams pieces, maps
 * rows to InovaObject, and lists them in one of three cell styles. It then updates the paging
 * label. Next and Prev shift the shared offset and rerun the search with the current SearchBox
 * text, while lastQuery lets a changed search restart at the first page.
 */
using Prilatix;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    public class ApiSelectQuery : ApiSelectBase
    {
        /// <summary>
        /// Read by position: [0] table, [1] selected columns, [2] column used in the NOT IN clause,
        /// [3] search column or a template containing #searchfor#, [4] text appended after the
        /// WHERE clause before LIMIT.
        /// </summary>
        public string[] DbParams { get; set; }

        /// <summary>
        /// Page size used in LIMIT and in the Next/Prev step.
        /// </summary>
        private int limit = 20;
        /// <summary>
        /// Diacritic-stripped text of the previous search, compared on each search to decide
        /// whether to reset the offset.
        /// </summary>
        private string lastQuery;
        private int limitOffset = 0;
        /// <summary>
        /// Set to -1 when the count query fails.
        /// </summary>
        private int totalRecords = 0;

        public ApiSelectQuery(bool useWrapLayout = false) : base(useWrapLayout)
        {
        }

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

        /// <summary>
        /// With limit 20 and totalRecords 45, the offset moves 0 → 20 → 40. At 40, the next value
        /// of 60 is not below 45, so it stays. A count of -1 blocks any move.
        /// </summary>
        public override void Next()
        {
            int off = limitOffset + limit;
            if (off < totalRecords)
            {
                limitOffset = off;
                PerformSearch(SearchBox.Text);
            }
        }

        /// <summary>
        /// From 20 the offset drops to 0. At 0 the result would be -20, so nothing happens.
        /// </summary>
        public override void Prev()
        {
            int off = limitOffset - limit;
            if (off >= 0)
            {
                limitOffset = limitOffset - limit;
                PerformSearch(SearchBox.Text);
            }
        }

        /// <summary>
        /// Runs only when DbParams[0] is "user" in any letter case. Every exception is swallowed.
        /// If the user lookup throws after the dictionary is created, it stays empty, and later
        /// calls skip it because it is no longer null.
        /// </summary>
        protected override void FillQueryUserProperties(InovaObject item)
        {
            try
            {
                if (DbParams[0].ToLower() == "user")
                {
                    // Runs only when customFields is null; a new dictionary takes the user's fields.
                    if (item.customFields == null)
                    {
                        item.customFields = new Dictionary<object, object>();
                        var user = PrilatixRepository.GetItem<User>(Convert.ToInt32(item.id));
                        item.customFields.Add("type", user.type);
                        item.customFields.Add("name", user.name);
                        item.customFields.Add("isGroup", user.Is_group);
                        item.customFields.Add("locked", false);
                        item.customFields.Add("auto", false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A search text that differs from lastQuery resets the offset to 0. Next and Prev pass the
        /// same text, so they keep their offset.
        /// </summary>
        protected override void PerformSearch(string text)
        {
            string searchFor = Prilatix.StringUtils.RemoveDiacritics(text);
            if (searchFor != lastQuery)
            {
                limitOffset = 0;
            }
            // With DbParams[4] set to "ORDER BY name" and offset 40, this yields " ORDER BY name
            // LIMIT 20 OFFSET 40".
            string clim = " " + DbParams[4] + " LIMIT " + limit.ToString() + " OFFSET " + limitOffset.ToString();
            if (string.IsNullOrEmpty(searchFor))
            {
                try
                {
                    // The count is aliased as id so that it fits the ObjectId row type.
                    totalRecords = PrilatixRepository.Query<ObjectId>("SELECT count(*) as id FROM " + DbParams[0] + " WHERE " + DbParams[2] + " NOT IN ()").First().id;
                }
                catch
                {
                    totalRecords = -1;
                }
                var list = PrilatixRepository.Query<ObjectId>("SELECT " + DbParams[1] + " FROM " + DbParams[0] + " WHERE " + DbParams[2] + " NOT IN ()" + clim).Select(arg => { return new InovaObject
                {
                    id = arg.id,
                    value = arg.value
                }; }).ToList();
                VisibleItems = list;
            }
            else
            {
                string qfilter = "";
                object[] qargs = new object[0];
                // Two search modes exist. A template has #searchfor# replaced inline with single
                // quotes doubled, so O'Neil becomes O''Neil. Otherwise the column is matched with
                // LIKE ? and the bound argument "%text%".
                if (DbParams[3].ToLower().Contains("#searchfor#"))
                {
                    qfilter = " WHERE " + DbParams[3].Replace("#searchfor#", searchFor.Replace("'", "''"));
                }
                else
                {
                    qfilter = " WHERE " + DbParams[3] + " LIKE ?";
                    qargs = new object[] { "%" + searchFor + "%" };
                }
                try
                {
                    totalRecords = PrilatixRepository.Query<ObjectId>("SELECT  count(*) as id FROM " + DbParams[0] + qfilter, qargs).First().id;
                }
                catch
                {
                    totalRecords = -1;
                }
                var list = PrilatixRepository.Query<ObjectId>("SELECT " + DbParams[1] + " FROM " + DbParams[0] + qfilter + clim, qargs).Select(arg => { return new InovaObject
                {
                    id = arg.id,
                    value = arg.value
                }; }).ToList();
                VisibleItems = list;
            }

            CdeskListBox.Items.Clear();

            var data = new List<IListItem>();
            switch (CellStyle)
            {
                // Reloads full Company rows from the same table for the ids on the page. All ids
                // must be boxed ints.
                case CellStyle.Columns:
                {
                    data.AddRange(PrilatixRepository.Query<Company>("SELECT * FROM " + DbParams[0] + " WHERE id in ( " + string.Join(",", VisibleItems.Select(arg => { return (int)arg.id; }).ToList()) + " ) ").ToList());
                        break;
                    }
                case CellStyle.UserSelect:
                {
                    // Group users (type 'G') sort after the others, and each part is sorted by
                    // name.
                    string addon = " ORDER BY CASE WHEN ( User.type='G' ) THEN 1 ELSE 0 END, User.name ";

                    data.AddRange(PrilatixRepository.Query<User>("SELECT * FROM User WHERE id in ( " + string.Join(",", VisibleItems.Select(arg => { return (int)arg.id; })) + " ) " + addon).ToList());
                        break;
                    }
                default:
                {
                    foreach (var item in VisibleItems)
                    {
                        data.Add(new ListItem
                        {
                            Key = item.id.ToString(),
                            Text = item.value
                        });
                    }
                        break;
                    }
            }
            CdeskListBox.Items.AddRange(data);
            // Saved only after the list is filled, so the next call compares against this search.
            lastQuery = searchFor;
            // The no-results message row is added only in Columns style. Other styles show an
            // empty list.
            if (CellStyle == CellStyle.Columns)
            {
                if (CdeskListBox.Items == null || CdeskListBox.Items.Count == 0)
                {
                    CdeskListBox.Items.Add(new ListItem() { Text = Prilatix.Language.Translate("cm_no_items_filter") });
                }
            }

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
            SetPagingCount();
        }

        /// <summary>
        /// With offset 40 and total 45, the label reads from 40, to 45, total 45. When the count
        /// fails, totalRecords is -1, so "to" also shows -1.
        /// </summary>
        private void SetPagingCount()
        {
            int to = System.Math.Min(limitOffset + limit, totalRecords);
            PagingLbl.Text = Prilatix.Language.Translate("cdesk_default_from")
                + ": " + limitOffset.ToString() + "   "
                + Prilatix.Language.Translate("cdesk_default_to") + ": " + to.ToString()
                + "   " + Prilatix.Language.Translate("cdesk_default_total")+ ": " + totalRecords.ToString();
        }
    }
}
