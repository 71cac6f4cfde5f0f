/*
 * Keeps the custom property values of requests, companies, contacts and CIs in per-type tables,
 * turns those values into display text, and builds list columns that show, sort and filter them.
 * SaveItem flattens each object's Properties, then values, then baseproperties into rows keyed by
 * the object's id, after first deleting that object's existing rows. LoadPrependItems looks up the
 * names for relation and enum ids and caches them in each base property's localPrependItem.
 * GetValue returns that cached text before it falls back to the raw value, so list text only uses
 * the lookups if LoadPrependItems ran on the objects first. GenerateColumn wraps GetValue in a
 * PropertyColumn cell getter, along with the SQL fragments the column uses for filtering and
 * sorting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using ValroRoBase = ValroRo.InovaObject;
using static Prilatix.CustomProperty;

namespace Prilatix
{
    /// <summary>
    /// Each instance is one stored row: one base property value of one custom property of one
    /// object. The concrete row types are the RequestProperties, CompanyProperties,
    /// ContactProperties and CmdbCiProperties classes that SaveItem creates.
    /// </summary>
    public abstract class ObjectProperties : IDatabaseObject
    {
        /// <summary>
        /// compare with config.MdeviceVersion.
        /// allow saving CI properties from this version
        /// </summary>
        static System.Version ciPropsFrom = new System.Version("3.1.360");
        /// <summary>
        /// Holds the owning object's id, so every row of that object shares it and it does not
        /// identify a single row. SaveItem deletes by this column.
        /// </summary>
        [SQLite.Indexed]
        public int id { get; set; }

        /// <summary>
        /// The custom property's id. The list column SQL fragments filter on it.
        /// </summary>
        public int prop_id { get; set; }
        /// <summary>
        /// The base property's id. The column fragments filter on it together with prop_id.
        /// </summary>
        public int baseprop_id { get; set; }
        /// <summary>
        /// The id of the property value entry that contained this base property.
        /// </summary>
        public int? propvalue_id { get; set; }
        /// <summary>
        /// The base property's type code, the same code GenerateColumn switches on (for example 10
        /// for relations and 13 for custom enums).
        /// </summary>
        public int type_id { get; set; }
        /// <summary>
        /// The value as text, produced by SaveItem's getValue. Lists are stored as comma-joined
        /// ids, and null stays null.
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Сохраняет значения кастомных полей запроса, заказчика или контакта в соответствующую таблицу
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public static void SaveItem<T> (T obj) where T : ICustomProperties
        {
            // Converts a base property value into the stored text. Arrays and lists are joined
            // with commas and no spaces, so a JSON array [3,7] becomes "3,7". LoadRelationItems
            // and LoadCustomEnums later split that text on commas.
            string getValue(object val)
            {
                if (val is JArray jarr)
                {
                    return string.Join(",", jarr);
                }
                else if (val is IList ilst)
                {
                    return string.Join(",", ilst.Cast<object>());
                }
                else if (val is DateTime dt)
                {
                    // Fixed width with zero padding, so ordering these strings as text gives the
                    // same order as ordering the times.
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else if(val == null)
                {
                    // A null value is stored as null, not as an empty string.
                    return null;
                }
                else
                {
                    return val.ToString();
                }
            }

            // Only requests, companies, contacts and CIs (on a new enough device version) get
            // rows. For anything else, or for an object with no database id, the method returns
            // before it deletes anything.
            string tableName = "";
            ObjectProperties itemProperty = null;
           
            int objId = 0;

            // The row key comes from the object's database id, so an object that is not an
            // IDatabaseObject has nothing to key rows by.
            if (obj is IDatabaseObject dbObject)
            {
                objId = dbObject.id;
            }
            else
            {
                return;
            }

            if (obj is Request)
            {
                tableName = nameof(RequestProperties);
                itemProperty = new RequestProperties();
            }
            else if (obj is Company)
            {
                tableName = nameof(CompanyProperties);
                itemProperty = new CompanyProperties();
            }
            else if (obj is Contact)
            {
                tableName = nameof(ContactProperties);
                itemProperty = new ContactProperties();
            }
            else if (obj is CmdbCi && PrilatixApp.Config.MdeviceVersion >= ciPropsFrom)
            {
                tableName = nameof(CmdbCiProperties);
                itemProperty = new CmdbCiProperties();
            }

            if (itemProperty == null)
            {
                return;
            }
            // Clearing the object's rows first means properties or values that were removed from
            // the object leave nothing behind. If Properties is null, the object ends up with no
            // rows at all.
            PrilatixRepository.Execute($"DELETE FROM {tableName} WHERE id = ?", objId);
            
            if (obj.Properties != null)
            {
                // Writes one row for each base property inside each value of each property. Values
                // with no baseproperties list add nothing.
                foreach (var customProperty in obj.Properties)
                {
                    if (customProperty.values != null)
                    {
                        foreach (var customPropertyValue in customProperty.values)
                        {
                            if (customPropertyValue.baseproperties == null)
                                continue;
                            foreach (var customPropertyBaseProperty in customPropertyValue.baseproperties)
                            {
                                // The same row instance is reused. All six fields are overwritten
                                // before each save, so no field carries over from the previous
                                // base property.
                                itemProperty.id = objId;
                                itemProperty.prop_id = customProperty.id;
                                itemProperty.baseprop_id = customPropertyBaseProperty.id;
                                itemProperty.propvalue_id = customPropertyValue.id;
                                itemProperty.type_id = customPropertyBaseProperty.type_id;
                                itemProperty.value = getValue(customPropertyBaseProperty.value);

                                PrilatixRepository.SaveItem<ObjectProperties>(itemProperty, true, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получить значение свойства по ключу (базовый тип, ид свойства, тип BaseId)
        /// </summary>
        /// <param name="basetype_id"></param>
        /// <param name="property_id"></param>
        /// <param name="baseproperty_id"></param>
        /// <param name="dataSet"></param>
        /// <returns></returns>
        public static object GetValue(ICustomProperties obj, int basetype_id, int property_id, int baseproperty_id,
            List<ValroRoBase> dataSet = null, string[] dbParams = null)
        {
            // Resolves stored ids to names through a direct query. ds[0] is the table and ds[1] is
            // the select list, which is read into ObjectId rows (id and value). The key column is
            // ds[2], or ds[5] when the array has exactly six entries. Because ds[3] and ds[4] are
            // read up front, an array shorter than five entries throws, and GetValue's outer catch
            // then returns "".
            string getStringValue(string[] ds, object data)
            {
                string itemCombinedValue = "";
                var attrTableName = ds.Length == 6 ? ds[5] : "" ; 
                var attrValue = ds[3];
                var attrKey = ds[1];
                var attrKeyValue = ds[4];
                var attrTable = ds[0];
                var attrKeyColumn = ds[2];
                // A list (but not a string) becomes an IN query with one placeholder per element,
                // and the elements are passed as strings. For example, [3, 7] gives "IN (?, ?)".
                if (data is System.Collections.IList && !(data is string))
                {
                    var items = new List<object>();
                    foreach (var item in (System.Collections.IList)data)
                    {
                        items.Add(item != null ? item.ToString() : null);
                    }
                    var placeholders = string.Join(", ", items.Select(arg => "?"));

                    // The names are joined with ", " in the order the rows come back, which is not
                    // necessarily the order of the ids in the list. No matching rows gives "".
                    var items_query = PrilatixRepository.Query<ObjectId>("SELECT "
                        + attrKey + " FROM " + attrTable + " WHERE "
                        + (string.IsNullOrEmpty(attrTableName) ? attrKeyColumn: attrTableName) + " IN (" + placeholders + ")", items.ToArray());
                    var ddl = items_query?.Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).ToList();
                    if (ddl != null)
                    {
                        foreach (var eddl in ddl)
                        {
                            if (!string.IsNullOrEmpty(itemCombinedValue))
                                itemCombinedValue += ", ";
                            itemCombinedValue += eddl.Text;
                        }
                    }
                }
                else
                {
                    // A single value is matched with "= ?". A null value matches no row under SQL
                    // equality, so the result is "".
                    var items_query = PrilatixRepository.Query<ObjectId>("SELECT "
                        + attrKey + " FROM " + attrTable + " WHERE "
                        + (string.IsNullOrEmpty(attrTableName) ? attrKeyColumn : attrTableName) + " = ? ", data); 
                    var ddl = items_query?.Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.value }).FirstOrDefault();
                    if (ddl != null)
                    {
                        itemCombinedValue += ddl.Text;
                    }
                }

                return itemCombinedValue;
            }

            // Searches dataSet linearly for an entry whose boxed id is an int equal to i. A
            // missing id gives "". Callers only use it after checking that dataSet is non-null and
            // non-empty.
            string getItemValue(int i)
            {
                var item = dataSet.FirstOrDefault(a => a.id is int && (int)a.id == i);
                if (item != null)
                    return item.value;
                else
                    return "";
            }

            // Decides the display text in a fixed order. An unreadable property gives "". A file
            // type (11) gives file_list. Next come the cached localPrependItem, then StrinValue,
            // and only then the raw value, which is translated through dataSet, the dbParams
            // query, date formatting or list joining.
            try
            {
                object dbValue = null;
                CustomProperty.BaseProperty basePropertyValue = null;
                if (obj.Properties != null)
                {
                    // A property whose values list is null, or a value whose baseproperties is
                    // null, throws in this chain, and the outer catch returns "". A property or
                    // base property that is not found leaves dbValue null.
                    basePropertyValue = obj.Properties?.
                        FirstOrDefault(p => p.id == property_id)?.
                        values.SelectMany(p => p.baseproperties)?.
                        FirstOrDefault(bp => bp.id == baseproperty_id);
                    if (basePropertyValue != null)
                    {
                        if (!basePropertyValue.CanRead)
                            return "";

                        if (basetype_id == 11)
                            return basePropertyValue.file_list;

                        if (basePropertyValue.localPrependItem != null)
                            return basePropertyValue.localPrependItem;

                        if (!string.IsNullOrEmpty(basePropertyValue.StrinValue))
                            return basePropertyValue.StrinValue;
                   
                        dbValue = basePropertyValue.value;
                    }
                }
               
                // Translates ids through the preloaded dataSet. An empty dataSet, which is what
                // GenerateColumn keeps for offline relation APIs, skips this step so that dbParams
                // is used instead.
                if (dataSet != null && dataSet.Count > 0)
                {
                    if (dbValue is int)
                        return getItemValue((int)dbValue);

                    // A comma list is translated id by id and joined with "," and no space. If
                    // "3,7" maps to "A" and "B" the result is "A,B". If 3 is missing, the first
                    // lookup is empty and the result is just "B". A non-numeric entry throws in
                    // int.Parse, and the catch lets the code fall through.
                    if (dbValue is string str && str.Contains(","))
                    {
                        try
                        {
                            var strItem = str.Split(",").Select(int.Parse).ToList();
                            var item = "";
                            foreach (var it in strItem)
                            {
                                if (string.IsNullOrEmpty(item))
                                    item += getItemValue(it);
                                else
                                    item += "," + getItemValue(it);
                            }
                            return item;
                        }
                        catch
                        { }

                    }

                    // A single numeric string such as "5" is looked up like an int. "3,x" fails
                    // TryParse here too and moves on.
                    if (dbValue is string dbSt && int.TryParse(dbSt, out var id))
                    {
                        return getItemValue(id);
                    }
                }

                // When a query description is given, it wins over every later step, including date
                // formatting.
                if (dbParams != null) {
                    return getStringValue(dbParams, dbValue);
                }

                // Year 1 is what default(DateTime) holds, so an unset date shows as "".
                if (dbValue is DateTime)
                {
                    if (((DateTime)dbValue).Year==1)
                    {
                        return "";
                    }
                }


                if (dbValue is DateTime)
                {
                    var dbDateValue = (DateTime)dbValue;
                    // Type 7 is shown with date and time, 5 with only the date and 6 with only the
                    // time. A DateTime under any other type falls through and is returned as the
                    // DateTime object itself.
                    switch (basetype_id)
                    {
                        case 7:
                            return dbDateValue.DateWithTime();
                        case 5:
                            return dbDateValue.OnlyDate();
                        case 6:
                            return dbDateValue.OnlyTime();
                    }
                }

                // For relations (type 10), id 0 means no selection. A null dbValue makes Equals
                // throw here, and the catch returns "".
                if (basetype_id == 10)
                {
                    if (dbValue.Equals("0") || dbValue.Equals(0))
                    {
                        return "";
                    }
                }

                if (dbValue is IList && ((IList)dbValue).Count==0)
                {
                    return "";
                }

                // A non-empty list is joined with ", ". An empty list has already returned "" just
                // above.
                if (dbValue is IList && ((IList)dbValue).Count > 0)
                {
                    return String.Join(", ", ((IList)dbValue).Cast<object>());
                }

                // Any other value is returned as it is, which can be null or a non-string object.
                return dbValue;
            }
            catch
            {
                // Every failure in the steps above, whether a bad lookup, a parse error or a null
                // dereference, ends as an empty cell.
                return "";
            }
        }

        /// <summary>
        /// Подготовка значений свойств для отображения в списках, в том числе с поиском и сортировкой
        /// </summary>
        /// <param name="basePropertyColumn"></param>
        /// <param name="tableName"></param>
        /// <param name="propertyTableName"></param>
        /// <param name="editFieldPrefix"></param>
        /// <param name="linkToReqProperties">св-ва, являющиеся связью на наряды, в формате св-во:баз.св-во</param>
        /// <returns></returns>
        public static PropertyColumn GenerateColumn(CustomPropertyColumns basePropertyColumn, bool disabledInFilter,
             string tableName,  string propertyTableName, string editFieldPrefix = "advanced",
            Dictionary<int, int> linkToReqProperties = null)
        {
            // Unless the switch below changes them, the defaults are a text column with no filter,
            // sorting on the raw text value and an empty (not null) dataSet. Type codes that have
            // no case keep these defaults.
            CustomProperty.PropertyDataType propDataType = CustomProperty.PropertyDataType.Text;
            FilterType filterType = FilterType.None;

            var dataSet = new List<ValroRoBase>();
           
            DataType dataType = DataType.None;
            string[] dataQuery = null;
            bool rightAlign = false;
            string sortKey = propertyTableName + ".value";

            switch (basePropertyColumn.basetype_id)
            {
                case 1:
                    filterType = FilterType.None;
                    dataType = DataType.None;
                    propDataType = CustomProperty.PropertyDataType.Bool;
                    dataSet = null;
                    break;
                case 2:
                    filterType = FilterType.None;
                    dataType = DataType.None;
                    propDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    break;
                case 3:
                    // Casting to NUMERIC makes the stored text sort by number, so "10" comes after
                    // "9" instead of before it.
                    rightAlign = true;
                    filterType = FilterType.Number;
                    dataType = DataType.Number;
                    propDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = null;
                    sortKey = "CAST(" + propertyTableName + ".value as NUMERIC)";
                    break;
                // Types 4 and 20 get the same decimal column, sorted as REAL.
                case 4:
                case 20:
                    rightAlign = true;
                    filterType = FilterType.Number;
                    dataType = DataType.Number;
                    propDataType = CustomProperty.PropertyDataType.Decimal;
                    dataSet = null;
                    sortKey = "CAST(" + propertyTableName + ".value as REAL)";
                    break;
                // Types 5, 6 and 7 build identical columns. They differ only in how GetValue
                // formats the date.
                case 5:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propDataType = CustomProperty.PropertyDataType.Date;
                    dataSet = null;
                    break;
                case 6:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propDataType = CustomProperty.PropertyDataType.Date;
                    dataSet = null;
                    break;
                case 7:
                    filterType = FilterType.Date;
                    dataType = DataType.Date;
                    propDataType = CustomProperty.PropertyDataType.Date;
                    dataSet = null;
                    break;
                case 8:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    break;
                case 9:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    break;
                case 10:
                    dataType = DataType.Number;
                    propDataType = CustomProperty.PropertyDataType.Int;
                    // For a relation, the id-to-name list is fetched only when its API is not
                    // offline. The query description is requested either way, and a non-null one
                    // switches the filter to ObjectQuery.
                    if (!CustomProperty.IsOfflineApi(basePropertyColumn.apipath_custom, basePropertyColumn.apipath_id))
                    {
                        dataSet = CustomProperty.GetApiDataSet(basePropertyColumn.apipath_id, basePropertyColumn.apipath_custom, basePropertyColumn.apipath_params);
                    }
                    dataQuery = CustomProperty.GetQuery(basePropertyColumn.apipath_id, basePropertyColumn.apipath_custom, basePropertyColumn.apipath_params, 0);
                    if (dataQuery != null)
                        filterType = FilterType.ObjectQuery;
                    else
                        filterType = FilterType.Object;
                    break;
                case 11:
                    filterType = FilterType.File;
                    dataType = DataType.None;
                    propDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = null;
                    break;
                case 15:
                    filterType = FilterType.String;
                    dataType = DataType.String;
                    propDataType = CustomProperty.PropertyDataType.Text;
                    dataSet = null;
                    break;
                case 13:
                    // Entry 0 with empty text comes first, so an unset enum shows blank. Only
                    // values marked in_use are listed.
                    var enumDataSet = new List<ValroRoBase>() { new ValroRoBase { id = 0, value = "" } };
                    var enums = PrilatixRepository.Query<CustomEnumVal>($"SELECT * FROM {nameof(CustomEnumVal)} WHERE enum_id = ? AND in_use = ?",
                        basePropertyColumn.customenum_id, true).Select(arg => new ValroRoBase { id = arg.id, value = arg.name }).ToList();
                    if (enums != null)
                        enumDataSet.AddRange(enums);
                    filterType = FilterType.Object;
                    dataType = DataType.Number;
                    propDataType = CustomProperty.PropertyDataType.Int;
                    dataSet = enumDataSet;
                    break;
            }

            // The first argument is a SQL condition prefix that callers finish with a comparison.
            // For property 5, base property 9 and table RequestProperties it reads
            // "RequestProperties.prop_id=5 AND RequestProperties.baseprop_id=9 AND
            // RequestProperties.value".
            var propertyColumn = new PropertyColumn(propertyTableName + ".prop_id=" + basePropertyColumn.property_id
                + " AND " + propertyTableName + ".baseprop_id=" + basePropertyColumn.baseproperty_id + " AND " + propertyTableName + ".value"
                , basePropertyColumn.Name, arg =>
                {
                    // The cell text getter passes this column's dataSet and dataQuery to GetValue.
                    // Rows that are not ICustomProperties, and any exception, give "".
                    ICustomProperties o = arg as ICustomProperties;
                    if (o != null)
                    {
                        try
                        {
                            var result = ObjectProperties.GetValue(o, basePropertyColumn.basetype_id, basePropertyColumn.property_id, basePropertyColumn.baseproperty_id, dataSet, dataQuery);
                            return result;
                        }
                        catch
                        {
                            return "";
                        }
                    }
                    else
                        return "";
                }, false, tableName,
                propertyTableName)
            {
                // ServerColKey joins the two ids, so property 5 with base property 9 gives
                // "cfield_5_9". sortKey puts the same prefix in front of the expression chosen in
                // the switch, such as "CAST(RequestProperties.value as NUMERIC)" for type 3.
                IsRightAligned = rightAlign,
                EditFieldPrefix = editFieldPrefix,
                BasePropertyType = basePropertyColumn.basetype_id,
                CustomEnumId = basePropertyColumn.customenum_id,
                GetId = arg =>
                {
                    // Returns the raw id or ids behind a cell rather than its text. That is an
                    // int, a list of ints for a relation stored as comma text, a relation's
                    // IEnumerable<int> as it is, or null otherwise.
                    ICustomProperties o = arg as ICustomProperties;
                    if (o != null)
                    {
                        object vl = o?.Properties?.FirstOrDefault(p => p.id == basePropertyColumn.property_id)?.
                                values?.SelectMany(p => p.baseproperties).FirstOrDefault(bp => bp.id == basePropertyColumn.baseproperty_id)?.value;

                        if (vl == null)
                            return null;

                        if (vl is int)
                        {
                            return (int)vl;
                        }

                        if (basePropertyColumn.basetype_id == 10)
                        {
                            if (vl is string strVar)
                            {
                                // RemoveEmptyEntries drops blank pieces, so "3,,7" becomes [3, 7].
                                // An entry that is not a number throws from int.Parse.
                                return strVar.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                            }
                        }

                        if (basePropertyColumn.basetype_id == 10)
                        {
                            if (vl is IEnumerable<int> intVar)
                            {
                                return intVar;
                            }
                        }
                    }
                    return null;
                },
                ServerColKey = $"cfield_{basePropertyColumn.property_id}_{basePropertyColumn.baseproperty_id}",
                Enabled = false,
                altKey = propertyTableName + ".prop_id=" + basePropertyColumn.property_id
                + " AND " + propertyTableName + ".baseprop_id=" + basePropertyColumn.baseproperty_id + " AND " + propertyTableName + ".value",
                sortKey = propertyTableName + ".prop_id=" + basePropertyColumn.property_id
                + " AND " + propertyTableName + ".baseprop_id=" + basePropertyColumn.baseproperty_id + " AND " + sortKey,
                DisabledInFilter = disabledInFilter,
                FilterType = filterType,
                DataType = dataType,
                DataQuery = dataQuery,
                DataSet = dataSet,
                PropertyId = basePropertyColumn.property_id,
                BasePropertyId = basePropertyColumn.baseproperty_id,
                BasePropertyDataType = propDataType,
                EditCustomField = (manager, prop_id, baseprop_id) =>
                {
                    // Flattens the manager's Cells, whose values are collections of FormCell, and
                    // returns the first cell for the given property and base property pair. A
                    // manager of any other type, or no matching cell, gives null.
                    object lockThis = new object();
                    List<FormCell> allItems = null;
                    lock (lockThis)
                    {
                        if (manager is RequestAdvancedManager requestManager)
                        {
                            allItems = requestManager.Cells?.SelectMany(arg => arg.Value).ToList();
                        }
                        if (manager is CompanyAdvancedManager companyManager)
                        {
                            allItems = companyManager.Cells?.SelectMany(arg => arg.Value).ToList();
                        }
                        if (manager is ContactAdvancedManager contactManager)
                        {
                            allItems = contactManager.Cells?.SelectMany(arg => arg.Value).ToList();
                        }
                        if (manager is CmdbCiManager itemManager)
                        {
                            allItems = itemManager.Cells?.SelectMany(arg => arg.Value).ToList();
                        }
                    }

                    if (allItems != null)
                    {
                        var items = allItems?.Where(arg => arg.PropertyId == prop_id && arg.BasePropertyId == baseprop_id);
                        return items?.FirstOrDefault();
                    }
                    return null;
                }
            };


            if (linkToReqProperties != null)
            {
                int baseprop;
                // The dictionary maps a property id to one base property id. The column links CIs
                // to their request relations only when both ids match this column.
                if (linkToReqProperties.TryGetValue(basePropertyColumn.property_id, out baseprop) && baseprop == basePropertyColumn.baseproperty_id)
                {
                    propertyColumn.CiToRequestLink = obj => (obj as CmdbCi)?.RequestRelations;
                }
            }

            // This check runs after the dictionary check, so when the configuration flag is set,
            // this fixed property and base property pair links to VeltanorManifest instead.
            if (PrilatixApp.Config.VeltanorWarehouse && basePropertyColumn.property_id == 59 && basePropertyColumn.baseproperty_id == 76)
            {
                propertyColumn.CiToRequestLink = obj => (obj as CmdbCi)?.VeltanorManifest;
            }
            return propertyColumn;
        }

        /// <summary>
        /// Загрузка данных свойств типа выпадающий список
        /// </summary>
        /// <param name="cis"></param>
        public static void LoadPrependItems(ICustomProperties ci)
        {
            // Wraps a single object so that it goes through the same batched lookups as a list.
            LoadPrependItems(new ICustomProperties[] { ci });
        }

        /// <summary>
        /// Загрузка данных свойств типа выпадающий список
        /// </summary>
        /// <param name="cis"></param>
        public static void LoadPrependItems(IEnumerable<ICustomProperties> cis)
        {
            // The two loaders select base properties of different types (10 and 13), so they fill
            // localPrependItem on different base properties and their order does not matter.
            LoadRelationItems(cis);
            LoadCustomEnums(cis);
        }

        /// <summary>
        /// Загрузка данных свойств типа выпадающий список
        /// </summary>
        /// <param name="cis"></param>
        public static void LoadRelationItems(IEnumerable<ICustomProperties> cis)
        {
            // Collects the relation base properties (type 10) of all the given objects, so that
            // each API path is queried once for the whole batch instead of once per object.
            List<CustomProperty.BaseProperty> basePropertyRelations = cis.Where(arg => arg.Properties != null)
                .SelectMany(arg => arg.Properties)
                .Where(arg => arg.values != null).SelectMany(arg => arg.values).Where(arg => arg.baseproperties != null).SelectMany(arg => arg.baseproperties)
                .Where(arg => arg.type_id == 10)
                .ToList();

            if (basePropertyRelations != null)
            {
                foreach (var item in basePropertyRelations)
                {
                    // A missing id (zero or below) is worked out from ApiPath, so that grouping
                    // below puts it with the others that use the same path.
                    if (item.apipath_id <= 0)
                    {
                        item.apipath_id = CustomProperty.ParseApiPathId(item.ApiPath);
                    }
                }

                foreach (var item in basePropertyRelations.GroupBy(arg=> arg.apipath_id))
                {
                    var ids = new List<object>();

                    // Collects the ids from every supported value shape: an int, a long that fits
                    // in an int (a larger one is skipped), comma text, or a collection of ints and
                    // longs. Other shapes add nothing.
                    foreach (var pItem in item)
                    {
                        var value = pItem.value;
                        if (value is int intVal)
                        {
                            ids.Add(intVal);
                        }
                        else if (value is long longVal)
                        {
                            try
                            {
                                ids.Add(Convert.ToInt32(longVal));
                            }
                            catch
                            { }
                        }
                        else if (pItem.value is string strVal && !String.IsNullOrEmpty(strVal))
                        {
                            // Comma text such as "3,7" adds 3 and 7. A non-numeric entry makes
                            // int.Parse throw out of this method.
                            var items = strVal.Split(",").Select(int.Parse).ToList();
                            foreach (int strItem in items)
                            {
                                ids.Add(strItem);
                            }
                        }
                        else if (pItem.value is IEnumerable objVal)
                        {
                            // Strings are handled in the branch above, which matters because a
                            // string is also IEnumerable, and its char items are neither int nor
                            // long.
                            foreach (var oItem in objVal)
                            {
                                if (oItem is int)
                                    ids.Add(oItem);
                                if (oItem is long)
                                {
                                    try
                                    {
                                        ids.Add(Convert.ToInt32(oItem));
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                    }
                    
                    // Duplicate ids from different objects are removed so the lookup asks for each
                    // id only once.
                    ids = ids.Distinct().ToList();

                    var bpItem = CustomProperty.GetPrependItem(ids, item.Key);
                    if (bpItem != null)
                    {
                        // Forcing entry 0 to "" makes the id 0 (no selection) show as blank even
                        // when the lookup has no such row.
                        bpItem[0] = "";
                        foreach (var pItem in item)
                        {
                            var value = pItem.value;
                            // An int id that is not in the lookup matches none of the later
                            // branches, so localPrependItem keeps whatever it held before.
                            if (value is int intVal)
                            {
                                if (bpItem.ContainsKey(intVal))
                                {
                                    pItem.localPrependItem = bpItem[intVal];
                                    continue;
                                }
                            }
                            // The indexer throws for a missing key, and the catch leaves
                            // localPrependItem unchanged.
                            if (value is long longVal)
                            {
                                try
                                {
                                    int convertedVal = Convert.ToInt32(longVal);
                                    pItem.localPrependItem = bpItem[convertedVal];
                                }
                                catch
                                { }
                                continue;
                            }
                            else if (pItem.value is string strVal && !String.IsNullOrEmpty(strVal))
                            {
                                // Comma text is rebuilt from scratch. If 3 maps to "A" and 7 to
                                // "B", "3,7" gives "A, B". Ids without a name are skipped, so
                                // "3,9" gives "A", and no names at all leaves "".
                                var items = strVal.Split(",").Select(int.Parse).ToList();
                                pItem.localPrependItem = "";
                                foreach (int strItem in items)
                                {
                                    if (bpItem.ContainsKey(strItem))
                                    {
                                        if (pItem.localPrependItem == null || (string)pItem.localPrependItem == "")
                                        {
                                            pItem.localPrependItem += bpItem[strItem];
                                        }
                                        else
                                        {
                                            pItem.localPrependItem += ", " + bpItem[strItem];
                                        }
                                    }
                                }
                                continue;
                            }
                            else if (pItem.value is IEnumerable objVal)
                            {
                                // Unlike the string branch, this one does not reset
                                // localPrependItem first. Names are appended with ", " after
                                // whatever text it already holds.
                                foreach (var oItem in objVal)
                                {
                                    int? oVal = null;
                                    if (oItem is int)
                                        oVal = (int)oItem;
                                    if (oItem is long val1)
                                    {
                                        try
                                        {
                                            oVal = Convert.ToInt32(val1);
                                        }
                                        catch
                                        { }
                                    }
                                    if (oVal != null && bpItem.ContainsKey((int)oVal))
                                    {
                                        if (pItem.localPrependItem == null || (string)pItem.localPrependItem == "")
                                        {
                                            pItem.localPrependItem += bpItem[(int)oVal];
                                        }
                                        else
                                        {
                                            pItem.localPrependItem += ", " + bpItem[(int)oVal];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Загрузка данных свойств Custom Enums
        /// </summary>
        /// <param name="cis"></param>
        public static void LoadCustomEnums(IEnumerable<ICustomProperties> cis)
        {
            // Follows the same steps as LoadRelationItems, but for custom enum base properties
            // (type 13). It groups them by customenum_id and resolves the names through
            // GetCustomEnum once per enum.
            List<CustomProperty.BaseProperty> ceps = cis.Where(arg => arg.Properties != null)
                .SelectMany(arg => arg.Properties)
                .Where(arg => arg.values != null).SelectMany(arg => arg.values).Where(arg => arg.baseproperties != null).SelectMany(arg => arg.baseproperties)
                .Where(arg => arg.type_id == 13)
                .ToList();

            if (ceps != null)
            {
                foreach (var custEnumId in ceps.GroupBy(arg => arg.customenum_id))
                {
                    var ids = new List<object>();

                    // Accepts the same id shapes as the relation loader: an int, a long that fits
                    // in an int, comma text or a collection, with strings checked before the
                    // general enumerable case.
                    foreach (var pItem in custEnumId)
                    {
                        var value = pItem.value;
                        if (value is int intVal)
                        {
                            ids.Add(intVal);
                        }
                        else if (value is long longVal)
                        {
                            try
                            {
                                ids.Add(Convert.ToInt32(longVal));
                            }
                            catch
                            { }
                        }
                        else if (pItem.value is string strVal && !String.IsNullOrEmpty(strVal))
                        {
                            var items = strVal.Split(",").Select(int.Parse).ToList();
                            foreach (int strItem in items)
                            {
                                ids.Add(strItem);
                            }
                        }
                        else if (pItem.value is IEnumerable objVal)
                        {
                            foreach (var oItem in objVal)
                            {
                                if (oItem is int)
                                    ids.Add(oItem);
                                if (oItem is long)
                                {
                                    try
                                    {
                                        ids.Add(Convert.ToInt32(oItem));
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                    }

                    // Removing duplicates keeps the enum lookup to one entry per distinct id.
                    ids = ids.Distinct().ToList();

                    var bpItem = CustomProperty.GetCustomEnum(ids, custEnumId.Key);
                    if (bpItem != null)
                    {
                        // Id 0 means no selection, and shows as blank.
                        bpItem[0] = "";
                        foreach (var pItem in custEnumId)
                        {
                            var value = pItem.value;
                            // An int with no entry falls through every branch and keeps its
                            // previous text. A long with no entry throws in the indexer, and the
                            // catch leaves the text unchanged.
                            if (value is int intVal)
                            {
                                if (bpItem.ContainsKey(intVal))
                                {
                                    pItem.localPrependItem = bpItem[intVal];
                                    continue;
                                }
                            }
                            if (value is long longVal)
                            {
                                try
                                {
                                    int convertedVal = Convert.ToInt32(longVal);
                                    pItem.localPrependItem = bpItem[convertedVal];
                                }
                                catch
                                { }
                                continue;
                            }
                            else if (pItem.value is string strVal && !String.IsNullOrEmpty(strVal))
                            {
                                // Comma text is reset and rebuilt as names joined with ", ",
                                // skipping ids that have no entry.
                                var items = strVal.Split(",").Select(int.Parse).ToList();
                                pItem.localPrependItem = "";
                                foreach (int strItem in items)
                                {
                                    if (bpItem.ContainsKey(strItem))
                                    {
                                        if (pItem.localPrependItem == null || (string)pItem.localPrependItem == "")
                                        {
                                            pItem.localPrependItem += bpItem[strItem];
                                        }
                                        else
                                        {
                                            pItem.localPrependItem += ", " + bpItem[strItem];
                                        }
                                    }
                                }
                                continue;
                            }
                            else if (pItem.value is IEnumerable objVal)
                            {
                                // A collection appends its names with ", " to any existing text
                                // without clearing it first, just as in the relation loader.
                                foreach (var oItem in objVal)
                                {
                                    int? oVal = null;
                                    if (oItem is int)
                                        oVal = (int)oItem;
                                    if (oItem is long val1)
                                    {
                                        try
                                        {
                                            oVal = Convert.ToInt32(val1);
                                        }
                                        catch
                                        { }
                                    }
                                    if (oVal != null && bpItem.ContainsKey((int)oVal))
                                    {
                                        if (pItem.localPrependItem == null || (string)pItem.localPrependItem == "")
                                        {
                                            pItem.localPrependItem += bpItem[(int)oVal];
                                        }
                                        else
                                        {
                                            pItem.localPrependItem += ", " + bpItem[(int)oVal];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
