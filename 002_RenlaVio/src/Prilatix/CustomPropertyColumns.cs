/*
 * Turns custom property definitions into grid columns. GetTypeProperties reads one row per
 * property and base property pair from the repository, optionally narrowed by type and module. It
 * removes duplicate pairs, orders the rows, and then flags properties that own more than one base
 * property, using the OR condition built by GetPropertyRelationCondition. GenerateColumn maps one
 * such row to a TextColumn: it picks the filter, data type, value key and any lookup list from
 * basetype_id, and wires delegates that read cell text, ids, the edit cell and the request link
 * from a CmdbCi. The multi_property flag set during loading feeds both Name and the API value key,
 * so rows should come from GetTypeProperties before columns are generated.
 */
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Prilatix
{
    /// <summary>
    /// One row per property and base property pair, filled by column aliases in the
    /// GetTypeProperties query, plus a multi_property flag computed after loading.
    /// </summary>
    public class CustomPropertyColumns
    {
        /// <summary>
        /// True when the property has more than one base property relation. It is only ever set to
        /// true after the query; rows start false.
        /// </summary>
        public bool multi_property { get; set; }

        public int property_id { get; set; }
        public int baseproperty_id { get; set; }

        public string property_name { get; set; }
        public string baseproperty_name { get; set; }

        public int basetype_id { get; set; }

        public string apipath_custom { get; set; }
        public string apipath_params { get; set; }

        public int apipath_id { get; set; }
        public int customenum_id { get; set; }
        /// <summary>
        /// Display order within a type, used for sorting only when GetTypeProperties is called with
        /// a type_id.
        /// </summary>
        public int position { get; set; }

        public bool selected { get; set; }

        /// <summary>
        /// Column header text. For a property "Disk" with base property "Size" and multi_property
        /// true, it gives "Disk / Size". When both names match, or the property is single, it gives
        /// just one name, so the pair is not repeated.
        /// </summary>
        public string Name
        {
            get
            {
                if (!multi_property) return property_name;
                if (property_name == baseproperty_name)
                    return baseproperty_name;
                return property_name + " / " + baseproperty_name;
            }
        }

        /// <summary>
        /// Builds a TextColumn for one property and base property pair. The switch on basetype_id
        /// sets the filter, the data types, the value column name (dataKey) and any lookup list.
        /// These then feed the filter key, the delegates and the column's properties. If
        /// basetype_id matches no case, the column keeps Text data, no filter, an empty list as
        /// dataSet and an empty dataKey, so the filter key ends in "CmdbCiBaseProperty.".
        /// </summary>
        public static TextColumn GenerateColumn(CustomPropertyColumns basePropertyColumn, bool disabledInFilter, Dictionary<int, int> linkToReqProperties)
        {
            var propertyDataType = CustomProperty.PropertyDataType.Text;
            var filterType = FilterType.None;
            // Starts as an empty list, not null. Every case except API replaces it explicitly, so
            // only API columns whose lookup is skipped keep this empty list.
            var dataSet = new List<InovaObject>();
            var dataType = DataType.None;
            var dataKey = "";
            string[] dataQuery = null;
            var isRightAligned = false;
            switch (basePropertyColumn.basetype_id)
            {
                // Each case below chooses which stored value column (value_bool, value_char,
                // value_int and so on) the filter keys end with. Numeric types are the only ones
                // right aligned.
                case (int) CustomProperty.PropertyTypes.Bool:
                    filterType = FilterType.None;
                    dataType = DataType.None;
                    propertyDataType = CustomProperty.PropertyDataType.Bool;
                    dataSet = null;
                    dataKey = "value_bool";
                    break;
                case (int)CustomProperty.PropertyTypes.Char:
                    filterType = FilterType.None;
                    dataType = DataType.None;
                    propertyDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    dataKey = "value_char";
                    break;
                case (int)CustomProperty.PropertyTypes.Integer:
                    isRightAligned = true;
                    filterType = FilterType.Number;
                    dataType = DataType.Number;
                    propertyDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = null;
                    dataKey = "value_int";
                    break;
                case (int)CustomProperty.PropertyTypes.Decimal:
                    isRightAligned = true;
                    filterType = FilterType.Number;
                    dataType = DataType.Number;
                    propertyDataType = CustomProperty.PropertyDataType.Decimal;
                    dataSet = null;
                    dataKey = "value_decimal";
                    break;
                case (int)CustomProperty.PropertyTypes.Date:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propertyDataType = CustomProperty.PropertyDataType.Date;
                    dataSet = null;
                    dataKey = "value_datetime";
                    break;
                case (int)CustomProperty.PropertyTypes.DateTime:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propertyDataType = CustomProperty.PropertyDataType.Date;
                    dataSet = null;
                    dataKey = "value_datetime";
                    break;
                case (int)CustomProperty.PropertyTypes.Date_Gmt:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propertyDataType = CustomProperty.PropertyDataType.Date;
                    dataKey = "value_datetime";
                    dataSet = null;
                    break;
                case (int)CustomProperty.PropertyTypes.Text:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propertyDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    dataKey = "value_text";
                    break;
                case (int)CustomProperty.PropertyTypes.Varchar:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propertyDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    dataKey = "value_char";
                    break;
                // API values are stored as ints. The lookup list is fetched only when the API is
                // not offline, while the query is asked for either way.
                case (int)CustomProperty.PropertyTypes.API:
                    dataType = DataType.Number;
                    dataKey = "value_int";
                    propertyDataType = CustomProperty.PropertyDataType.Int;
                    if (!CustomProperty.IsOfflineApi(basePropertyColumn.apipath_custom, basePropertyColumn.apipath_id))
                    {
                        dataSet = CustomProperty.GetApiDataSet(basePropertyColumn.apipath_id,
                            basePropertyColumn.apipath_custom, basePropertyColumn.apipath_params);
                    }
                    dataQuery = CustomProperty.GetQuery(basePropertyColumn.apipath_id,
                        basePropertyColumn.apipath_custom, basePropertyColumn.apipath_params);
                    // A non-null query switches the filter to query-driven object lookup;
                    // otherwise the filter works against the object list.
                    if (dataQuery != null)
                    {
                        filterType = FilterType.ObjectQuery;
                    }
                    else
                    {
                        filterType = FilterType.Object;
                    }
                    // A property with several base properties stores its API value as text, which
                    // getId below splits into a list of ids.
                    if (basePropertyColumn.multi_property)
                    {
                        dataKey = "value_text";
                    }
                    break;
                case (int)CustomProperty.PropertyTypes.File:
                    filterType = FilterType.File;
                    dataType = DataType.None;
                    propertyDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = null;
                    dataKey = "value_text";
                    break;
                case (int)CustomProperty.PropertyTypes.Text_Rtf:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propertyDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    dataKey = "value_text";
                    break;
                // Enum columns get a lookup list that begins with a blank entry with id 0 and an
                // empty value. It is followed by the enum's values that are in use, each mapped
                // from its id and name.
                case (int)CustomProperty.PropertyTypes.CustomEnum:
                    List<InovaObject> intitalList = new List<InovaObject>()
                    {
                        new InovaObject()
                        {
                            id=0,
                            value=""
                        }
                    };
                    var mappedList = PrilatixRepository.Query<CustomEnumVal>("SELECT * FROM CustomEnumVal WHERE enum_id = ? AND in_use = ?", basePropertyColumn.customenum_id, true).Select((g) => new InovaObject()
                    {
                        id = g.id,
                        value = g.name
                    }).ToList();
                    if (mappedList != null)
                        intitalList.AddRange(mappedList);
                    filterType = FilterType.Object;
                    dataType = DataType.Number;
                    propertyDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = intitalList;
                    dataKey = "value_int";
                    break;
            }

            // Filter key naming the property, the base property and the chosen value column. For
            // property 4, base property 7 and Integer it reads "CmdbCiProperty.property_id=4 AND
            // CmdbCiBaseProperty.baseproperty_id=7 AND CmdbCiBaseProperty.value_int".
            var altKey = "CmdbCiProperty.property_id=" + basePropertyColumn.property_id + " AND CmdbCiBaseProperty.baseproperty_id=" + basePropertyColumn.baseproperty_id + " AND CmdbCiBaseProperty." + dataKey;

            // Returns the raw id or ids behind a cell, or null when the object is not a CmdbCi or
            // the value is missing.
            Func<object, object> getId = (arg) =>
            {
                if (arg is CmdbCi ci)
                {
                    // Finds the property by id, flattens the base properties of all its values,
                    // and takes the first one whose id matches.
                    var value = ci.Properties?.FirstOrDefault(p => p.id == basePropertyColumn.property_id)?
                        .values.SelectMany(v => v.baseproperties)?
                        .FirstOrDefault(bp => bp.id == basePropertyColumn.baseproperty_id)?.value;
                    if (value == null)
                        return null;
                    if (value is int intValue)
                        return intValue;
                    // Only API columns turn strings into id lists. For example "3,,7" becomes [3,
                    // 7] because empty entries are dropped. Strings in other column types fall
                    // through to null.
                    if (basePropertyColumn.basetype_id == (int)CustomProperty.PropertyTypes.API && value is string text)
                        return text.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    if (basePropertyColumn.basetype_id == (int)CustomProperty.PropertyTypes.API && value is IEnumerable<int> ids)
                        return ids;
                }

                return null;
            };

            // The display delegate hands the type, the ids, the lookup list and the query to
            // CmdbCi.GetValue. Any exception it throws becomes an empty string, as does any object
            // that is not a CmdbCi.
            var textColumn = new TextColumn(altKey, basePropertyColumn.Name, (arg) =>
                {
                    var ci = arg as CmdbCi;
                    if (ci != null)
                    {
                        try
                        {
                            return ci.GetValue(basePropertyColumn.basetype_id,
                                basePropertyColumn.property_id, basePropertyColumn.baseproperty_id, dataSet, dataQuery);
                        }
                        catch
                        {
                            return "";
                        }
                    }

                    return "";

                })
                { IsRightAligned = isRightAligned, BasePropertyType = basePropertyColumn.basetype_id, CustomEnumId = basePropertyColumn.customenum_id, GetId = getId, ServerColKey = "cfield_" + basePropertyColumn.property_id + "_" + basePropertyColumn.baseproperty_id, Enabled = false , altKey = " p_"+basePropertyColumn.property_id+"_"+basePropertyColumn.baseproperty_id+".property_id="+basePropertyColumn.property_id+" AND bp_"+basePropertyColumn.property_id+"_"+basePropertyColumn.baseproperty_id+".baseproperty_id="+basePropertyColumn.baseproperty_id+" AND  bp_"+basePropertyColumn.property_id+"_"+basePropertyColumn.baseproperty_id+"."+dataKey};
            textColumn.DisabledInFilter = disabledInFilter;
            textColumn.FilterType = filterType;
            textColumn.DataType = dataType;
            textColumn.DataQuery = dataQuery;
            textColumn.DataSet = dataSet;
            textColumn.PropertyId = basePropertyColumn.property_id;
            textColumn.BasePropertyId = basePropertyColumn.baseproperty_id;
            textColumn.BasePropertyDataType = propertyDataType;
            // Looks up the edit cell by flattening every entry's Value collection in a
            // CmdbCiManager's Cells and taking the first cell with the given ids. It uses the ids
            // passed in, not the column's own. Any other manager, or no manager, gives null.
            textColumn.EditCustomField = (manager, prop_id, baseprop_id) =>
            {
                if (manager != null)
                {
                    if (manager is CmdbCiManager cimanager)
                    {
                        var allCells = cimanager.Cells?.SelectMany(arg => arg.Value)?.ToList();
                        return allCells?.Where(arg => arg.PropertyId == prop_id && arg.BasePropertyId == baseprop_id)?.FirstOrDefault();
                    }
                }

                return null;
            };

            int baseProperty;
            // linkToReqProperties maps a property id to the single base property id that links to
            // requests. The column gets the request link only when both ids match this row.
            if (linkToReqProperties.TryGetValue(basePropertyColumn.property_id, out baseProperty))
            {
                if (baseProperty == basePropertyColumn.baseproperty_id)
                {
                    textColumn.CiToRequestLink = (obj) =>
                    {
                        if (obj is CmdbCi ci)
                        {
                            return ci.RequestRelations;
                        }

                        return null;
                    };
                }
            }

            return textColumn;
        }

        /// <summary>
        /// Loads the property rows for a type (0 means any type) and a module (0 means any module).
        /// A module id above 0 also keeps rows whose module_id is 0.
        /// </summary>
        public static List<CustomPropertyColumns> GetTypeProperties(int type_id = 0, int module_id = 0)
        {

            // Rows survive only when both the property and the base property have deleted_at equal
            // to the minimum date value. Results are first ordered by property name and then by
            // base property name.
            var result = PrilatixRepository.Query<CustomPropertyColumns>("SELECT " +
                                                                      " CmdbProperty.id as property_id, CmdbProperty.name as property_name, CmdbBaseProperty.id as baseproperty_id, CmdbBaseProperty.name as baseproperty_name, CmdbBaseProperty.basetype_id, CmdbBaseProperty.apipath_custom, CmdbBaseProperty.apipath_params, CmdbBaseProperty.apipath_id, CmdbBaseProperty.customenum_id, CmdbTypeProperties.position as position " +
                                                                      " FROM " +
                                                                      " CmdbTypeProperties " +
                                                                      " LEFT JOIN " +
                                                                      " CmdbPropertyRelation ON CmdbTypeProperties.property_id = CmdbPropertyRelation.property_id " +
                                                                      " JOIN " +
                                                                      " CmdbProperty ON CmdbPropertyRelation.property_id = CmdbProperty.id " +
                                                                      " JOIN " +
                                                                      " CmdbBaseProperty ON CmdbPropertyRelation.baseproperty_id = CmdbBaseProperty.id " +
                                                                      "WHERE datetime(CmdbProperty.deleted_at) = datetime('0001-01-01 00:00:00') " +
                                                                     (module_id > 0 ? "  AND " +
                                                                      " (CmdbProperty.module_id=" + module_id + " OR CmdbProperty.module_id=0)" : "") +

                                                                     (type_id > 0 ? " AND " +
                                                                      " CmdbTypeProperties.type_id=" + type_id : "") +

                                                                      " AND  " +
                                                                      " datetime(CmdbBaseProperty.deleted_at) = datetime('0001-01-01 00:00:00') " +
                                                                      " ORDER BY CmdbProperty.name ASC, CmdbBaseProperty.name ASC ");


            // Keeps one row per property and base property pair. A property listed several times
            // for a type would otherwise give duplicate columns.
            result = result.DistinctBy(m => new { prop_id = m.property_id, baseprop_id = m.baseproperty_id }).ToList();
            // At this point multi_property is still false on every row, so sorting by Name orders
            // by property_name alone.
            result = (type_id > 0) ? result.OrderBy(arg => arg.position).ToList() : result.OrderBy(arg => arg.Name).ToList();


            // Counts the base property relations of each property in the result, with one grouped
            // query limited to those property ids. An empty result gives an empty condition, and
            // the count query is skipped.
            var conditionString = GetPropertyRelationCondition(result);
            if (!string.IsNullOrEmpty(conditionString))
            {
                var query = "Select " +
                            " CmdbPropertyRelation.property_id as id," +
                            " Count(CmdbPropertyRelation.baseproperty_id) as value " +
                            "FROM CmdbPropertyRelation where " + conditionString + " GROUP BY " +
                            " CmdbPropertyRelation.property_id";

                var countRes = PrilatixRepository.Query<ObjectId>(query );

                foreach (var item in result)
                {
                    // Properties missing from the count keep multi_property false. So do those
                    // with exactly one relation.
                    var bfCount = countRes?.FirstOrDefault(arg => arg.id == item.property_id );
                    if (bfCount != null)
                    {
                        if (Convert.ToInt32(bfCount.value) > 1)
                            item.multi_property = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an OR chain with one parenthesised equality per distinct property_id. For ids 5
        /// and 9 it gives "(CmdbPropertyRelation.property_id=5)OR (
        /// CmdbPropertyRelation.property_id=9)". A null or empty input gives an empty string.
        /// </summary>
        static string GetPropertyRelationCondition(IEnumerable<CustomPropertyColumns> items)
        {
            if (items == null ||items.Count() == 0)
            {
                return "";
            }

            items = items.DistinctBy(arg => arg.property_id);

            var condition = "";

            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(condition))
                {
                    condition += "OR ( CmdbPropertyRelation.property_id=" + item.property_id + ")";
                }
                else
                {
                    condition += "(CmdbPropertyRelation.property_id=" + item.property_id + ")";
                }
            }

            return condition;
        }
    }
}
