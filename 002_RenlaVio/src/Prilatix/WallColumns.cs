/*
 * Builds and caches the column set for listing Wall posts: a selection checkbox, title, text,
 * author, creation date, category and type. Columns creates the configuration on first read, and
 * Dispose drops it so the next read rebuilds it with fresh translations and enum lists. Each
 * display delegate returns an empty string for non-Wall input or when reading the field throws.
 * The editable columns return the matching WallManager field.
 */
using Cdesk.GRPC;
using ValroRo;
using System;

namespace Prilatix
{
    public static class WallColumns
    {
        /// <summary>
        /// Holds the result of Create; it is null until Columns is first read, and again after
        /// Dispose.
        /// </summary>
        private static ColumnsConfig _columns;
        public static void Dispose()
        {
            _columns = null;
        }
        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = Create();
                }
                return _columns;
            }           
        }

        public static ColumnsConfig Create()
        {    

            // CreateManagerAction returns a WallManager only for Wall objects and null otherwise,
            // matching the EditField delegates below, which return null unless they receive a
            // WallManager.
            ColumnsConfig cfg = new ColumnsConfig
            {
                SortBy = 13001,
                SortOrder = 13000,
                ColsId = 13002,
                CreateManagerAction = (obj, prefix) =>
                {
                    return obj is Wall p ? new WallManager(p) : (ObjectBaseManager)null;
                },
            };

            // Both enum lists are loaded once per Create and captured by the category and type
            // columns, for display lookup and as the filter DataSet, so later changes show only
            // after Dispose and a rebuild.
            var types = EnumManager.WallTypes(-1, false);
            var categories = EnumManager.WallCategories(-1, false);

            // The checkbox display delegate returns the strings "true" or "false" rather than a
            // bool, while SetData writes a bool back into selectedInList only when it gets a Wall
            // and a bool.
            cfg.Columns.Add(new CheckboxColumn("selectedInList", "", (arg) =>
            {
                if (arg is Wall item) { if (item.selectedInList) return "true"; else { return "false"; } }
                else return "false";
            })
            {
                Enabled = true,
                DisabledInFilter = true,
                DefaultWidth = 100,
                SetData = (obj, obj2) =>
                {
                    if (obj is Wall wall && obj2 is bool isChecked)
                    {
                        wall.selectedInList = isChecked;
                    }
                },
            });


            cfg.Columns.Add(new TextColumn("Wall.title", Language.Translate("cdesk_wall_title"), (arg) =>
            {
                var pT = arg as Wall;
                if (pT == null)
                {
                    return "";
                }
                object val = "";
                try
                {
                    val = pT.title;
                }
                catch
                {
                    val = "";
                }
                return val;
            },true)
            {
                DefaultWidth = 120,
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => { 
                    if(manager is WallManager km) { return km.Title; }  return null; 
                },
            });
            
            // Post text passes through StringUtils.HtmlConvert before display; if the conversion
            // throws, the cell shows an empty string.
            cfg.Columns.Add(new TextColumn("Wall.text", Language.Translate("cdesk_default_post_content"), (arg) =>
            {
                var pT = arg as Wall;
                if (pT == null)
                {
                    return "";
                }
                object val = "";
                try
                {
                    val = StringUtils.HtmlConvert(pT.text);
                }
                catch
                {
                    val = "";
                }
                return val;
            }, true)
            {
                DefaultWidth = 200,
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => {
                    if (manager is WallManager km) { return km.Description; }
                    return null;
                },
            });

            // Shows user_name but filters on altKey User.id as a number. Because PropertyId is 0,
            // getKey picks altKey, so choosing user 5 yields User.id, the operand key and 5. The
            // readable summary then turns 5 back into a name through DataQuery.
            cfg.Columns.Add(new TextColumn("User.name", Language.Translate("cdesk_default_created_by"), (arg) =>
            {
                var pT = arg as Wall;
                if (pT == null)
                {
                    return "";
                }
                object val = "";
                try
                {
                    val = pT.user_name;
                }
                catch
                {
                    val = "";
                }
                return val;
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "User", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                altKey = "User.id",
                DataType = DataType.Number,
            });


            // Displays insert_date with the default DateTime.ToString. With a DateTime filter
            // value, the Date filter type compares datetime(wall.insert_date) and treats the
            // 0001-01-01 value as empty.
            cfg.Columns.Add(new TextColumn("Wall.insert_date", Language.Translate("cdesk_default_created_at"), (arg) =>
            {
                var pT = arg as Wall;
                if (pT == null)
                {
                    return "";
                }
                object val = "";
                try
                {
                    DateTime insert_date = pT.insert_date;
                    val = insert_date.ToString();
                }
                catch
                {
                    val = "";
                }
                return val;
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
            });

            // The category is converted with Convert.ToInt32 and looked up in categories by id.
            // The cell shows "" when nothing matches or the conversion throws.
            cfg.Columns.Add(new TextColumn("Wall.category", Language.Translate("cdesk_wall_category"), (arg) =>
            {
                var km = arg as Wall;
                if (km != null)
                {
                    try
                    {
                        int cat = Convert.ToInt32(km.category);

                        foreach (var p in categories)
                        {
                            if (cat == (int)p.id)
                            {
                                return p.value;
                            }
                        }
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = categories,
                DataType = DataType.Number,
                GetId = (arg) => {
                    var km = arg as Wall;
                    if (km != null)
                    {
                        try
                        {
                            return Convert.ToInt32(km.category);
                        }
                        catch
                        {
                        }
                    }
                    return null;
                },
                EditField = manager => {
                    if (manager is WallManager km) { return km.Category; }
                    return null;
                },
            });

            // Follows the category column's pattern against the types list, with its own display
            // lookup, GetId and edit field.
            cfg.Columns.Add(new TextColumn("Wall.type", Language.Translate("cdeks_wall_type"), (arg) =>
            {
                var km = arg as Wall;
                if (km != null)
                {
                    try
                    {
                        int type = Convert.ToInt32(km.type);

                        foreach (var p in types)
                        {
                            if (type == (int)p.id)
                            {
                                return p.value;
                            }
                        }
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = types,
                DataType = DataType.Number,
                GetId = (arg) => {
                    var km = arg as Wall;
                    if (km != null)
                    {
                        try
                        {
                            return Convert.ToInt32(km.type);
                        }
                        catch
                        {
                        }
                    }
                    return null;
                },
                EditField = manager => {
                    if (manager is WallManager km) { return km.Type; }
                    return null;
                },
            });

            return cfg;
        }
    }
}
