/*
 * Describes one grid column. It sets how the header text is formatted, produces cell values,
 * images, colours and edit fields through delegate properties, and turns the column's quick
 * filters into SQL. A concrete subclass passes a key to the protected constructor, and the owning
 * configuration fills the delegates and filter settings through object initializers. The IListItem
 * members let a column serve as a dropdown entry, with Key and Text preferring altKey and
 * AltTitle. QuickFilterRecords feeds SerializeQuickFilter, which builds a parenthesised WHERE
 * fragment, and SerializeQuickFilterUserFriendly, which builds a readable summary; both read the
 * same column settings.
 */
using ValroRo;
using System;
using System.Collections.Generic;
using Cdesk.GRPC;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prilatix;
using Eto.Forms;
using Eto.Drawing;
using SQLite;
using Grpc.Core;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// Only the members without JsonIgnore (key, Enabled, Width, Order, the three quick filter
    /// members, CustomEnumId and IsRightAligned) take part in Newtonsoft serialization, so a saved
    /// column layout carries just these values.
    /// </summary>
    public abstract class PrilatixColumn : IListItem
    {
        [Newtonsoft.Json.JsonIgnore]
        private string title;
        [Newtonsoft.Json.JsonIgnore]
        private string altTitle;

        /// <summary>
        /// Column identifier given to the constructor. SerializeQuickFilter uses it as the SQL
        /// column expression unless altKey replaces it, so it must be a usable column reference
        /// such as "Wall.title".
        /// </summary>
        public string key { get; protected set; }

        /// <summary>
        /// When set, it replaces key as the dropdown Key. While PropertyId is 0 it also replaces
        /// key as the SQL expression in filters, so a column shown by user name can filter on
        /// "User.id".
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string altKey { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string sortKey { get; set; }

        public bool Enabled { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Highlighted { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool DisabledByAcl { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool DisabledInFilter { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool DisableSort { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public int DefaultWidth { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsHtml { get; set; }

        public int Width { get; set; }

        int order;
        public int Order
        {
            get
            {
                return order;
            }
            set { order = value; }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool ShowTooltip { get; set; }

        /// <summary>
        /// Decides how SerializeQuickFilter renders empty checks and values. Date also treats
        /// datetime('0001-01-01 00:00:00') as empty, String and Tag treat '' as empty, ObjectJson
        /// wraps the value with JsonObjectKey, and Tag wraps it in semicolons.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public FilterType FilterType { get; set; }

        /// <summary>
        /// Used only with FilterType.ObjectJson, where a value is prefixed by the quoted key. For
        /// example, key status and value 3 become "status": 3, and with Contains the pattern is
        /// '%"status": 3%', which matches the pair inside stored JSON text.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string JsonObjectKey { get; set; }

        /// <summary>
        /// Lookup list of id/value pairs. When it is non-empty, the readable filter summary shows
        /// the value whose id string equals the filter value.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<InovaObject> DataSet { get; set; }

        /// <summary>
        /// Describes the lookup query for the readable summary: index 0 is the table, index 1 the
        /// select list, and index 2 the condition ending in the compared column. When the array has
        /// exactly six entries, index 5 replaces index 2.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string[] DataQuery { get; set; }

        /// <summary>
        /// For Object, ObjectQuery and ObjectJson filters, it decides whether empty means ''
        /// (String) or 0 (Number); any other DataType falls back to a bare is null test.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DataType DataType { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool HighlightDueTerms { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string EditFieldPrefix { get; set; }

        /// <summary>
        /// A positive value lets getKey rewrite the operand after the last " and " in the key,
        /// wrapping it in CAST or datetime().
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int BasePropertyId { get; set; }

        /// <summary>
        /// When positive, SerializeQuickFilter nests the conditions in an id IN (SELECT ...)
        /// subquery, and getKey stops substituting altKey for key.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int PropertyId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public CustomProperty.PropertyDataType BasePropertyDataType { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Action<object> NavigationAction { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public List<string> Suggestions { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool ShowImageWithText { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, List<InovaObject>> NavigationItems { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, object> GetData { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Action<object, object> SetData { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, object> GetId
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, string> CustomTooltip { get; set; }


        [Newtonsoft.Json.JsonIgnore]
        public RenlaVio.Cells.Grid.PrilatixGridColumn GridColumn { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Cell GridDataCell { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public RenlaVio.Cells.Grid.PrilatixGridColumn HeaderColumn { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Func<ObjectBaseManager, FormCell> EditField {get;set;}

        [Newtonsoft.Json.JsonIgnore]
        public Func<ObjectBaseManager, int, int, FormCell> EditCustomField {get;set;}

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, Image> GetImage { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Func<object, bool, bool, Color?> GetBackground { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Func<object, Color?> GetForeground { get; set; }

        //IListItem property for dropdowns
        [Newtonsoft.Json.JsonIgnore]
        public string Text
        {
            // The dropdown text prefers AltTitle when it is non-empty, otherwise Title; the setter
            // ignores assigned values, so the text changes only through those two properties.
            get
            {
                if (!string.IsNullOrEmpty(AltTitle))
                {
                    return AltTitle;
                }
                return Title;
            }
            set
            {
            }
        }

        //IListItem property for dropdowns
        [Newtonsoft.Json.JsonIgnore]
        public string Key
        {
            // Chooses the identifier the same way Text chooses its text: altKey wins when
            // non-empty, otherwise key.
            get
            {
                if (!string.IsNullOrEmpty(altKey))
                {
                    return altKey;
                }
                return key;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string ServerColKey { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [SQLite.Ignore]
        public object id
        {
            // Returns Key as the list item id; assignments have no effect, and SQLite skips the
            // member.
            get
            {
                return Key;
            }

            set
            {
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        [SQLite.Ignore]
        public string value
        {
            get
            {
                return Text;
            }

            set
            {
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        [SQLite.Ignore]
        public Dictionary<object, object> customFields
        {
            // Reports no custom fields; callers receive null rather than an empty dictionary.
            get
            {
                return null;
            }

            set
            {
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string Title
        {
            get
            {
                return title;
            }

            // With formatting on, a non-empty title is lowercased, stripped of every colon and
            // given an upper-case first letter, so "Created At:" becomes "Created at". With
            // formatTitle false, the value is stored as given.
            set
            {
                title = value;
                if (!string.IsNullOrEmpty(title) && formatTitle)
                {
                    //Removing ":" from the title as well as self formating the text
                    title = title.ToLower().Replace(":", "");
                    title = title.Substring(0, 1).ToUpper() + title.Substring(1);
                }
            }
        }

        /// <summary>
        /// Set only in the constructor; it switches the normalising in the Title and AltTitle
        /// setters.
        /// </summary>
        private bool formatTitle;

        [Newtonsoft.Json.JsonIgnore]
        public Func<object, List<RequestToCIRelations>> CiToRequestLink { get; set; }

        /// <summary>
        /// This is responsible for filtering with column
        /// </summary>
        public List<GridColumnFilterRecord> QuickFilterRecords { get; set; }

        /// <summary>
        /// This is a human readable version of filtering
        /// </summary>
        public string QuickFilter { get; set; }

        /// <summary>
        /// Extra join for envoling relations tables
        /// </summary>
        public string QuickFilterExtraJoin { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool CM_IT_MONITORING { get; set; }
        
        /// <summary>
        /// Checked only for PropertyColumn instances. The value 3 makes getKey cast the compared
        /// operand to NUMERIC, while 4 and 20 make getValue quote the value as text even when it
        /// looks like an integer.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int BasePropertyType { get; set; }

        public int CustomEnumId { get; set; }
        public bool IsRightAligned { get; set; }

        /// <summary>
        /// Builds display text for the column's filters. Each record shows its operand text in
        /// lower case, and every operand except the two null checks appends the quoted display
        /// value. The result is "" with no records; otherwise it is prefixed with Title and ": ".
        /// </summary>
        public string SerializeQuickFilterUserFriendly()
        {
            // Turns a stored filter value into display text. A non-empty DataSet is searched
            // first, then a database lookup through DataQuery is tried, and otherwise the raw
            // value is used; a DataSet miss gives null, shown as empty quotes.
            object getValue(GridColumnFilterRecord record)
            {
                if (DataSet != null && DataSet.Count > 0)
                {
                    return DataSet.FirstOrDefault(arg => arg.id?.ToString() == record.Value?.ToString())?.value;
                }else if (DataQuery != null && DataQuery.Length > 0)
                {
                    string alt = "";
                    if (DataQuery.Length == 6)
                    {
                        alt = DataQuery[5];
                    }
                    // With the User query from WallColumns this runs SELECT id, name as value FROM
                    // User WHERE status='A' and id = ? with the record value bound as the
                    // parameter, and shows the first row's value.
                    return PrilatixRepository.Query<ObjectId>("SELECT " + DataQuery[1] + " FROM " + DataQuery[0] + " WHERE " + (string.IsNullOrEmpty(alt) ? DataQuery[2] : alt )+ " = ? ", record.Value)
                    .Select(arg => new InovaObject() { id = arg.id, value = arg.value }).FirstOrDefault()?.value;
                }
                return record.Value;
            }
            if (QuickFilterRecords == null || QuickFilterRecords.Count == 0)
            {
                return "";
            }

            string filter = "";
            foreach (var item in QuickFilterRecords)
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    // The separator goes before every record except the first and uses that
                    // record's own Operator icon text, or " | " when it has none, so each operator
                    // links a record to the one before it.
                    filter = filter + " " + (item.Operator != null ? " " + item.Operator.GetTextIcon() + " " : " | ") + " ";
                }
                switch (item.Operand.operand)
                {
                    case Operand.IsNull:
                        filter = filter + " " + item.Operand.Text.ToLower();
                        break;
                    case Operand.IsNotNull:
                        filter = filter + " " + item.Operand.Text.ToLower();
                        break;
                    default:
                        // For example, an operand with text "Equals" and value 5, on a DataSet
                        // column where id 5 maps to "News", appends " equals 'News'".
                        filter = filter + " " + item.Operand.Text.ToLower() + " '" + getValue(item)?.ToString() + "'";
                        break;
                }
            }

            return Title + ": " + filter;
        }

        /// <summary>
        /// Serializes all quick filters for the column to single SQL query that can be marged with other columns quick filters... 
        /// </summary>
        /// <returns>Will ALWAYS return somthing</returns>
        public (string, string) SerializeQuickFilter()
        {
            // Builds the emptiness test for this column's FilterType, using the same key
            // expression as the other operands.
            string getIsNull(GridColumnFilterRecord item)
            {
                switch (this.FilterType)
                {
                    case FilterType.Date:
                        return "("+getKey(item)+" is null OR "+getKey(item)+" = datetime('0001-01-01 00:00:00'))";
                    case FilterType.String:
                        return "(" + getKey(item)  + " is null OR "+getKey(item) +" = '')";
                    case FilterType.Object:
                    case FilterType.ObjectQuery:
                    case FilterType.ObjectJson:
                        if (this.DataType == DataType.String)
                        {
                            return "(" + getKey(item) + " is null OR " + getKey(item) + " = '')";
                        }
                        else if (this.DataType == DataType.Number)
                        {
                            return "(" + getKey(item) + " is null OR " + getKey(item) + " = 0)";
                        }
                        break;
                    case FilterType.Tag:
                        return "(" + getKey(item) + " is null OR " + getKey(item) + " = '')";
                }
                return getKey(item) + " is null ";               
            }
            // Negates getIsNull term by term: is null becomes is not null, OR becomes AND, and
            // each sentinel comparison is inverted.
            string getIsNotNull(GridColumnFilterRecord item)
            {
                switch (this.FilterType)
                {
                    case FilterType.Date:
                        return "(" + getKey(item) + " is not null AND " + getKey(item) + " != datetime('0001-01-01 00:00:00'))";
                    case FilterType.String:
                        return "(" + getKey(item) + " is not null AND " + getKey(item) + " != '')";
                    case FilterType.Object:
                    case FilterType.ObjectQuery:
                    case FilterType.ObjectJson:
                        if (this.DataType == DataType.String)
                        {
                            return "(" + getKey(item) + " is not null AND " + getKey(item) + " != '')";
                        }
                        else if (this.DataType == DataType.Number)
                        {
                            return "(" + getKey(item) + " is not null AND " + getKey(item) + " != 0)";
                        }
                        break;
                    case FilterType.Tag:
                        return "(" + getKey(item) + " is not null AND " + getKey(item) + " != '')";
                }
                return getKey(item) + " is not null ";
            }
            // Picks the SQL expression. altKey is used over key only while PropertyId is 0; the
            // key is then lowercased and rewritten when the property type is 3 or the filter value
            // is a DateTime.
            string getKey (GridColumnFilterRecord item)
            {
                string key = this.key;
                if (!string.IsNullOrEmpty(this.altKey) && this.PropertyId == 0)
                {
                    key = altKey;
                }

                if (this is PropertyColumn)
                {
                    if (BasePropertyType == 3)
                    {
                        key = key.ToLower();
                        // Only the text after the last " and " is the compared operand. For
                        // example, "p.base_id = 7 and p.value" becomes "p.base_id = 7 and
                        // CAST(p.value as NUMERIC)", so the value compares as a number.
                        if (key.Contains(" and ") && BasePropertyId > 0)
                        {
                            var idx = key.LastIndexOf(" and ");
                            key = key.Substring(0, idx) + " and CAST(" + key.Substring(idx + 5) + " as NUMERIC)";
                        }
                    }
                }
                // A DateTime value sends the column through SQLite datetime() to match the
                // datetime('...') literal from getValue. Without a positive BasePropertyId the
                // whole key is wrapped, so "Wall.insert_date" becomes datetime(wall.insert_date).
                if (item.Value is DateTime)
                {
                    key = key.ToLower();
                    if (key.Contains(" and ") && BasePropertyId > 0)
                    {
                        var idx = key.LastIndexOf(" and ");
                        key = key.Substring(0, idx) + " and datetime(" + key.Substring(idx + 5) + ")";
                    }
                    else
                    {
                        key = "datetime(" + key + ")";
                    }
                }

                return key;
            }
            // Renders the right-hand literal, and the order of checks matters. Tag and Contains
            // patterns are handled first, then forced text for property types 4 and 20, then bare
            // integers and datetime literals. Everything else is single-quoted with embedded
            // quotes doubled, so O'Neil becomes 'O''Neil'.
            string getValue(GridColumnFilterRecord item)
            {
                object pVal = item.Value;
                if (this.FilterType == FilterType.ObjectJson)
                {
                    pVal = "\"" + this.JsonObjectKey + "\": " + item.Value?.ToString();
                }
                if (this.FilterType == FilterType.Tag)
                {
                    // A tag matches only between semicolons: the pattern '%;a;%' finds a in
                    // ";a;b;" but not in ";ab;".
                    return "'%;" + item.Value?.ToString()?.Replace("'", "''") + ";%'";
                }
                switch (item.Operand.operand)
                {
                    case Operand.Contains:
                    case Operand.NotContains:
                        // Contains and NotContains wrap the value in % wildcards, including an
                        // ObjectJson key/value pair.
                        return "'%" + pVal?.ToString()?.Replace("'", "''") + "%'";
                }

                if(this is PropertyColumn)
                {
                    if (BasePropertyType == 4 || BasePropertyType == 20)
                    {
                        return "'" + pVal?.ToString()?.Replace("'", "''") + "'";
                    }
                }
                // A value such as "42" is emitted bare as 42, while "4.5" fails Int32 parsing and
                // falls through to be quoted as '4.5'.
                if (Int32.TryParse(pVal?.ToString(), out int opVal))
                {
                    return pVal?.ToString() ?? "";
                }
                else if (pVal is DateTime)
                {
                    DateTime dt = (DateTime)pVal;
                    return "datetime('" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                }
                else
                {
                    return "'" + pVal?.ToString()?.Replace("'", "''") + "'";
                }
            }
            // With no records the result is two empty strings. Otherwise the first item holds the
            // joined conditions in parentheses, and the second item is returned empty here too.
            if (this.QuickFilterRecords == null || this.QuickFilterRecords.Count == 0)
            {
                return ("", "");
            }

            string filter = "";
            foreach (var item in this.QuickFilterRecords)
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    // Records are joined with the current record's Operator key, or OR when it has
                    // none. Null checks come from getIsNull and getIsNotNull; every other operand
                    // is written as key, operand key and literal.
                    filter = filter + " "+ (item.Operator != null ? item.Operator.Key : " OR " )+" ";
                }
                switch (item.Operand.operand)
                {
                    case Operand.IsNull:
                        filter = filter + getIsNull(item);
                       break;
                    case Operand.IsNotNull:
                        filter = filter + getIsNotNull(item);
                        break;
                    default:
                        filter = filter + getKey(item) + " " + item.Operand.Key + " " + getValue(item);
                        break;
                }
            }
            // For property-backed columns the conditions are applied to a property table, so they
            // move into a subquery that selects matching ids. A PropertyColumn uses its own
            // TableName and PropertyTableName; any other column uses CmdbCi and its property
            // tables.
            if (this.PropertyId > 0)
            {
                var pCol = this as PropertyColumn;
                if (pCol != null)
                {
                    filter = " " + pCol.TableName + ".id IN ( SELECT " + pCol.PropertyTableName + ".id FROM " + pCol.PropertyTableName + " WHERE " + filter + ") ";
                }
                else
                {
                    filter = " CmdbCi.id IN ( SELECT CmdbCiProperty.ci_id FROM CmdbCiProperty JOIN CmdbCiBaseProperty ON CmdbCiBaseProperty.ci_property_id = CmdbCiProperty.id WHERE " + filter + ") ";
                }
                return ("(" + filter + ")", "");
            }
            return ("("+filter+")", "");
        }

		[Newtonsoft.Json.JsonIgnore]
		public string AltTitle
        {
            get { return altTitle; }
            set
            {
                altTitle = value;
                if (!string.IsNullOrEmpty(altTitle) && formatTitle)
                {
                    //Removing ":" from the title as well as self formating the text
                    altTitle = altTitle.ToLower().Replace(":", "");
                    altTitle = altTitle.Substring(0, 1).ToUpper() + altTitle.Substring(1);
                }
            }
        }

        /// <summary>
        /// formatTitle is stored here because derived constructors and object initializers run
        /// after this body, and their Title or AltTitle assignments depend on the flag being set.
        /// </summary>
        protected PrilatixColumn(string key, bool formatTitle = true)
        {
            this.formatTitle = formatTitle;
            this.key = key;
        }
    }
}
