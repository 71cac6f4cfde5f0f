/*
 * Builds the form cells that edit a list of custom properties, grouped into sections, and caches
 * the sections it builds. GenerateCustomerPropertyUI walks each property's values and base
 * properties. It picks or reuses a section header per property and makes one cell per base
 * property: FileManager builds the signature and attachment cells, and GetCell builds the rest by
 * dispatching on type_id. Each builder wires the FormCell delegates the same way. LoadAction
 * copies baseProperty.value into the view, SaveAction writes the view's value back, and StrValue
 * renders display text. The built sections are stored in cachedCells and handed out again until
 * ResetCache runs, which headers and the delete button do before calling refreshAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaVio;
using static RenlaVio.v2.Controls.TextBox;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prilatix {
    /// <summary>
    /// Holds the panel and layout that are handed to the views it creates, plus the one-slot
    /// section cache shared by GenerateCustomerPropertyUI and ResetCache.
    /// </summary>
    public class CustomPropertyCells {
        /// <summary>
        /// Null means nothing is built yet. Once set, GenerateCustomerPropertyUI returns these same
        /// sections and cell lists instead of rebuilding, until ResetCache sets it back to null.
        /// </summary>
        private Dictionary<FormCell.Section, List<FormCell>> cachedCells;
        /// <summary>
        /// Passed to every FormCell and to the CellFile, CellHeader and CellEditText views;
        /// GetIpRange switches to the parameterless CellEditText constructor when this is null.
        /// </summary>
        private Panel controller;
        private StackLayout layout;

        /// <summary>
        /// A new list is built on each access. The ids are the lower-cased bool strings "true" and
        /// "false" plus "" for not set, which match the strings that GetTristate's LoadAction puts
        /// into the view and that its SaveAction parses back.
        /// </summary>
        public List<InovaObject> TristateItems => new List<InovaObject> {
            new InovaObject {
                id = true.ToString().ToLower(),
                value = Language.Translate("prilatix_default_true")
            },
            new InovaObject {
                id = false.ToString().ToLower(),
                value = Language.Translate("prilatix_default_false")
            },
            new InovaObject {
                id = "",
                value = Language.Translate("prilatix_default_not_set")
            }
        };

        /// <summary>
        /// Only stores the two references; no cells are built until GenerateCustomerPropertyUI is
        /// called.
        /// </summary>
        public CustomPropertyCells(Panel controller, StackLayout layout) {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Adds one section per header with its cells to the caller's dictionary, and keeps the
        /// same sections in cachedCells so later calls can reuse them. When tabId is given, only
        /// properties whose tab_id equals it are built.
        /// </summary>
        public void GenerateCustomerPropertyUI(Dictionary<FormCell.Section, List<FormCell>> cells,
            List<CustomProperty> properties, Action refreshAction, Action<int, int?, int> addFileAction = null,
            int? tabId = null) {
            // A null list returns at once, leaving both the caller's dictionary and the cache
            // untouched.
            if (properties == null) return;

            var ms = false;
            // Cache hit: the earlier sections are copied in and the method returns, so this call's
            // properties and tabId are ignored until ResetCache runs. Dictionary.Add throws on a
            // key the caller already holds; the empty catch keeps the caller's entry and goes on
            // to the next section.
            if (cachedCells != null) {
                foreach (var keyValuePair in cachedCells) {
                    try {
                        cells.Add(keyValuePair.Key, keyValuePair.Value);
                    } catch {
                    }
                }

                return;
            }

            ms = false;
            // The cache is created before the loop, so the next call takes the cache-hit path even
            // if this call built no cells.
            cachedCells = new Dictionary<FormCell.Section, List<FormCell>>();
            // Consecutive simple properties share one nonGroupedheader section. A grouped property
            // sets it back to null, so the next simple property opens a new untitled section after
            // the group.
            FormCell.Section groupedHeader = null, nonGroupedheader = null;
            foreach (var customProperty in properties) {
                // A property whose tab_id differs from a supplied tabId is skipped entirely,
                // including the values fix-up below.
                if (tabId.HasValue && tabId != customProperty.tab_id) continue;
                // A property without values gets a single value with a null id that shares the
                // property's own baseproperties list, so the loops below still produce its cells.
                if (customProperty.values == null) {
                    customProperty.values = new List<CustomProperty.Value> {
                        new CustomProperty.Value {
                            id = null,
                            baseproperties = customProperty.baseproperties
                        }
                    };
                }

                // The property counts as grouped when it is multivalue or its first value has more
                // than one base property. Example: one value holding 2 base properties gives ms =
                // true, so the property gets its own titled header.
                if (customProperty.multivalue || (customProperty.values != null && customProperty.values.Count > 0
                                                                                && customProperty.values[0].baseproperties
                                                                                != null &&
                                                                                customProperty.values[0].baseproperties
                                                                                    .Count > 1))
                    ms = true;
                else ms = false;
                // The simple path needs ms false and property-level baseproperties that are null
                // or hold at most one entry; the property pattern also matches null.
                if (!ms && customProperty.baseproperties is not { Count: > 1 }) {
                    groupedHeader = null;
                    if (nonGroupedheader == null) {
                        // Refreshing from this header drops the cache first, so the refreshed form
                        // is rebuilt from the current properties rather than taken from the cache.
                        nonGroupedheader = GetNonGroupHeader(() => {
                            ResetCache();
                            refreshAction();
                        });
                        // A header whose section is already a key would make Add throw; the catch
                        // keeps the existing list so cells still go into it.
                        try {
                            cachedCells.Add(groupedHeader ?? nonGroupedheader, new List<FormCell>());
                        } catch {
                        }
                    }
                } else {
                    nonGroupedheader = null;
                    // Each grouped property gets a fresh header. ms is passed as forceShow, so the
                    // section is visible even when GetHeader's own grouping test would not show
                    // it.
                    groupedHeader = GetHeader(customProperty, () => {
                        ResetCache();
                        refreshAction();
                    }, ms);
                    // Same duplicate-key guard as above. Sections are keyed by the Section object,
                    // so whether a repeat collides depends on how FormCell.Section compares.
                    try {
                        cachedCells.Add(groupedHeader ?? nonGroupedheader, new List<FormCell>());
                    } catch {
                    }
                }

                var idx = -1;
                foreach (var subitem in customProperty.values) {
                    idx += 1;
                    foreach (var baseProperty in subitem.baseproperties) {
                        // Only a required property with exactly one value marks its base
                        // properties required. With several values, each base property keeps its
                        // own flag.
                        if (customProperty.values != null && customProperty.values.Count == 1
                                                           && customProperty.required)
                            baseProperty.required = true;

                        // Signature selects skip GetCell and come from FileManager. They use the
                        // same "propertyId_basePropertyId" key and are enabled by the display
                        // condition evaluated against the sibling base properties of this value
                        // only.
                        if (baseProperty.type_id == 19) {
                            // type 19 = SignatureSelect

                            var sigCell = FileManager.GetSignatureSelect(baseProperty,
                                customProperty.id + "_" + baseProperty.id, false, baseProperty.name);

                            sigCell.Enabled = () =>
                                CustomProperty.CheckCondition(baseProperty, subitem.baseproperties);
                            // Every change of this cell triggers refreshAction, so dependent
                            // conditions are re-checked at once.
                            sigCell.ValueChangedAction = refreshAction;
                            // The original value is captured before the cell is added, after its
                            // delegates are in place.
                            sigCell.SetOriginalValue();
                            cachedCells[groupedHeader ?? nonGroupedheader].Add(sigCell);
                            continue;
                        } else if (baseProperty.type_id == 11) {
                            // The attachment browser gets the base property's own list, so a
                            // missing list is created first and stays attached to the base
                            // property.
                            if (baseProperty.file_list == null)
                                baseProperty.file_list = new List<Attachment>();

                            var attachmentCell = FileManager.GetAttachmentBrowser(baseProperty.file_list,
                                customProperty.id + "_" + baseProperty.id, true, baseProperty.name);

                            attachmentCell.Enabled = () =>
                                CustomProperty.CheckCondition(baseProperty, subitem.baseproperties);
                            attachmentCell.ValueChangedAction = refreshAction;
                            attachmentCell.SetOriginalValue();
                            cachedCells[groupedHeader ?? nonGroupedheader].Add(attachmentCell);

                            foreach (var attachment in baseProperty.file_list) {
                                var x = attachment.delete;
                            }

                            continue;
                        }

                        // The property's baseproperties is pointed at the current value's list
                        // before GetCell. GetBasePropTitle reads its count, so each cell's title
                        // follows the value being built.
                        customProperty.baseproperties = subitem.baseproperties;
                        var cell = GetCell(baseProperty, customProperty);
                        // This replaces whatever Enabled the builder set. For example,
                        // GetBoolean's and GetFroala's always-true Enabled becomes a check of the
                        // display condition followed by CanRead, and a false condition disables
                        // the cell.
                        cell.Enabled = () => {
                            var temp = CustomProperty.CheckCondition(baseProperty, subitem.baseproperties);
                            if (temp) return baseProperty.CanRead;
                            return temp;
                        };

                        // If any sibling's visibility query tree refers to this base property's
                        // id, edits here call refreshAction so that sibling's visibility is
                        // re-evaluated. One match is enough, hence the break.
                        foreach (var item in subitem.baseproperties)
                            if (item.visibility_condition != null && item.visibility_condition.query != null) {
                                if (CheckVisibilityCondition(baseProperty.id,
                                        new List<CustomProperty.Query> {item.visibility_condition.query})) {
                                    cell.ValueChangedAction = refreshAction;
                                    break;
                                }
                            }

                        // The original value is taken after Enabled and ValueChangedAction are
                        // wired.
                        cell.SetOriginalValue();
                        cachedCells[groupedHeader ?? nonGroupedheader].Add(cell);
                    }
                }
            }

            // The same publishing step as the cache-hit path, now with the newly built sections.
            foreach (var keyValuePair in cachedCells) {
                try {
                    cells.Add(keyValuePair.Key, keyValuePair.Value);
                } catch {
                }
            }
        }

        /// <summary>
        /// Check box cell for type 1 that reads and writes baseProperty.value unchanged. It has no
        /// ReadOnly or StrValue delegate, and its always-true Enabled is overridden by
        /// GenerateCustomerPropertyUI.
        /// </summary>
        public FormCell GetBoolean(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                View = new CheckField()
            };
            return formCell;
        }

        /// <summary>
        /// Maps type_id to a builder. Any id without a case, such as 14, 16 or 17, gets a plain
        /// text cell. Types 11 and 19 map to GetFile here, though GenerateCustomerPropertyUI
        /// handles them before reaching this switch.
        /// </summary>
        public FormCell GetCell(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            switch (baseProperty.type_id) {
                case 1:
                    return GetBoolean(baseProperty, property);
                case 2:
                    return GetTristate(baseProperty, property);
                case 3:
                    return GetInt(baseProperty, property);
                case 4:
                case 20:
                    return GetDecimal(baseProperty, property);
                case 5:
                    return GetDate(baseProperty, property);
                case 6:
                    return GetTime(baseProperty, property);
                case 7:
                    return GetDateTime(baseProperty, property);
                case 8:
                    return GetText(baseProperty, property);
                case 9:
                    return GetText(baseProperty, property);
                // Relation fields use a local database select when GetQuery returns a query
                // description, and otherwise a select filled from the API.
                case 10: {
                    var query = CustomProperty.GetQuery(baseProperty.apipath_id, baseProperty.apipath,
                        baseProperty.apipath_params, baseProperty.id);
                    if (query != null) return GetRelationOffline(baseProperty, query, property);

                    return GetRelation(baseProperty, property);
                }
                case 11:
                    return GetFile(baseProperty, property);
                case 12:
                    return GetIpRange(baseProperty, property);
                case 15:
                    return GetIpRange(baseProperty, property);
                case 13:
                    return GetCustomEnum(baseProperty, property);
                case 19:
                    return GetFile(baseProperty, property);
                case 18:
                    return GetFroala(baseProperty, property);
                default:
                    return GetText(baseProperty, property);
            }
        }

        /// <summary>
        /// Select cell for type 13. Its options are the CustomEnumVal rows in the local repository
        /// whose enum_id matches customenum_id and whose in_use is true, with the row id and name
        /// as option id and text.
        /// </summary>
        public FormCell GetCustomEnum(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            FormCell cell = null;
            // The variable is declared first so that the lambdas below can reach cell.View after
            // construction.
            cell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = (formCell) => {
                    // A true argument always makes the cell read-only; a false one makes it
                    // read-only only when the user lacks CanEdit.
                    if (!formCell) return !baseProperty.CanEdit;
                    return true;
                },
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value ?? 0,
                LoadAction = obj => {
                    // The query runs only when the view has no DataSet yet. The result is also
                    // stored in LoadedDataSet, and that stored list is handed to the view when the
                    // view already has one.
                    if (cell.View.DataSet == null) {
                        var db = new List<InovaObject>();

                        var dataset = PrilatixRepository.Query<CustomEnumVal>(
                            "SELECT * FROM CustomEnumVal WHERE enum_id = ? AND in_use = ?", baseProperty.customenum_id,
                            true).Select(arg => new InovaObject {id = arg.id, value = arg.name}).ToList();

                        // A null result still leaves an empty option list rather than a null
                        // DataSet.
                        if (dataset != null) db.AddRange(dataset);

                        baseProperty.LoadedDataSet = db;
                        (obj as FormCell.IView).DataSet = db;
                    } else {
                        (obj as FormCell.IView).DataSet = baseProperty.LoadedDataSet;
                    }

                    // Values deserialized from JSON arrays become a List<string>, and
                    // single-valued fields keep only the first entry. Example: ["5","7"] stays a
                    // list for a multivalue field and becomes "5" otherwise.
                    var arr = baseProperty.value as JArray;
                    if (arr != null) {
                        baseProperty.value = arr.Values<string>()?.ToList();
                        if (!baseProperty.multivalue.HasValue || (baseProperty.multivalue.HasValue &&
                                baseProperty.multivalue.Value == false)) {
                            if (baseProperty.value is IEnumerable<string> strData)
                                baseProperty.value = strData.FirstOrDefault();
                        }
                    }

                    // Multivalue fields get a List<int> from TryGetListData. Single fields get an
                    // int, where null converts to 0 and unparsable text such as "abc" throws and
                    // falls back to 0, the id of no selection.
                    if (baseProperty.multivalue.HasValue && baseProperty.multivalue.Value)
                        (obj as FormCell.IView).Data = TryGetListData(baseProperty);
                    else {
                        var val = 0;
                        try {
                            val = Convert.ToInt32(baseProperty.value);
                        } catch {
                            val = 0;
                        }

                        (obj as FormCell.IView).Data = val;
                    }
                },
                StrValue = (view) => GetDisplayText(cell, view.Data),
                SaveAction = obj => {
                    // The raw selection is stored, and its display text is cached beside it in
                    // localPrependItem.
                    baseProperty.value = obj;
                    baseProperty.localPrependItem = GetDisplayText(cell, obj);
                },
                View = GetSelectType(baseProperty)
            };
            return cell;
        }

        /// <summary>
        /// Date-only picker that allows an empty date. The stored value may already be a DateTime
        /// or an API-format string.
        /// </summary>
        public FormCell GetDate(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => {
                    // Any value that is not a DateTime is cast to string, so a stored value of
                    // another type would throw here; null is passed on to GetUtcFromApiFormat.
                    if (baseProperty.value is DateTime)
                        (obj as FormCell.IView).Data = baseProperty.value;
                    else
                        (obj as FormCell.IView).Data =
                            DateTimeHelper.GetUtcFromApiFormat((string) baseProperty.value);
                },
                SaveAction = obj => {
                    // Year 1 is default(DateTime), which the nullable picker yields for an empty
                    // date, so it is stored as null. Example: a cleared picker gives 0001-01-01
                    // and the value becomes null.
                    if (obj is DateTime) {
                        var dt = (DateTime) obj;
                        if (dt.Year == 1) {
                            baseProperty.value = null;
                            return;
                        }
                    }

                    baseProperty.value = obj;
                },
                StrValue = view => {
                    // Non-DateTime data and the year-1 empty date both render as an empty string.
                    var datetime = "";
                    if (view.Data is DateTime dtTemp)
                        if (dtTemp.Year != 1)
                            datetime = DateTimeHelper.OnlyDate(dtTemp);
                    return datetime;
                },
                View = new DateTimeField {
                    Mode = DateTimePickerMode.Date,
                    SupportNullDatetime = true
                }
            };
            return formCell;
        }

        /// <summary>
        /// Date-and-time variant of GetDate, with the picker left in its default mode and text from
        /// DateWithTime.
        /// </summary>
        public FormCell GetDateTime(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                StrValue = view => {
                    var datetime = "";
                    if (view.Data is DateTime dtTemp)
                        if (dtTemp.Year != 1)
                            datetime = DateTimeHelper.DateWithTime(dtTemp);
                    return datetime;
                },
                LoadAction = obj => {
                    if (baseProperty.value is DateTime)
                        (obj as FormCell.IView).Data = baseProperty.value;
                    else
                        (obj as FormCell.IView).Data =
                            DateTimeHelper.GetUtcFromApiFormat((string) baseProperty.value);
                },
                SaveAction = obj => {
                    // Same empty-date rule as GetDate: default(DateTime) is stored as null.
                    if (obj is DateTime) {
                        var dt = (DateTime) obj;
                        if (dt.Year == 1) {
                            baseProperty.value = null;
                            return;
                        }
                    }

                    baseProperty.value = obj;
                },
                View = new DateTimeField {SupportNullDatetime = true}
            };
            return formCell;
        }

        /// <summary>
        /// Decimal input for types 4 and 20. The view's value is stored without conversion, and the
        /// display text swaps commas for dots, so "3,5" is shown as "3.5".
        /// </summary>
        public FormCell GetDecimal(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                StrValue = view => (view.Data?.ToString() ?? "").Replace(",", "."),
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                View = new TextField {Mode = InputMode.Decimal}
            };
            return formCell;
        }

        /// <summary>
        /// File cell using CellFile with the shared controller and layout. Its display text is
        /// always empty, so it adds nothing to text summaries.
        /// </summary>
        public FormCell GetFile(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                StrValue = view => "",
                View = new CellFile(controller, layout, true)
            };
            return formCell;
        }

        /// <summary>
        /// The grouping test repeats the one in GenerateCustomerPropertyUI. Only grouped sections
        /// get a title, with an asterisk when required (a required "Address" gives "Address*"), and
        /// the section is shown when grouped or forced.
        /// </summary>
        public FormCell.Section GetHeader(CustomProperty property, Action refreshAction, bool forceShow) {
            var grouped = property.multivalue || (property.values != null && property.values.Count > 0
                                                                          && property.values[0].baseproperties !=
                                                                          null &&
                                                                          property.values[0].baseproperties.Count >
                                                                          1);
            var title = property.required ? property.name + "*" : property.name;
            var formCell = new FormCell.Section(property.id, forceShow || grouped, grouped ? title : "") {
                View = new CellHeader(controller, layout, property, refreshAction)
            };
            return formCell;
        }

        /// <summary>
        /// Integer input. Null or empty text clears the value, and other input goes through
        /// Convert.ToInt32. Example: "12" stores 12, while "1.5" throws and leaves the previous
        /// value in place.
        /// </summary>
        public FormCell GetInt(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                StrValue = view => view.Data?.ToString(),
                SaveAction = obj => {
                    if (obj == null || obj as string == "") {
                        baseProperty.value = null;
                        return;
                    }

                    try {
                        baseProperty.value = Convert.ToInt32(obj);
                    } catch {
                    }
                },
                View = new TextField {Mode = InputMode.Number}
            };
            return formCell;
        }

        public FormCell GetIpRange(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value != null
                    ? baseProperty.value.ToString().Replace("\n", "").Replace("\r", "").Replace(" ", "")
                    : "",
                StrValue = view => view.Data != null
                    ? view.Data.ToString().Replace("\n", "").Replace("\r", "").Replace(" ", "")
                    : "",
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                View = controller != null ? new CellEditText(controller, layout) : new CellEditText()
            };
            return formCell;
        }

        /// <summary>
        /// Always-visible, untitled section with id 0 whose CellHeader gets neither a property nor
        /// an action.
        /// </summary>
        public FormCell.Section GetNonGroupHeader(Action refreshAction) {
            var formCell = new FormCell.Section(0, true, "") {
                View = new CellHeader(controller, layout, null, null)
            };
            return formCell;
        }

        /// <summary>
        /// Select filled from an API list. The options are loaded once per base property into
        /// LoadedDataSet, which later loads hand straight to the view.
        /// </summary>
        public FormCell GetRelation(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            FormCell cell = null;
            cell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value ?? 0,
                StrValue = view => GetDisplayText(cell, view.Data),
                LoadAction = obj => {
                    if (baseProperty.LoadedDataSet == null) {
                        // A blank option with id 0 comes first, so the 0 that LoadAction uses for
                        // an unset value shows as empty.
                        var db = new List<InovaObject> {new() {id = 0, value = ""}};
                        // apipath_custom wins over apipath. With neither set, only the blank
                        // option is cached.
                        var api = baseProperty.apipath_custom;
                        if (string.IsNullOrEmpty(api)) api = baseProperty.apipath;
                        if (!string.IsNullOrEmpty(api))
                            try {
                                var aCustomParams = "";
                                try {
                                    // apipath_params is read as a JSON object of strings and
                                    // turned into a query string, so {"a":"1","b":"2"} gives
                                    // "a=1&b=2". Parse errors fall back to no parameters.
                                    if (!string.IsNullOrEmpty(baseProperty.apipath_params)) {
                                        var dic = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                                            baseProperty.apipath_params);
                                        foreach (var o in dic)
                                            aCustomParams += string.IsNullOrEmpty(aCustomParams)
                                                ? o.Key + "=" + o.Value
                                                : "&" + o.Key + "=" + o.Value;
                                    }
                                } catch {
                                    aCustomParams = "";
                                }

                                // Requests "api/{api}", adding "/pg:1/pp:all" when fullList is
                                // set. Any failure is swallowed, leaving the list with only the
                                // blank option, and that list is still cached.
                                var data = ApiPortal.GetList<CustomEnumVal>($"api/{api}" +
                                                                            (baseProperty.fullList
                                                                                ? "/pg:1/pp:all" : ""),
                                        "", aCustomParams)
                                    .Select(arg => new InovaObject {id = arg.id, value = arg.name}).ToList();
                                db.AddRange(data);
                            } catch {
                            }

                        baseProperty.LoadedDataSet = db;
                        (obj as FormCell.IView).DataSet = db;
                    } else {
                        (obj as FormCell.IView).DataSet = baseProperty.LoadedDataSet;
                    }

                    // Same JSON-array normalization as GetCustomEnum: a single-valued field keeps
                    // only the first string.
                    var arr = baseProperty.value as JArray;
                    if (arr != null) {
                        baseProperty.value = arr.Values<string>()?.ToList();
                        if (!baseProperty.multivalue.HasValue || (baseProperty.multivalue.HasValue &&
                                baseProperty.multivalue.Value == false)) {
                            if (baseProperty.value is IEnumerable<string> strData)
                                baseProperty.value = strData.FirstOrDefault();
                        }
                    }

                    // Same selection rules as GetCustomEnum: a list of ints for multivalue fields,
                    // otherwise an int that falls back to 0.
                    if (baseProperty.multivalue.HasValue && baseProperty.multivalue.Value)
                        (obj as FormCell.IView).Data = TryGetListData(baseProperty);
                    else {
                        var val = 0;
                        try {
                            val = Convert.ToInt32(baseProperty.value);
                        } catch {
                            val = 0;
                        }

                        (obj as FormCell.IView).Data = val;
                    }
                },
                SaveAction = obj => {
                    // The selection is stored as given, with its option text cached in
                    // localPrependItem.
                    baseProperty.value = obj;
                    baseProperty.localPrependItem = GetDisplayText(cell, obj);
                },
                View = GetSelectType(baseProperty)
            };
            return cell;
        }

        /// <summary>
        /// Relation cell backed by the local database. The string array from GetQuery serves as the
        /// DbSelectField or DbMultiSelectField DataSet and as the lookup description for
        /// GetOfflineDisplayText.
        /// </summary>
        public FormCell GetRelationOffline(CustomProperty.BaseProperty baseProperty, string[] dataset,
            CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value ?? 0,
                StrValue = view => view.Data != null ? GetOfflineDisplayText(dataset, view.Data) : "",
                LoadAction = obj => {
                    (obj as FormCell.IView).DataSet = dataset;
                    // Same JSON-array normalization and int fallback as the API relation.
                    var arr = baseProperty.value as JArray;
                    if (arr != null) {
                        baseProperty.value = arr.Values<string>()?.ToList();
                        if (!baseProperty.multivalue.HasValue || (baseProperty.multivalue.HasValue &&
                                baseProperty.multivalue.Value == false)) {
                            if (baseProperty.value is IEnumerable<string> strData)
                                baseProperty.value = strData.FirstOrDefault();
                        }
                    }

                    if (baseProperty.multivalue.HasValue && baseProperty.multivalue.Value)
                        (obj as FormCell.IView).Data = TryGetListData(baseProperty);
                    else {
                        var val = 0;
                        try {
                            val = Convert.ToInt32(baseProperty.value);
                        } catch {
                            val = 0;
                        }

                        (obj as FormCell.IView).Data = val;
                    }
                },
                SaveAction = obj => {
                    // The stored value is the raw selection. A single int is wrapped in an array
                    // only for the text lookup, so GetOfflineDisplayText takes its IN (?) branch;
                    // an int 7 is looked up as [7].
                    baseProperty.value = obj;
                    if (obj is int valTemp) {
                        obj = new[] {valTemp};
                    }

                    baseProperty.localPrependItem = GetOfflineDisplayText(dataset, obj);
                },
                View = GetDbSelectType(baseProperty)
            };
            return formCell;
        }

        /// <summary>
        /// Plain text input for types 8, 9 and every unlisted type id, storing whatever the view
        /// returns.
        /// </summary>
        public FormCell GetText(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                StrValue = view => view.Data?.ToString(),
                View = new TextField()
            };
            return formCell;
        }

        /// <summary>
        /// HTML editor cell for type 18. It sets no ReadOnly delegate, and its always-true Enabled
        /// is overridden by GenerateCustomerPropertyUI.
        /// </summary>
        public FormCell GetFroala(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.value,
                SaveAction = obj => baseProperty.value = obj,
                StrValue = view => view.Data?.ToString(),
                View = new HtmlField()
            };
            return formCell;
        }

        /// <summary>
        /// Time-only variant of GetDate: the same load and empty-date rules, with text from
        /// OnlyTime.
        /// </summary>
        public FormCell GetTime(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form =>
                    !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                StrValue = view => {
                    var datetime = "";
                    if (view.Data is DateTime dtTemp)
                        if (dtTemp.Year != 1)
                            datetime = DateTimeHelper.OnlyTime(dtTemp);
                    return datetime;
                },
                LoadAction = obj => {
                    if (baseProperty.value is DateTime)
                        (obj as FormCell.IView).Data = baseProperty.value;
                    else
                        (obj as FormCell.IView).Data =
                            DateTimeHelper.GetUtcFromApiFormat((string) baseProperty.value);
                },
                SaveAction = obj => {
                    // A default(DateTime) from a cleared picker is stored as null.
                    if (obj is DateTime) {
                        var dt = (DateTime) obj;
                        if (dt.Year == 1) {
                            baseProperty.value = null;
                            return;
                        }
                    }

                    baseProperty.value = obj;
                },
                View = new DateTimeField {
                    Mode = DateTimePickerMode.Time,
                    SupportNullDatetime = true
                }
            };
            return formCell;
        }

        /// <summary>
        /// Three-way select over TristateItems. LoadAction turns a stored bool into "true" or
        /// "false" and null into "", matching the option ids.
        /// </summary>
        public FormCell GetTristate(CustomProperty.BaseProperty baseProperty, CustomProperty property) {
            var formCell = new FormCell(controller) {
                key = property.id + "_" + baseProperty.id,
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                BasePropertyId = baseProperty.id,
                BaseProperty = baseProperty,
                Enabled = () => baseProperty.CanRead,
                ReadOnly = form => !form ? !baseProperty.CanEdit : true,
                Required = baseProperty.required,
                Title = GetBasePropTitle(baseProperty, property),
                FieldValue = () => baseProperty.value,
                StrValue = view => view.Data?.ToString(),
                LoadAction = (obj) => {
                    (obj as FormCell.IView).Data =
                        baseProperty.value == null ? "" : baseProperty.value.ToString().ToLower();
                    (obj as FormCell.IView).DataSet = TristateItems;
                },
                SaveAction = obj => {
                    // bool.Parse accepts "true" or "false" in any letter case. The not-set option
                    // "", null and any other text throw, and the value is stored as null.
                    try {
                        baseProperty.value = bool.Parse(obj as string);
                    } catch (Exception) {
                        baseProperty.value = null;
                    }
                },
                View = new SelectField()
            };
            return formCell;
        }

        /// <summary>
        /// Button cell keyed "propertyId_del". Its data is an action that removes the value at
        /// valueIndex, drops the cache and refreshes. The index is only checked by RemoveAt when
        /// the button is clicked.
        /// </summary>
        public FormCell GetDeletePropertyValueCell(CustomProperty property, int valueIndex, Action refreshAction) {
            var formCell = new FormCell(controller) {
                key = property.id + "_del",
                DoNotFormatTitlle = true,
                PropertyId = property.id,
                Title = Language.Translate("server_conflict_deleteBtn_lbl"),
                FieldValue = () => "",
                Enabled = () => true,
                LoadAction = obj => (obj as FormCell.IView).Data = new Action(() => {
                    property.values.RemoveAt(valueIndex);
                    ResetCache();
                    refreshAction();
                }),
                SaveAction = obj => { },
                StrValue = view => "",
                View = new ButtonField()
            };
            return formCell;
        }

        /// <summary>
        /// Forces the next GenerateCustomerPropertyUI call to rebuild. Callers' dictionaries keep
        /// their own entries, because only the section and list references were copied into them.
        /// </summary>
        public void ResetCache() {
            if (cachedCells != null) {
                cachedCells.Clear();
                cachedCells = null;
            }
        }

        /// <summary>
        /// A property with exactly one base property shows its own name; null or any other count
        /// shows the base property's name.
        /// </summary>
        private string GetBasePropTitle(CustomProperty.BaseProperty baseProperty, CustomProperty property)
            => property.baseproperties is not {Count: 1} ? baseProperty.name : property.name;

        /// <summary>
        /// A multivalue flag that is null or false gives the single-select field.
        /// </summary>
        private FormCell.IView GetDbSelectType(CustomProperty.BaseProperty baseProperty) {
            if (baseProperty.multivalue.HasValue && baseProperty.multivalue.Value)
                return new DbMultiSelectField();
            return new DbSelectField();
        }

        private FormCell.IView GetSelectType(CustomProperty.BaseProperty baseProperty) {
            if (baseProperty.multivalue.HasValue && baseProperty.multivalue.Value)
                return new MultiSelectField();
            return new SelectField();
        }

        /// <summary>
        /// Depth-first search of the query tree for a node whose col equals viewId, stopping once
        /// check is true. When a node has sub-queries, their result replaces that node's own match.
        /// </summary>
        private bool CheckVisibilityCondition(int viewId, List<CustomProperty.Query> queries) {
            var check = false;
            foreach (var query in queries) {
                if (query.col == viewId) check = true;
                if (query.query != null) check = CheckVisibilityCondition(viewId, query.query);
                if (check) break;
            }

            return check;
        }

        /// <summary>
        /// Turns the stored value into ints for multi-selects and returns an empty list when
        /// nothing fits. A list skips elements that fail to convert. "1,2,3" gives [1,2,3], but
        /// "1,x" throws during parsing and adds nothing. "5" gives [5], and a plain int is wrapped.
        /// </summary>
        private List<int> TryGetListData(CustomProperty.BaseProperty baseProperty) {
            var data = new List<int>();
            var arr = baseProperty.value as System.Collections.IList;
            if (arr != null) {
                foreach (var el in arr)
                    try {
                        data.Add(Convert.ToInt32(el));
                    } catch {
                    }
            }
            else if (baseProperty.value is string strData && strData.Contains(",")) {
                try {
                    foreach (var number in strData.Split(",").Select(int.Parse).ToList()) data.Add(number);
                } catch {
                }
            }
            else if (baseProperty.value is string number && int.TryParse(number, out int result)) {
                data.Add(result);
            } else if (baseProperty.value is int dataInt) {
                data.Add(dataInt);
            }

            return data;
        }

        /// <summary>
        /// Ids are compared as strings, so an int 5 matches an option id "5". Ids with no matching
        /// option are skipped, matches are joined with ", ", and a DataSet that is not a
        /// List&lt;InovaObject&gt; gives "".
        /// </summary>
        private static string GetDisplayText(FormCell cell, object data) {
            if (data == null) return "";
            var str = "";
            var dataSet = cell.View.DataSet as List<InovaObject>;
            if (data is System.Collections.IList list) {
                foreach (var item in list) {
                    var found = dataSet?.FirstOrDefault(arg => arg.id?.ToString() == item?.ToString());
                    if (found != null) {
                        if (!string.IsNullOrEmpty(str)) str += ", ";
                        str += found.value;
                    }
                }
            } else {
                var found = dataSet?.FirstOrDefault(arg => arg.id?.ToString() == data?.ToString());
                if (found != null) str += found.value;
            }

            return str;
        }

        /// <summary>
        /// Reads the lookup description by position: [0] is the table, [1] the selected column, [2]
        /// the match column, and a sixth entry, when present, replaces the match column.
        /// </summary>
        internal static string GetOfflineDisplayText(string[] ds, object data) {
            var str = "";
            var parse = ds;
            var whereClause = parse.Length == 6 ? parse[5] : "";
            var keyColumn = parse[3];
            var valueColumn = parse[1];
            var displayName = parse[4];
            var tableName = parse[0];
            var valueColumn2 = parse[2];

            // A list becomes one placeholder per element, so [3,4] gives "IN (?, ?)" with 3 and 4
            // as arguments. The table and column names are joined into the SQL as given.
            if (data is System.Collections.IList arr && !(data is string)) {
                var allData = "";
                var args = new List<object>();
                foreach (var obj in arr) {
                    if (!string.IsNullOrWhiteSpace(allData)) allData += ", ";
                    allData += "?";
                    args.Add(obj);
                }

                var listItems = PrilatixRepository.Query<ObjectId>("SELECT " + valueColumn + " FROM " +
                                                                tableName + " WHERE " +
                                                                (string.IsNullOrEmpty(whereClause)
                                                                    ? valueColumn2
                                                                    : whereClause) + " IN (" +
                                                                allData + ")", args.ToArray())
                    ?.Select(arg => new ListItem {Key = arg.id.ToString(), Text = arg.value}).ToList();
                // The texts of all returned rows are joined with ", " in the order the query
                // returns them.
                if (listItems != null)
                    foreach (var listItem in listItems) {
                        if (!string.IsNullOrEmpty(str)) str += ", ";
                        str += listItem.Text;
                    }
            } else {
                // A single value is matched with "= ?" and only the first row's text is used; no
                // row leaves the text empty.
                var listItem =
                    PrilatixRepository.Query<ObjectId>("SELECT " + valueColumn + " FROM " + tableName + " WHERE " +
                                                    (string.IsNullOrEmpty(whereClause) ? valueColumn2 : whereClause) +
                                                    " = ? ",
                        data)?.Select(arg => new ListItem {Key = arg.id.ToString(), Text = arg.value}).FirstOrDefault();
                if (listItem != null) str += listItem.Text;
            }

            return str;
        }
    }
}
