/*
 * Supplies id/value lists for selection controls, built from a fixed language list, section and
 * link lists that depend on permissions and settings, option lists read from the application's
 * config enums, and rows of the Enums table read through PrilatixRepository. Most table-backed
 * lists go through GetByEnumNameId, which filters one enum group, can keep only rows in use,
 * orders by the order column and takes the display text from Lang. The public wrappers call it
 * once for in-use rows. When the record's current value is missing from that result, they call it
 * again without the in-use filter, so a retired value is appended and still shown. Dictionary
 * properties flatten these lists into id-to-text or id-to-action-code maps.
 */
using RenlaVio.v2;
using ValroRo;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    /// <summary>
    /// Every member is static and has no backing field, so each property read queries config,
    /// permissions or the database again and returns a new list.
    /// </summary>
    public static class EnumManager
    {
        /// <summary>
        /// The ids sk, en, cz and hu are the same codes GetRequestEnum switches on. A language
        /// added here without a matching case there gets no translated text.
        /// </summary>
        public static List<InovaObject> Languages
        {
            get
            {
                return new List<InovaObject>()
                {
                    new InovaObject()
                    {
                        id = "sk",
                        value = "Slovenčina"
                    },
                    new InovaObject()
                    {
                        id = "en",
                        value = "English"
                    },
                    new InovaObject()
                    {
                        id = "cz",
                        value = "Čestina"
                    },
                    new InovaObject()
                    {
                        id = "hu",
                        value = "Magyar"
                    },
                };
            }
        }

        /// <summary>
        /// Builds the section list in a fixed order. The discussion section (id 19) always comes
        /// first. Each further section is added only when the user has Read access to its module,
        /// and some also need their feature enabled in global settings. For example, a user with
        /// Read on task and calendar only, with tasks enabled, gets ids 19, 1, 6.
        /// </summary>
        public static List<InovaObject> Sections
        {
            get
            {
                List<InovaObject> list = new List<InovaObject>();
                list.Add(new InovaObject { id = 19, value = Language.Translate("req_discussion_section") });

                if (Acl.Access(Acl.Modules.directory_customer, Acl.Action.Read))
                {
                    list.Add(new InovaObject { id = 2, value = Language.Translate("companies") });
                }
                if (Acl.Access(Acl.Modules.directory_contact, Acl.Action.Read))
                {
                    // Contacts are shown when no connector configuration exists or when its doas
                    // flag is off, so a null Connectors object counts as off.
                    if (PrilatixApp.Config.Connectors == null || PrilatixApp.Config.Connectors.doas == false)
                    {
                        list.Add(new InovaObject { id = 3, value = Language.Translate("prilatix_contact_lbl") });
                    }
                }
                if (Acl.Access(Acl.Modules.deal, Acl.Action.Read))
                {
                    // The null-conditional check makes a missing contract block act like a
                    // disabled one. The request, fill and task blocks below are dereferenced
                    // directly, so those blocks must be present in the settings.
                    if (PrilatixApp.Config.GlobalSettings.contract?.enabled == true)
                    {
                        list.Add(new InovaObject { id = 4, value = Language.Translate("prilatix_deals_lbl") });
                    }
                }
                if (Acl.Access(Acl.Modules.request, Acl.Action.Read))
                {
                    if (PrilatixApp.Config.GlobalSettings.request.enabled)
                    {
                        list.Add(new InovaObject { id = 0, value = Language.Translate("prilatix_request_lbl") });
                    }
                }
                if (Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read))
                {
                    if (PrilatixApp.Config.GlobalSettings.fill.enabled)
                    {
                        list.Add(new InovaObject { id = 8, value = Language.Translate("req_fulfillments_section") });
                    }
                }
                if (Acl.Access(Acl.Modules.task, Acl.Action.Read))
                {
                    if (PrilatixApp.Config.GlobalSettings.task.enabled)
                    {
                        list.Add(new InovaObject { id = 1, value = Language.Translate("prilatix_task_lbl") });
                    }
                }
                if (Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read))
                {
                    // Work orders have an explicit null check, so a missing workorder block hides
                    // the section instead of throwing.
                    if (PrilatixApp.Config.GlobalSettings.workorder != null && PrilatixApp.Config.GlobalSettings.workorder.enabled)
                    {
                        list.Add(new InovaObject { id = 12, value = Language.Translate("prilatix_work_orders_lbl") });
                    }
                }
                if (Acl.Access(Acl.Modules.cmdb_ci, Acl.Action.Read))
                {
                    // The CI section label is taken as it stands from the configured title, not
                    // from the translation table.
                    list.Add(new InovaObject { id = 17, value = PrilatixApp.Config.CiList_title });
                }
                if (Acl.Access(Acl.Modules.calendar, Acl.Action.Read))
                {
                    list.Add(new InovaObject { id = 6, value = Language.Translate("prilatix_calendar_lbl") });
                }

                return list;
            }
        }
        /// <summary>
        /// Legal forms are keyed by char_code, so ids here are strings and current is compared as a
        /// string. When current is not among the in-use forms, the form with that code is fetched
        /// again without the in-use filter and appended. A null or empty current makes that second
        /// lookup return nothing.
        /// </summary>
        public static List<InovaObject> CompanyLegalForms(string current, bool inUse = true)
        {
            var items = GetByEnumNameId(10, false, inUse, null, "char_code");
            if (inUse && items.Where(arg => (string)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(10, false, false, current ?? "", "char_code"));
            }
            return items;
        }

        /// <summary>
        /// Returns a blank first entry followed by the configured countries, each mapped from id to
        /// name. Any exception while reading the config, such as a null countries list, returns an
        /// empty list that lacks the blank entry too.
        /// </summary>
        public static List<InovaObject> Countries
        {
            get
            {
                try
                {
                    var list = new List<InovaObject>()
                    {
                        new InovaObject { id = "", value = "" }
                    };
                    list.AddRange(
                        PrilatixApp.Config.Enums.countries.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList()
                    );
                    return list;
                }
                catch
                {
                    return new List<InovaObject>();
                }
            }
        }

        /// <summary>
        /// Same id-to-name mapping as Countries but with no blank first entry, so the first
        /// configured currency is the first choice. Any failure returns an empty list.
        /// </summary>
        public static List<InovaObject> CompanyExtCurr
        {
            get
            {
                try
                {
                    var list = new List<InovaObject>();
                    list.AddRange(
                        PrilatixApp.Config.Enums.company_ext_curr.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList()
                    );
                    return list;
                }
                catch
                {
                    return new List<InovaObject>();
                }
            }
        }
        /// <summary>
        /// Like Countries, puts a blank entry first so the field can stay unset. The blank entry is
        /// also lost when reading the config fails.
        /// </summary>
        public static List<InovaObject> AccountingLanguage
        {
            get
            {
                try
                {
                    var list = new List<InovaObject>()
                    {
                        new InovaObject { id = "", value = "" }
                    };
                    list.AddRange(
                        PrilatixApp.Config.Enums.accounting_language.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList()
                    );
                    return list;
                }
                catch
                {
                    return new List<InovaObject>();
                }
            }
        }

        /// <summary>
        /// Maps the configured billing maturities with no blank entry; an exception returns an
        /// empty list.
        /// </summary>
        public static List<InovaObject> BillingMaturity
        {
            get
            {
                try
                {

                    var list = new List<InovaObject>();
                    list.AddRange(
                        PrilatixApp.Config.Enums.billing_maturity.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList()
                    );

                    return list;
                }
                catch
                {
                    return new List<InovaObject>();
                }
            }
        }
        /// <summary>
        /// Same pattern as BillingMaturity for the taxable options.
        /// </summary>
        public static List<InovaObject> BillingTaxable
        {
            get
            {
                try
                {
                    var list = new List<InovaObject>();
                    list.AddRange(
                        PrilatixApp.Config.Enums.billing_taxable.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList()
                    );
                    return list;
                }
                catch
                {
                    return new List<InovaObject>();
                }
            }
        }

        /// <summary>
        /// Translated options from the config list for_customers; GetRequestEnum chooses each
        /// label.
        /// </summary>
        public static List<InovaObject> RequestVisibility
        {
            get
            {
                return GetRequestEnum(PrilatixApp.Config.Enums.for_customers);
            }
        }

        public static List<InovaObject> RequestType
        {
            get
            {
                return GetRequestEnum(PrilatixApp.Config.Enums.type);
            }
        }
        /// <summary>
        /// Reads the same config list as RequestType, so both properties return equal lists.
        /// </summary>
        public static List<InovaObject> RequestMEthods
        {
            get
            {
                return GetRequestEnum(PrilatixApp.Config.Enums.type);
            }
        }

        /// <summary>
        /// Maps each config item to an entry whose id is the item key and whose text is the variant
        /// for the current language. When that variant is null or empty, the base value is used
        /// instead. For example, with language cz and an empty value_cs, the entry shows
        /// item.value. For a language code the switch does not handle, text stays null and value is
        /// never assigned, so the entry keeps the InovaObject default.
        /// </summary>
        private static List<InovaObject> GetRequestEnum(List<KeyValue> items)
        {
            var list = new List<InovaObject>();
            var lang = Language.Get();
            foreach (KeyValue item in items)
            {
                string text = null;
                switch (lang)
                {
                    case "en":
                        text = !string.IsNullOrEmpty(item.value_en) ? item.value_en : item.value;
                        break;
                    case "sk":
                        text = !string.IsNullOrEmpty(item.value_sk) ? item.value_sk : item.value;
                        break;
                    case "cz":
                        text = !string.IsNullOrEmpty(item.value_cs) ? item.value_cs : item.value;
                        break;
                    case "hu":
                        text = !string.IsNullOrEmpty(item.value_hu) ? item.value_hu : item.value;
                        break;
                }
                // An empty customFields dictionary is always attached, like the entries built by
                // GetByEnumNameId, so code that casts and indexes customFields finds a dictionary.
                var o = new InovaObject { customFields = new Dictionary<object, object>() };
                o.id = item.key;
                if (text != null)
                {
                    o.value = text;
                }

                list.Add(o);
            }
            return list;
        }


        /// <summary>
        /// Statuses are keyed by action code, not row id, so current must be an action code. After
        /// any fallback row is appended, each entry gets an icon made from the color
        /// Request.GetStatusColor returns for that action code.
        /// </summary>
        public static List<InovaObject> RequestStatuses(int current, bool inUse = true)
        {
            var items = GetByEnumNameId(1, false, inUse, null, "action_code");
            // Fallback shared by the list methods below: if the record's current value is not
            // among the in-use rows, that value is fetched again ignoring in_use and appended at
            // the end. A current of 0 or less adds nothing, because GetByEnumNameId returns an
            // empty list for such an int.
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(1, false, false, current, "action_code"));
            }
            foreach (var i in items)
            {
                i.Image = ControlBoxUtils.CreateStatusIcon(Request.GetStatusColor((int)i.id));
            }
            return items;
        }

        /// <summary>
        /// Priorities are also keyed by action code and use the same current-value fallback as
        /// RequestStatuses.
        /// </summary>
        public static List<InovaObject> RequestPriorities(int current, bool inUse = true)
        {
            var items = GetByEnumNameId(2, false, inUse, null, "action_code");
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(2, false, false, current, "action_code"));
            }
            foreach (var i in items)
            {
                // The image path is built from the action code. Priority 20, for example, maps to
                // the resource "RenlaVio.Resources.priorities.20.png", so each action code needs a
                // matching embedded image.
                i.ImagePath = "RenlaVio.Resources.priorities." + i.id + ".png";
            }
            return items;
        }

        public static List<InovaObject> RequestCloseReasons(int current, bool inUse = true)
        {
            // firstEmpty is false by the time of the call, so no blank leading entry is added. The
            // methods below use the same pair of assignments.
            var firstEmpty = true;
            firstEmpty = false;
            // No column name is passed, so ids are row ids and current must be a row id of group
            // 33.
            var items = GetByEnumNameId(33, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(33, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// current defaults to 0, so a call that leaves it out returns only in-use statuses and
        /// never adds a fallback row.
        /// </summary>
        public static List<InovaObject> CiStatuses(int current = 0, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(45, firstEmpty, inUse);

            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(45, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Group 36 keyed by row id, with the usual fallback for a retired current method.
        /// </summary>
        public static List<InovaObject> RequestMethods(int current, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(36, firstEmpty, inUse);

            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(36, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Group 17 keyed by row id; with the default current of 0 no fallback row is added.
        /// </summary>
        public static List<InovaObject> TaskTypes(int current = 0, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(17, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(17, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Wall types come from group 24, keyed by row id, and a retired current type is appended.
        /// </summary>
        public static List<InovaObject> WallTypes(int current, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(24, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(24, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Wall categories come from group 25 with the same fallback rule.
        /// </summary>
        public static List<InovaObject> WallCategories(int current, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(25, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(25, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Group 43 keyed by row id; a retired current type is appended after the in-use ones.
        /// </summary>
        public static List<InovaObject> AnnouncementTypes(int current, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(43, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(43, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Group 42 keyed by row id, with the same fallback.
        /// </summary>
        public static List<InovaObject> AnnouncementCategories(int current, bool inUse = true)
        {
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(42, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(42, false, false, current));
            }
            return items;
        }

        /// <summary>
        /// Looks up the row id of the in-use group 22 entry whose action code is 80. When several
        /// rows match, the first row returned is used. Any failure returns 0, including the case of
        /// no matching row, where the [0] index throws. Callers therefore cannot tell a missing
        /// status from a query error.
        /// </summary>
        public static int TaskStatusClosedId
        {
            get
            {
                int result;
                try
                {
                    var where = PrilatixRepository.Where(new string[]{
                        "Enums.enum_name_id = " + 22,
                        "Enums.action_code = 80",
                        "Enums.in_use = 1"
                    });
                    result = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where)[0].id;
                }
                catch
                {
                    result = 0;
                }

                return result;
            }
        }

        /// <summary>
        /// Same lookup as TaskStatusClosedId, for group 6 and action code 80, and it also returns 0
        /// on any failure.
        /// </summary>
        public static int ContractStatusCompletedId
        {
            get
            {
                int result;
                try
                {
                    var where = PrilatixRepository.Where(new string[]{
                        "Enums.enum_name_id = " + 6,
                        "Enums.action_code = 80",
                        "Enums.in_use = 1"
                    });
                    result = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where)[0].id;
                }
                catch
                {
                    result = 0;
                }

                return result;
            }
        }

        /// <summary>
        /// Group 6 row with action code 30. The first match wins, and 0 is returned when none
        /// exists or the query fails.
        /// </summary>
        public static int ContractStatusRefusedId
        {
            get
            {
                int result;
                try
                {
                    var where = PrilatixRepository.Where(new string[]{
                        "Enums.enum_name_id = " + 6,
                        "Enums.action_code = 30",
                        "Enums.in_use = 1"
                    });
                    result = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where)[0].id;
                }
                catch
                {
                    result = 0;
                }

                return result;
            }
        }

        /// <summary>
        /// In-use billing units of group 50, keyed by action code. There is no fallback because no
        /// current value is taken.
        /// </summary>
        public static List<InovaObject> BillingUnits
        {
            get
            {
                return GetByEnumNameId(50, false, true, null, "action_code");
            }
        }

        /// <summary>
        /// Task statuses are keyed by row id, unlike request statuses, so current is a row id.
        /// TaskStatusesActionCodeDictionary maps those ids to action codes.
        /// </summary>
        public static List<InovaObject> TaskStatuses(int current = 0, bool inUse = true)
        {
            var items = GetByEnumNameId(22, false, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(22, false, false, current));
            }
            return items;
        }
        /// <summary>
        /// Contract statuses from group 6, keyed by row id, with the usual fallback.
        /// </summary>
        public static List<InovaObject> ContractStatuses(int current, bool inUse = true)
        {
            var items = GetByEnumNameId(6, false, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(6, false, false, current));
            }
            return items;
        }

        /// <summary>
        /// Contract types from group 100, keyed by row id; a retired current type is appended.
        /// </summary>
        public static List<InovaObject> ContractTypes(int current, bool inUse = true)
        {
            var items = GetByEnumNameId(100, false, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(100, false, false, current));
            }
            return items;
        }

        /// <summary>
        /// Contract phases from group 7, keyed by row id, with the same fallback.
        /// </summary>
        public static List<InovaObject> ContractPhases(int current, bool inUse = true)
        {
            var items = GetByEnumNameId(7, false, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(7, false, false, current));
            }
            return items;
        }

        /// <summary>
        /// Keyed by action code. With inUse false it returns every work order status, and it never
        /// adds a current-value fallback.
        /// </summary>
        public static List<InovaObject> WorkOrderStatus(bool inUse = true)
        {
            return GetByEnumNameId(44, false, inUse, null, "action_code");
        }
        /// <summary>
        /// Link targets for a task: id 2 is always offered first, id 1 is added when requests are
        /// enabled and id 3 when contracts are enabled. Both settings blocks are null-checked, so a
        /// missing block only hides that option.
        /// </summary>
        public static List<InovaObject> TaskLinks
        {
            get
            {
                var list = new List<InovaObject>()
                {
                    new InovaObject{id=2, value=Language.Translate("prilatix_tasks_assign_c")}
                };
                if (PrilatixApp.Config.GlobalSettings.request != null && PrilatixApp.Config.GlobalSettings.request.enabled)
                {
                    list.Add(new InovaObject { id = 1, value = Language.Translate("prilatix_tasks_assign_r") });
                }
                if (PrilatixApp.Config.GlobalSettings.contract != null && PrilatixApp.Config.GlobalSettings.contract.enabled)
                {
                    list.Add(new InovaObject { id = 3, value = Language.Translate("deal") });
                }
                return list;
            }

        }


        /// <summary>
        /// Builds the causes of group 41 with the usual fallback, then copies the entries into a
        /// new list holding the same objects in the same order.
        /// </summary>
        public static List<InovaObject> RequestCauses(int current, bool inUse = true)
        {
            List<InovaObject> list = new List<InovaObject>();
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(41, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(41, false, false, current));
            }

            foreach (var o in items)
            {
                list.Add(o);
            }

            return list;
        }
        /// <summary>
        /// Filters request types of group 13 by the current user's role, using the JSON settings
        /// each type carries under customFields["settings"]. Operators, solvers and admins see
        /// types with group_operator set; otherwise customers see types with group_customer set. A
        /// user with none of these roles gets only an entry with id 0, if one exists.
        /// </summary>
        public static List<InovaObject> RequestTypes(int current, bool inUse = true)
        {
            List<InovaObject> list = new List<InovaObject>();
            var firstEmpty = true;
            firstEmpty = false;
            var items = GetByEnumNameId(13, firstEmpty, inUse);
            if (inUse && items.Where(arg => (int)arg.id == current).ToList().Count == 0)
            {
                items.AddRange(GetByEnumNameId(13, false, false, current));
            }

            foreach (var o in items)
            {
                try
                {
                    // An entry with id 0 skips the settings check and is always kept.
                    if ((int)o.id == 0)
                    {
                        list.Add(o);
                        continue;
                    }
                    // The settings string is the settings column that GetByEnumNameId copied in. A
                    // null or malformed value throws here and is handled by the catch below.
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<GlobalSettings.Request.CatType.Settings>((string)((Dictionary<object, object>)o.customFields)["settings"]);

                    // The role branches exclude each other: a user who is both an operator and a
                    // customer is judged only by group_operator.
                    if (PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver || PrilatixApp.Config.User.Is_admin)
                    {
                        if (settings.group_operator)
                        {
                            list.Add(o);
                        }
                    }
                    else if (PrilatixApp.Config.User.Is_customer)
                    {
                        if (settings.group_customer)
                        {
                            list.Add(o);
                        }
                    }

                    // The default flag is set on the shared object even when the type was filtered
                    // out above. Only types that were added reach the caller with the flag.
                    if (settings._default)
                    {
                        ((Dictionary<object, object>)o.customFields)["default"] = true;
                    }
                }
                catch (System.Exception ex)
                {

                    // A failure on one type is logged under the declaring type and method name.
                    // That type is left out, and the loop goes on with the rest.
                    PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns a blank first entry with id 0, followed by the group 14 areas that are in use,
        /// have parent_id equal to parent, and have ids in the given config list. The text comes
        /// from the row's Lang and the settings string from the config item. The config order field
        /// is copied but not used for sorting, so entries follow the query order.
        /// </summary>
        public static List<InovaObject> RequestCatAreas(int parent, List<GlobalSettings.Request.CatArea.Enums.Item> enums)
        {
            List<InovaObject> list = new List<InovaObject>();
            list.Add(new InovaObject
            {
                id = 0,
                value = "",
                customFields = new Dictionary<object, object>()
            });
            var enumsIds = enums.Select(arg => arg.id).ToList();
            // The ids go into an IN clause joined by commas. For example, ids 3 and 7 with parent
            // 0 select rows 3 and 7 at the top level.
            var where = PrilatixRepository.Where(
                new string[] {
                        "Enums.enum_name_id = " + 14,
                        "Enums.id in (" + string.Join(",", enumsIds) + ")",
                        "Enums.parent_id=" + parent,
                        "Enums.in_use = 1"
                }
            );
            var query = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where);
            // The join keeps only rows that have a config item with the same id. A config id
            // listed twice yields its row twice.
            foreach (var item in query.Join(enums, arg => arg.id, arg => arg.id, (first, second) => new GlobalSettings.Request.CatArea.Enums.Item
            {
                id = first.id,
                name = first.Lang,
                order = second.order,
                settings = second.settings
            }).ToList())
            {
                // Each area stores its config settings string under customFields["settings"], the
                // same key GetByEnumNameId and RequestTypes use.
                var o = new InovaObject
                {
                    id = item.id,
                    value = item.name,
                    customFields = new Dictionary<object, object>()
                };
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(item.settings);
                ((Dictionary<object, object>)o.customFields).Add("settings", item.settings);
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Builds area lists per company. Key 0 holds every in-use area from RequestCatAreasAll.
        /// Each company that uses its own area setup gets a two-level list built from its own
        /// configured areas.
        /// </summary>
        public static Dictionary<int, List<InovaObject>> RequestCatAreasAllByCompany()
        {
            var result = new Dictionary<int, List<InovaObject>>();
            result.Add(0, RequestCatAreasAll());

            // The LIKE pattern, passed as a parameter, selects companies whose stored JSON text
            // contains "useOwn":1. The parsed useOwn value is checked again below, so a text match
            // alone does not qualify a company.
            foreach (var company in PrilatixRepository.Query<Company>("SELECT id, catarea_settings FROM COMPANY where catarea_settings LIKE ?", "%\"useOwn\":1%"))
            {
                var catareaSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<GlobalSettings.Request>(company.catarea_settings);
                GlobalSettings.Request.CatArea catArea = null;
                var ca = catareaSettings.enumCatAreas;
                if (ca.useOwn == 1)
                {
                    catArea = ca;
                }
                if (catArea == null)
                {
                    continue;
                }
                List<InovaObject> list = new List<InovaObject>();

                // lst holds the blank entry and the top-level areas. For each top-level area, its
                // children are appended first, and the whole top-level list is appended last. Each
                // RequestCatAreas call adds its own blank, so top areas 5 and 9, with children 11
                // and 12 under 5 only, give blank, 11, 12, blank, blank, 5, 9.
                var lst = RequestCatAreas(0, catArea.enumList.enums);
                foreach (var o in lst)
                {
                    switch (o.id)
                    {
                        case int i:
                            // The blank entry has id 0 and is skipped, so children are fetched
                            // only for real top-level areas, and grandchildren are never fetched.
                            if (i != 0)
                            {
                                list.AddRange(RequestCatAreas(i, catArea.enumList.enums));
                            }
                            break;
                    }
                }
                list.AddRange(lst);
                lst = null;
                catareaSettings = null;
                catArea = null;
                // Dictionary.Add throws on a repeated key, so each company id must occur once and
                // none may be 0, the key of the shared list.
                result.Add(company.id, list);
            }
            
            return result;
        }


        /// <summary>
        /// Every in-use group 14 area, in query order with no sorting and no blank entry. The text
        /// comes from the name column, not the Lang used by RequestCatAreas.
        /// </summary>
        public static List<InovaObject> RequestCatAreasAll()
        {
            List<InovaObject> list = new List<InovaObject>();

            var where = PrilatixRepository.Where(
                new string[] {
                    "Enums.enum_name_id = " + 14,
                    "Enums.in_use = 1"
                }
            );
            var query = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where);
            foreach (var e in query)
            {
                var o = new InovaObject
                {
                    id = e.id,
                    value = e.name,
                    customFields = new Dictionary<object, object>()
                };
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Keys the entries by id and keeps the first text seen for a repeated id. Every id must be
        /// a boxed int, so lists keyed by char_code cannot be passed.
        /// </summary>
        public static Dictionary<int, string> ConvertListToDictionary(List<InovaObject> items)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            foreach (var item in items)
            {
                if (!result.ContainsKey((int)item.id))
                {
                    result.Add((int)item.id, item.value);
                }
            }
            return result;
        }
        /// <summary>
        /// inUse false loads every request status, retired ones included, and skips the fallback.
        /// The keys are action codes because RequestStatuses keys by action code. The result equals
        /// ConvertListToDictionary applied to that list.
        /// </summary>
        public static Dictionary<int, string> RequestStatusesDictionary
        {
            get
            {
                Dictionary<int, string> result = new Dictionary<int, string>();
                List<InovaObject> items = EnumManager.RequestStatuses(0, false);
                result = new Dictionary<int, string>();
                foreach (var item in items)
                {
                    if (!result.ContainsKey((int)item.id))
                    {
                        result.Add((int)item.id, item.value);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Same as RequestStatusesDictionary for task statuses, which are keyed by row id.
        /// </summary>
        public static Dictionary<int, string> TaskStatusesDictionary
        {
            get
            {
                Dictionary<int, string> result = new Dictionary<int, string>();
                List<InovaObject> items = EnumManager.TaskStatuses(0, false);
                result = new Dictionary<int, string>();
                foreach (var item in items)
                {
                    if (!result.ContainsKey((int)item.id))
                    {
                        result.Add((int)item.id, item.value);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Maps each group 22 row id to its action code, reading rows regardless of in_use, so a
        /// retired status id can also be looked up.
        /// </summary>
        public static Dictionary<int, int> TaskStatusesActionCodeDictionary
        {
            get
            {
                Dictionary<int, int> result = new Dictionary<int, int>();
                List<InovaObject> items = new List<InovaObject>();
                var where = PrilatixRepository.Where(
                     new string[] {
                        "Enums.enum_name_id = " + 22
                     }
                 );
                var query = PrilatixRepository.Query<Enums>("SELECT id, action_code FROM Enums " + where);
                foreach (var e in query)
                {
                    result.Add(e.id, e.action_code);
                }
                return result;
            }
        }
        /// <summary>
        /// All contract statuses, retired included, keyed by row id; the first text wins for a
        /// repeated id.
        /// </summary>
        public static Dictionary<int, string> ContractStatusesDictionary
        {
            get
            {
                Dictionary<int, string> result = new Dictionary<int, string>();
                List<InovaObject> items = EnumManager.ContractStatuses(0, false);
                result = new Dictionary<int, string>();
                foreach (var item in items)
                {
                    if (!result.ContainsKey((int)item.id))
                    {
                        result.Add((int)item.id, item.value);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Maps each group 6 row id to its action code, regardless of in_use.
        /// </summary>
        public static Dictionary<int, int> ContractStatusesActionCodeDictionary
        {
            get
            {
                Dictionary<int, int> result = new Dictionary<int, int>();
                List<InovaObject> items = new List<InovaObject>();
                var where = PrilatixRepository.Where(
                     new string[] {
                        "Enums.enum_name_id = " + 6
                     }
                 );
                var query = PrilatixRepository.Query<Enums>("SELECT id, action_code FROM Enums " + where);
                foreach (var e in query)
                {
                    result.Add(e.id, e.action_code);
                }
                return result;
            }
        }

        /// <summary>
        /// Core query for one enum group. It can add a blank entry, filters Enums by enum_name_id,
        /// adds in_use = 1 when inUse is set, and narrows further by extra when given. Rows are
        /// sorted by order. Each entry's id is the action code, char code or row id depending on
        /// col, its text is the row's Lang, and its customFields holds the row's settings under
        /// "settings".
        /// </summary>
        private static List<InovaObject> GetByEnumNameId(int id, bool firstEmpty, bool inUse, object extra = null, string col = "")
        {
            List<InovaObject> list = new List<InovaObject>();
            if (firstEmpty)
            {
                list.Add(new InovaObject
                {
                    id = 0,
                    value = "",
                    customFields = new Dictionary<object, object>()
                });
            }
            var args = new List<object>();
            string text = "";
            text = PrilatixRepository.And(text, "Enums.enum_name_id = " + id);
            if (inUse)
            {
                text = PrilatixRepository.And(text, "Enums.in_use = 1");
            }
            if (extra != null)
            {
                switch (extra)
                {
                    case int v:
                        // A non-positive int leaves nothing to look up, so an empty list is
                        // returned, which also drops any blank entry added above.
                        if (v <= 0)
                        {
                            return new List<InovaObject>();
                        }
                        // An int extra matches action_code when col is "action_code" and the row
                        // id otherwise. For example, extra 40 with col "action_code" adds
                        // Enums.action_code = 40.
                        if (col == "action_code")
                        {
                            text = PrilatixRepository.And(text, "Enums.action_code = " + v);
                        }
                        else
                        {
                            text = PrilatixRepository.And(text, "Enums.id = " + v);
                        }
                        break;
                    // A string extra filters only when col is "char_code", and it goes in as a
                    // query parameter. With any other col it adds no filter, and the whole group
                    // is returned.
                    case string v:
                        if (col == "char_code")
                        {
                            if (string.IsNullOrEmpty(v))
                            {
                                return new List<InovaObject>();
                            }
                            text = PrilatixRepository.And(text, "Enums.char_code = ?");
                            args.Add(v);
                        }
                        break;
                }
            }
            var where = PrilatixRepository.Where(new string[] { text });
            var query = PrilatixRepository.Query<Enums>("SELECT * FROM Enums " + where, args.ToArray());
            // Sorting happens in memory after the query, not in the SQL.
            List<Enums> items = query.OrderBy(arg => arg.order).ToList();
            var lang = Language.Get();
            foreach (var item in items)
            {
                var io = new InovaObject { customFields = new Dictionary<object, object>() };
                // The id column chosen here must match what the caller compares current against,
                // or the fallback check in the wrappers never finds the current value.
                switch (col)
                {
                    case "action_code":
                        io.id = item.action_code;
                        break;
                    case "char_code":
                        io.id = item.char_code;
                        break;
                    default:
                        io.id = item.id;
                        break;
                }
                ((Dictionary<object, object>)io.customFields).Add("settings", item.settings);
                io.value = item.Lang;
                list.Add(io);
            }
            return list;
        }
    }
}
