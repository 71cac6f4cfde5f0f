/*
 * Runs paged database lookups for a token picker and lists the rows in the base class's table. The
 * constructor stores a five-entry parameter array: table, column list, a column for a NOT IN
 * filter, a search column or template, and a trailing clause. It then runs the first search.
 * PerformSearch builds SQL from that array and the typed text. A new text replaces the list, while
 * ScrolledToEnd advances the offset so later pages are appended.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    public class DialogQueryToken : DialogTokenBase
    {
        protected string[] DbParams { get; set; }
        public DialogQueryToken(Control parentView, string[] dataset, List<InovaObject> selectedObjects, bool allowMultipleTokens = true, bool allowDuplicates = false, bool hasPositiveButton = false)
            : base(parentView, selectedObjects, allowMultipleTokens, allowDuplicates, hasPositiveButton)
        {
            DbParams = dataset;
            // DbParams must be assigned before this call because PerformSearch reads it.
            PerformSearch();
        }

        public string lastQuery = null;
        public int limit = 20;
        /// <summary>
        /// Page size and the offset of the page to load next; a changed search text puts the offset
        /// back to zero.
        /// </summary>
        public int limitOffset = 0;

        protected override void FillQueryUserProperties(InovaObject item)
        {
            try
            {
                // Only user-table tokens get extra fields, and only once, since items with
                // customFields already set are skipped. Exceptions are swallowed; if the lookup
                // throws, customFields stays an empty dictionary and is not filled on later calls.
                if (DbParams[0].ToLower() == "user")
                {
                    if (item.customFields == null)
                    {
                        item.customFields = new Dictionary<object, object>();
                        var values = PrilatixRepository.GetItem<User>(Convert.ToInt32(item.id));
                        item.customFields.Add("type", values.type);
                        item.customFields.Add("name", values.name);
                        item.customFields.Add("isGroup", values.Is_group);
                        item.customFields.Add("locked", false);
                        item.customFields.Add("auto", false);
                    }
                }
            }
            catch { }
        }
        protected override void PerformSearch()
        {
            // Lowercasing and stripping diacritics make the comparison with lastQuery and the
            // search text independent of case and accents in what was typed.
            var _query = AutoCompleteTextView.Text.ToLower();
            _query = StringUtils.RemoveDiacritics(_query);

            if (_query != lastQuery)
            {
                limitOffset = 0;
            }

            // Both queries end with the fifth entry plus paging, for example the fifth entry
            // followed by LIMIT 20 OFFSET 40 on the third page.
            var query = $" {this.DbParams[4]}" + " LIMIT " + limit.ToString() + " OFFSET " + limitOffset.ToString();

            if (string.IsNullOrEmpty(_query))
            {
                var values = PrilatixRepository.Query<ObjectId>($"SELECT {this.DbParams[1]} FROM {this.DbParams[0]} WHERE {this.DbParams[2]} NOT IN ()" + query).Select((arg) => new InovaObject
                {
                    id = arg.id,
                    value = arg.value,
                }).ToList();

                // Offset zero is a first page and replaces the list; later pages are appended to
                // what earlier scrolls loaded.
                if (limitOffset == 0)
                {
                    this.ValuesSearch = values;
                }
                else
                {
                    if (ValuesSearch == null)
                    {
                        ValuesSearch = new List<InovaObject>();
                    }
                    ValuesSearch.AddRange(values);
                }
            }
            else
            {        
                // Single quotes are doubled because the text goes inside a quoted SQL literal, so
                // o'brien becomes o''brien.
                var escapedQuery = _query.Replace("'", "''");
                var queryFor = "";
                // With the #searchfor# marker, the fourth entry is a template and the text is
                // substituted into it. Otherwise the fourth entry is treated as a column matched
                // with LIKE '%text%'.
                if (DbParams[3].ToLower().Contains("#searchfor#"))
                {
                    queryFor = " WHERE " + DbParams[3].Replace("#searchfor#", escapedQuery);
                }
                else
                {
                    queryFor = " WHERE " + DbParams[3] + " LIKE '%" + escapedQuery + "%'";
                }

                var values = PrilatixRepository.Query<ObjectId>($"SELECT {this.DbParams[1]} FROM {this.DbParams[0]}" + queryFor + query).Select((arg) => new InovaObject
                {
                    id = arg.id,
                    value = arg.value,
                }).ToList();

                if (limitOffset == 0)
                {
                    this.ValuesSearch = values;
                }
                else
                {
                    if (ValuesSearch == null)
                    {
                        ValuesSearch = new List<InovaObject>();
                    }
                    ValuesSearch.AddRange(values);
                }
            }

            // The table is rebuilt from the whole accumulated list each time, so appended pages
            // appear below earlier rows.
            Table.Items.Clear();
            var tableItems = new List<IListItem>();

            foreach (var item in ValuesSearch)
            {
                tableItems.Add(new ListItem
                {
                    Key = item.id.ToString(),
                    Text = item.value
                });
            }

            Table.Items.AddRange(tableItems);

            lastQuery = _query;

            // If nothing matched, a single keyless row with a translated message is shown instead.
            if (Table.Items == null || Table.Items.Count == 0)
            {
                Table.Items.Add(new ListItem { Text = Language.Translate("cm_no_items_filter") });
            }

            // In single-token mode the current token's row is reselected; with no token the
            // indexing throws and is ignored.
            if (!allowMultipleTokens)
            {
                try
                {
                    Table.SelectedKey = Tokens[0].id.ToString();
                }
                catch { }
            }
        }

        protected override void Save()
        {
            InovaObject selected = null;
            try
            {
                selected = Tokens[0];
            }
            catch { }

            // Only a single-token choice with an integer id is passed on, together with the
            // lowercased table name.
            if (!allowMultipleTokens && selected != null)
            {
                if (selected.id is int)
                {
                    var id = (int)selected.id;
                    ObjectSelectedCounter.Update(DbParams[0].ToLower(), id);
                }
            }
        }

        protected override void ScrolledToEnd()
        {
            if (ValuesSearch != null)
            {
                // Loading continues while the list holds at least as many rows as the offset. Page
                // one returns 20, and 20 >= 0 moves the offset to 20. Page two returns 5, and 25
                // >= 20 moves it to 40. That query returns nothing, so 25 < 40 stops further
                // loads.
                if (ValuesSearch.Count >= limitOffset)
                {
                    limitOffset += limit;
                    PerformSearch();
                }
            }
        }
    }
}
