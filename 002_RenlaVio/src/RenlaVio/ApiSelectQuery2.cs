/*
 * ApiSelectQuery2 is the combo-box, database-backed picker whose selection is held as Tokens.
 * Setting DbParams splits it into named query parts. The Value setter queries the table for the
 * given ids and rebuilds Tokens, and the getter returns token ids. PerformSearch runs the same
 * count-and-page queries by DbParams index, then fills the combo box after a short delay.
 */
using Prilatix;
using Eto.Forms;
using ValroRo;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;


namespace RenlaVio
{
    public class ApiSelectQuery2 : ApiSelectBase2
    {
        private string[] dbParams;
        private string filter;
        private string key;
        private string search;
        private string selectedFields;
        private string sort;
        private string table;

        public bool AllowNullValue { get; set; }

        /// <summary>
        /// The array needs at least five entries. The key is taken only when there are exactly six,
        /// so other lengths leave any earlier key in place.
        /// </summary>
        public string[] DbParams
        {
            get { return dbParams; }
            set
            {
                dbParams = value; table = dbParams[0]; selectedFields = dbParams[1];
                filter = dbParams[2]; search = dbParams[3]; sort = dbParams[4];
                if (dbParams.Length == 6)
                {
                    key = dbParams[5];
                }
            }
        }

        /// <summary>
        /// With AllowNullValue set and no tokens, the getter returns null. Otherwise it returns a
        /// list of Ids, or the first Id in single mode.
        /// </summary>
        public override object Value
        {
            get
            {
                if (Multiple)
                {
                    if (AllowNullValue)
                    {
                        if (Tokens == null || Tokens.Count == 0)
                        {
                            return null;
                        }
                    }
                    return Tokens.Select(arg => { return arg.Id; }).ToList();
                }
                else
                {
                    if (AllowNullValue)
                    {
                        if (Tokens == null || Tokens.Count == 0)
                        {
                            return null;
                        }
                    }
                    return Tokens.Select(arg => { return arg.Id; }).FirstOrDefault();
                }
            }
            // A null value keeps the current tokens. Any other value clears them and reloads them
            // from the database.
            set
            {
                if (Multiple)
                {
                    HandleMulti(value);
                }
                else
                {
                    HandleSingle(value);
                }
            }
        }

        public ApiSelectQuery2()
        {
        }

        /// <summary>
        /// The method is async void and is not awaited. A changed text restarts paging at offset 0,
        /// and the count falls back to -1 on failure.
        /// </summary>
        protected override async void PerformSearch(string text)
        {
            string searchFor = Prilatix.StringUtils.RemoveDiacritics(text);
            if (searchFor != lastQuery)
            {
                limitOffset = 0;
            }
            string clim = " " + DbParams[4] + " LIMIT " + limit.ToString() + " OFFSET " + limitOffset.ToString();
            if (string.IsNullOrEmpty(searchFor))
            {
                try
                {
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
                // A #searchfor# template is filled inline with quotes doubled; otherwise a bound
                // LIKE ? with "%text%" is used.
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
            lastQuery = searchFor;
            // The wait comes after both queries and before the combo box is cleared and refilled.
            await Task.Delay(50);
            comboBox.Items.Clear();
            // Duplicate id strings collapse into one row, and the first one is kept.
            comboBox.Items.AddRange(VisibleItems.Select(arg => new ListItem
            {
                Key = arg.id.ToString(),
                Text = arg.value
            }).DistinctBy(arg => arg.Key).ToList());
        }

        /// <summary>
        /// Null or 0 leaves the tokens as they are. A single int is wrapped, so 3 produces "IN
        /// (3)". Any value that is neither an int nor a List&lt;int&gt; makes the cast throw. The
        /// key column is used when set, otherwise the filter column.
        /// </summary>
        private void HandleMulti(object value)
        {
            if (value == null || value.Equals(0))
            {
                return;
            }
            if (value is int v)
            {
                value = new List<int>() { v };
            }
            List<InovaObject> selected = null;
            Tokens.Clear();
            selected = PrilatixRepository.Query<ObjectId>("SELECT " + selectedFields + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(key) ? filter : key) + " IN (" + string.Join(",", ((List<int>)value)) + ")").Select(arg =>
            {
                return new InovaObject
                {
                    id = arg.id,
                    value = arg.value
                };
            }).ToList();
            if (selected != null && selected.Count > 0)
            {
                foreach (var item in selected)
                {
                    Tokens.Add(new Token(item, 120) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor});
                }
            }
        }

        /// <summary>
        /// The value is bound to ? and compared with the key column if one is set, otherwise with
        /// the filter column. Only the first returned row becomes a token.
        /// </summary>
        private void HandleSingle(object value)
        {
            if (value == null)
            {
                return;
            }
            InovaObject selected = null;
            Tokens.Clear();
            selected = PrilatixRepository.Query<ObjectId>("SELECT " + selectedFields + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(key) ? filter : key) + " = ? ", value).Select(arg => new InovaObject
            {
                id = arg.id,
                value = arg.value
            }).FirstOrDefault();
            if (selected != null)
            {
                Tokens.Add(new Token(selected, 120) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor });
            }
        }
    }
}
