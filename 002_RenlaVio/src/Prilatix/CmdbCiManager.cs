/*
 * Builds and drives the edit form for a CMDB configuration item: lookup lists for types, main
 * groups, branches, places, owners and statuses are loaded into fields, and each form cell is a
 * lazily built FormCell whose delegates read from and write to the item. InitViews groups the
 * cells into sections and, when allowed, adds custom-property cells. BulkInit runs the data load,
 * InitViews and cell initialisation in a fixed order. Save actions cascade: a new customer reloads
 * branches and places, a new branch reloads places, a new main group rebuilds the type list and
 * clears the type, and a new type re-sets the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using ValroRo;
namespace Prilatix
{
    public class CmdbCiManager : ObjectBaseManager
    {
        /// <summary>
        /// Item used only when no detail panel is attached; the ci property ignores it once
        /// controller is set.
        /// </summary>
        CmdbCi _ci;
        /// <summary>
        /// Null when built through the CmdbCi constructor; many delegates below branch on this to
        /// choose between panel-bound and standalone behaviour.
        /// </summary>
        RenlaVio.CmdbCiDetailPanel controller;
        StackLayout layout;

        /// <summary>
        /// Lookup lists that the LoadAction delegates hand to their views as DataSet; filled by the
        /// Init* methods and replaced by the Reload* methods.
        /// </summary>
        List<InovaObject> types;
        List<InovaObject> maingroups;
        List<InovaObject> branches;
        List<InovaObject> places;
        List<InovaObject> owners;
        List<InovaObject> statuses;


        /// <summary>
        /// Resolves the current item from the panel when one exists, so edits made through
        /// controller.Object are what every delegate here sees.
        /// </summary>
        public CmdbCi ci
        {
            get
            {
                if (controller == null)
                {
                    return _ci;
                }
                else
                {
                    return controller.Object;
                }
            }
        }

        /// <summary>
        /// Single-entry caches for the item's type and main group, refetched by the properties
        /// below whenever the stored id no longer matches the item.
        /// </summary>
        CmdbType _ciType;
        CmdbMaingroup _cmdbMaingroup;

        /// <summary>
        /// Backing fields for the lazily built cells; each property getter creates its cell on
        /// first use and again whenever ForceReload is set.
        /// </summary>
        FormCell _title;
        FormCell _description;
        FormCell _customer;
        FormCell _type;
        FormCell _maingroup;
        FormCell _status;
        FormCell _owner;
        FormCell _branches;
        FormCell _places;



        /// <summary>
        /// The setter stores only into _ci, so with a controller attached the getter keeps
        /// returning controller.Object.
        /// </summary>
        public override IListItem RefItem { get => ci; protected set => _ci = value as CmdbCi; }

        /// <summary>
        /// Panel-bound form: keeps the panel and layout, which later become the owner of every
        /// FormCell and the target of layout clearing on a type change.
        /// </summary>
        public CmdbCiManager(RenlaVio.CmdbCiDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone use without a panel; controller stays null, so company_name is filled on save
        /// and custom properties are built regardless of connectivity.
        /// </summary>
        public CmdbCiManager(CmdbCi ci)
        {
            _ci = ci;
        }

        /// <summary>
        /// Order matters here: data sets are loaded once per instance, InitViews then rebuilds
        /// Cells, and the cells are initialised in two passes around the InitFinneshed event.
        /// </summary>
        public override void BulkInit()
        {
            // The DateSetsInited flag makes later BulkInit calls reuse the lists already loaded,
            // so only the Reload* methods refresh them afterwards.
            if (!DateSetsInited)
            {
                InitDataSets();
                DateSetsInited = true;
            }
            InitViews();
            // Loading stays true only for the first pass over cells without a BasePropertyId.
            Loading = true;
            foreach (var c in Cells)
            {
                foreach (var i in c.Value)
                {
                    if (!i.BasePropertyId.HasValue)
                        i.View.BulkInit();
                }
            }
            Loading = false;
            // Raised after the plain cells are ready and before the cells that carry a
            // BasePropertyId are initialised.
            InitFinneshed?.Invoke(this, new System.EventArgs());
            // Second pass: cells with a BasePropertyId run their BulkInit after the event and with
            // Loading already false.
            foreach (var c in Cells)
            {
                foreach (var i in c.Value)
                {
                    if (i.BasePropertyId.HasValue)
                        i.View.BulkInit();
                }
            }
        }

        /// <summary>
        /// Cached lookup of the item's type; for example with type 3 cached and ci.type_id changed
        /// to 5 it fetches type 5. When the repository returns null, every read queries again.
        /// </summary>
        CmdbType CiType
        {
            get
            {
                if ((_ciType != null) && (_ciType.id == ci.type_id))
                    return _ciType;
                _ciType = PrilatixRepository.GetItem<CmdbType>(ci.type_id);
                return _ciType;
            }
        }

        /// <summary>
        /// Same caching rule as CiType, keyed on ci.maingroup_id; read by the Owner, Branches and
        /// Places delegates to decide whether those cells are enabled or required.
        /// </summary>
        CmdbMaingroup CmdbMaingroup
        {
            get
            {
                if ((_cmdbMaingroup != null) && (_cmdbMaingroup.id == ci.maingroup_id))
                    return _cmdbMaingroup;
                _cmdbMaingroup = PrilatixRepository.GetItem<CmdbMaingroup>(ci.maingroup_id);
                return _cmdbMaingroup;
            }
        }



        /// <summary>
        /// Types depend on the current main group, so this must run again after maingroup_id
        /// changes, as the Maingroup save action does.
        /// </summary>
        void InitTypes()
        {
            types = CmdbType.GetTypes(ci.maingroup_id).Select(arg => new InovaObject()
            {
                id = arg.id,
                value = arg.name
            }).ToList();
        }

        void InitBranches()
        {
            // Branch list is scoped to the item's company, so it has to be rebuilt when company_id
            // changes.
            branches = InovaObjectManager.GetCmdbCi(5, ci.company_id, true);
        }

        void InitStatuses()
        {
            // Loads statuses for the current status id, then narrows them to the type's
            // used_ci_statuses when that list is non-empty; a null or empty list keeps everything.
            statuses = EnumManager.CiStatuses(ci.status_id, true);
            if ((this.CiType != null) && (this.CiType.used_ci_statuses != null) && (this.CiType.used_ci_statuses.Count > 0))
            {
                // Example: used_ci_statuses [1, 3] keeps only entries with ids 1 and 3; entries
                // whose id is not a boxed int are dropped.
                statuses = statuses.Where(arg => ((arg.id is int) && CiType.used_ci_statuses.Contains((int)arg.id))).ToList();
            }
        }

        void InitPlaces()
        {
            // Reading Branches here builds that cell if it does not yet exist; when branches are
            // enabled the places are filtered to the item's current branch id.
            if (Branches.IsEnabled)
            {
                // The branch id is appended as a filter clause, so a branch_ci_id of 0 yields only
                // places whose branch_ci_id is 0.
                places = InovaObjectManager.GetCmdbCi(4, ci.company_id, true, " AND branch_ci_id =" + ci.branch_ci_id);
            }
            else
            {
                places = InovaObjectManager.GetCmdbCi(4, ci.company_id, true);
            }
        }

        protected override void InitDataSets()
        {
            // Types are loaded first because they only need maingroup_id, which is already set on
            // the item.
            InitTypes();
            // Items flagged placeController get the place-specific main groups; all others get the
            // general list.
            if (ci.placeController)
            {
                maingroups = CmdbMaingroup.GetPlaceMaingroups().Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.name
                }).ToList();
            }
            else
            {
                var mg = CmdbMaingroup.GetMaingroups();
                // New items never list main groups whose category_id is 14.
                if (ci.mobile_sync == Enums.ObjectStatus.New)
                {
                    mg = mg.Where(arg => arg.category_id != 14).ToList();
                }
                maingroups = mg.Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.name
                }).ToList();
            }
            // Branches must be loaded before places, since InitPlaces checks the Branches cell and
            // may filter by ci.branch_ci_id.
            InitBranches();
            InitPlaces();
            InitOwner();
            InitStatuses();
        }

        void InitOwner()
        {
            // The current owner id is passed along with a filter that rejects users who are
            // Is_easyclick and are none of operator, solver or admin.
            owners = InovaObjectManager.Users(new int[] { ci.owner_id }, false, delegate (User item)
            {
                if (item.Is_easyclick && !item.Is_operator && !item.Is_solver && !item.Is_admin)
                {
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// With a panel attached the refresh is delegated to the panel through UIThread; standalone
        /// managers fall back to the base implementation.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
                UIThread(controller.RefreshContent);
            else
                base.RefreshContent();
        }

        public override void InitViews()
        {
            // Cells is rebuilt from scratch on each call; cell instances are reused unless
            // ForceReload is set.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            // First section holds only the title; the TitleHeader section lists the remaining
            // cells in display order.
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>()
            {
                Title
            });
            Cells.Add(TitleHeader, new List<FormCell>()
            {
                Description,
                Maingroup,
                Type,
                Customer,
                Status,
                Owner,
                Branches,
                Places
            });
            // The custom-cell cache is cleared before any custom property UI is generated again.
            CustomCells.ResetCache();
            // Standalone managers always try to build custom properties; panel-bound ones do so
            // only while online.
            if (InternetAccess.HasInternetAccess || controller == null)
            {
                // Custom property cells appear only when the user may read either of the two
                // custom-property modules.
                if (Acl.Access(Acl.Modules.cmdb_ci_record_fields_customproperties, Acl.Action.Read, false) || Acl.Access(Acl.Modules.cmdb_ci_record_customproperties, Acl.Action.Read, false))
                    CustomCells.GenerateCustomerPropertyUI(Cells, ci.Properties, this.RefreshContent);
            }
            else
            {
                // Offline with a panel: instead of property cells, a read-only discussion entry
                // carrying a translated notice is shown in its own section.
                var d = new Discussion
                {
                    type = "info",
                    post_text = Language.Translate("prilatix_custom_props_offline"),
                    insertedby = 0,
                    insert_date = new DateTime(1, 1, 1, 1, 0, 0)
                };
                var f1 = new FormCell(controller)
                {
                    Enabled = () =>
                    {
                        return true;
                    },
                    Required = false,
                    Title = "",
                    FieldValue = () => 1,
                    LoadAction = delegate (object obj)
                    {
                    },
                    SaveAction = delegate (object obj)
                    {

                    },
                    View = new RenlaVio.CellDiscussion(controller, layout, d)
                };
                // Records the cell's original value right after setup, before it is added to
                // Cells.
                f1.SetOriginalValue();
                var sf = new FormCell.Section(0, false, "")
                {
                    View = new RenlaVio.CellHeader(controller, layout)
                };
                Cells.Add(sf, new List<FormCell>() { f1 });
            }
            // On repeated InitViews calls the lists of cells already initialised are refreshed;
            // the Inited checks skip this on the first pass.
            if (Branches.Inited)
            {
                ReloadBranches();
            }
            if (Places.Inited)
            {
                ReloadPlaces();
            }
            if (Owner.Inited)
            {
                ReloadOwners();
            }
        }

        public FormCell Title
        {
            get
            {
                if ((_title == null) || (ForceReload))
                {
                    _title = new FormCell(controller)
                    {
                        key = "name",
                        Enabled = () =>
                        {
                            return true;
                        },
                        RequiredFunc = () =>
                        {
                            // The name is required unless the item's type generates names.
                            if ((CiType != null) && (CiType.name_generate))
                            {
                                return false;
                            }
                            return true;
                        },
                        Title = Language.Translate("cdkes_default_title"),
                        FieldValue = () => ci.name,
                        StrValue = view => ci.name,
                        LoadAction = delegate (object obj)
                        {
                            // A new item whose type generates names gets its name cleared and the
                            // view shows a translated auto-generate notice in place of a value.
                            if ((CiType != null) && (CiType.name_generate) && (ci.mobile_sync == Enums.ObjectStatus.New))
                            {
                                ci.name = "";
                                (obj as FormCell.IView).Data = Language.Translate("cmdb_ci_title_auto_generate");
                            }
                            else
                            {
                                (obj as FormCell.IView).Data = ci.name;
                            }
                        },
                        ReadOnly = (form) =>
                        {
                            // The form flag forces read-only; otherwise the name is locked exactly
                            // when the type generates it.
                            if (form)
                                return true;
                            if ((CiType != null) && (CiType.name_generate))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Mirrors LoadAction: for a new item with a generated name the view
                            // text, which is the auto-generate notice, is discarded and the name
                            // stays empty.
                            if ((CiType != null) && (CiType.name_generate) && (ci.mobile_sync == Enums.ObjectStatus.New))
                            {
                                ci.name = "";
                            }
                            else
                            {
                                ci.name = (string)obj;
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.TitleField()
                    };
                }
                return _title;
            }
        }

        public FormCell Description
        {
            get
            {
                if ((_description == null) || (ForceReload))
                {
                    _description = new FormCell(controller)
                    {
                        key = "description",
                        Enabled = () =>
                        {
                            return true;
                        },
                        Required = false,
                        Title = Language.Translate("task_text_lbl"),
                        FieldValue = () => StringUtils.HtmlConvert(ci.description).Replace("\n", "").Replace("\r", "").Replace(" ", ""),
                        StrValue = view => ci.description,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = ci.description;
                        },
                        SaveAction = delegate (object obj)
                        {
                            ci.description = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _description;
            }
        }

        public FormCell Customer
        {
            get
            {
                if ((_customer == null) || (ForceReload))
                {
                    _customer = new FormCell(controller)
                    {
                        key = "company_id",
                        Enabled = () =>
                        {
                            // Editable unless the item is a placeController that already has a
                            // company; for example placeController with company_id 7 is locked,
                            // with company_id 0 it is editable.
                            return (!ci.placeController) || ((ci.placeController) && (!(ci.company_id > 0)));
                        },
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => ci.company_id,
                        StrValue = view =>
                        {
                            Company c = PrilatixRepository.GetItem<Company>(ci.company_id);
                            if (c != null)
                            {
                                return c.name;
                            }
                            return "";
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = new string[]
                            {
                                "Company",
                                "id, name as value",
                                "status='A' and id",
                                "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')",
                                "ORDER BY name ASC"
                            };
                            (obj as FormCell.IView).Data = ci.company_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Nothing cascades when the same company is chosen again.
                            if (ci.company_id != (int)obj)
                            {
                                ci.company_id = (int)obj;
                                // Only standalone managers refresh company_name; panel-bound ones
                                // leave it to the panel.
                                if (controller == null)
                                {
                                    Company c = PrilatixRepository.GetItem<Company>(ci.company_id);
                                    if (c != null)
                                    {
                                        ci.company_name = c.name;
                                    }
                                    else
                                    {
                                        ci.company_name = "";
                                    }
                                }
                                // Branches reload before places because ReloadBranches may reset
                                // branch_ci_id to 0, which InitPlaces then uses as its filter.
                                ReloadBranches();
                                ReloadPlaces();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }
                return _customer;
            }
        }

        void CreateCompany()
        {
            // Offline the user is told the action is unavailable; the alert is shown through
            // UIThread.
            if (!InternetAccess.HasInternetAccess)
            {
                UIThread(delegate ()
                {
                    ShowAlertMsg(Language.Translate("not_available_in_offline"), "");
                });
                return;
            }
        }

        public FormCell Type
        {
            get
            {
                if ((_type == null) || (ForceReload))
                {
                    _type = new FormCell(controller)
                    {
                        key = "type_id",
                        Enabled = () =>
                        {
                            return true;
                        },
                        Required = true,
                        DoNotFormatTitlle = true,
                        Title = PrilatixApp.Config.CiTypes_title,
                        FieldValue = () => ci.type_id,
                        StrValue = view =>
                        {
                            CmdbType c = PrilatixRepository.GetItem<CmdbType>(ci.type_id);
                            if (c != null)
                            {
                                return c.name;
                            }
                            return "";
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = types;
                            (obj as FormCell.IView).Data = ci.type_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Ignores reselecting the same type.
                            if (ci.type_id != (int)obj)
                            {
                                ci.type_id = (int)obj;
                                // For a new item the type defines its custom properties, so the
                                // form is cleared, the type is fetched from the portal API and its
                                // properties replace ci.Properties before the object is set again.
                                if (ci.mobile_sync == Enums.ObjectStatus.New)
                                {
                                    ForceReloadViewsInFormSection = true;
                                    UIThread(delegate ()
                                    {
                                        layout?.Items?.Clear();
                                    });
                                    // This call runs on the thread executing the save action, not
                                    // inside UIThread.
                                    var t = ApiPortal.Get<CmdbType>("api/cmdb/mdevice/type/" + ci.type_id);
                                    ci.Properties = t.properties;
                                }
                                // SetObject runs for every type change, new item or not.
                                UIThread(delegate ()
                                {
                                    SetObject(ci);
                                });
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _type;
            }
        }

        public FormCell Maingroup
        {
            get
            {
                if ((_maingroup == null) || (ForceReload))
                {
                    _maingroup = new FormCell(controller)
                    {
                        key = "maingroup_id",
                        Enabled = () =>
                        {
                            return true;
                        },
                        Required = true,
                        Title = Language.Translate("prilatix_maingroup"),
                        FieldValue = () => ci.maingroup_id,
                        StrValue = view =>
                        {
                            CmdbMaingroup cm = PrilatixRepository.GetItem<CmdbMaingroup>(ci.maingroup_id);
                            if (cm != null)
                            {
                                return cm.name;
                            }
                            return "";
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = maingroups;
                            (obj as FormCell.IView).Data = ci.maingroup_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Only a real change of main group triggers the cascade.
                            if (ci.maingroup_id != (int)obj)
                            {
                                ci.maingroup_id = (int)obj;
                                // The types list is rebuilt for the new main group, so the old
                                // type_id is reset to 0 and the Type view gets the new list and a
                                // reload.
                                InitTypes();
                                ci.type_id = 0;
                                Type.View.Data = 0;
                                Type.View.DataSet = types;
                                UIThread(Type.View.LoadData);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _maingroup;
            }
        }

        public FormCell Status
        {
            get
            {
                if ((_status == null) || (ForceReload))
                {
                    _status = new FormCell(controller)
                    {
                        key = "status_id",
                        Enabled = () =>
                        {
                            // Status is editable when the type's ci_statuses is above 0 and
                            // required only when it is exactly 2; a missing type disables it.
                            if ((CiType != null) && (CiType.ci_statuses > 0))
                            {
                                return true;
                            }
                            return false;
                        },
                        RequiredFunc = () =>
                        {
                            if ((CiType != null) && (CiType.ci_statuses == 2))
                            {
                                return true;
                            }
                            return false;
                        },
                        StrValue = view =>
                        {
                            // Label lookup compares ids as text, so a boxed id and the int
                            // status_id match when both print the same; no match or a DataSet that
                            // is not an InovaObject list gives an empty string.
                            InovaObject io = (view.DataSet as List<InovaObject>)?.FirstOrDefault(arg => arg.id?.ToString() == ci.status_id.ToString());
                            if (io != null)
                            {
                                return io.value;
                            }
                            return "";
                        },
                        Title = Language.Translate("task_status_lbl"),
                        FieldValue = () => ci.status_id,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = statuses;
                            (obj as FormCell.IView).Data = ci.status_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            ci.status_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _status;
            }
        }

        public FormCell Owner
        {
            get
            {
                if ((_owner == null) || (ForceReload))
                {
                    _owner = new FormCell(controller)
                    {
                        key = "owner_id",
                        Enabled = () =>
                        {
                            // owner_relation decides the cell: 0 or 1 disables it, 2 enables it as
                            // optional, 3 enables and requires it.
                            if ((CmdbMaingroup != null) && (CmdbMaingroup.owner_relation > 1))
                            {
                                return true;
                            }
                            return false;
                        },
                        RequiredFunc = () =>
                        {
                            if ((CmdbMaingroup != null) && (CmdbMaingroup.owner_relation == 3))
                            {
                                return true;
                            }
                            return false;
                        },
                        Title = Language.Translate("prilatix_owner"),
                        FieldValue = () => ci.owner_id,
                        StrValue = view =>
                        {
                            InovaObject io = (view.DataSet as List<InovaObject>)?.FirstOrDefault(arg => arg.id?.ToString() == ci.owner_id.ToString());
                            if (io != null)
                            {
                                return io.value;
                            }
                            return "";
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = owners;
                            // In WarrantySimpleMode a new item with no owner is given the
                            // configured user's id while loading, which changes ci itself.
                            if ((PrilatixApp.Config.WarrantySimpleMode) && (ci.mobile_sync == Enums.ObjectStatus.New) && (ci.owner_id == 0))
                            {
                                ci.owner_id = PrilatixApp.Config.User.id;
                            }
                            (obj as FormCell.IView).Data = ci.owner_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            ci.owner_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _owner;
            }
        }

        public FormCell Branches
        {
            get
            {
                if ((_branches == null) || (ForceReload))
                {
                    _branches = new FormCell(controller)
                    {
                        key = "branch_ci_id",
                        Enabled = () =>
                        {
                            // Any exception while reading the branch setting leaves it false, so
                            // the cell is then disabled and optional.
                            bool paramEnabled = false;
                            try
                            {
                                paramEnabled = PrilatixApp.Config.GlobalSettings.request.branch.enabled;
                            }
                            catch
                            {

                            }
                            // branch_relation follows the same scale as owner_relation, but only
                            // counts when the global branch setting is on.
                            if ((paramEnabled) && (CmdbMaingroup != null) && (CmdbMaingroup.branch_relation > 1))
                            {
                                return true;
                            }
                            return false;
                        },
                        RequiredFunc = () =>
                        {
                            bool paramEnabled = false;
                            try
                            {
                                paramEnabled = PrilatixApp.Config.GlobalSettings.request.branch.enabled;
                            }
                            catch
                            {

                            }
                            if ((paramEnabled) && (CmdbMaingroup != null) && (CmdbMaingroup.branch_relation == 3))
                            {
                                return true;
                            }
                            return false;
                        },
                        Title = Language.Translate("req_advanced_data_operations_lbl"),
                        FieldValue = () => ci.branch_ci_id,
                        StrValue = view =>
                        {
                            InovaObject io = (view.DataSet as List<InovaObject>)?.FirstOrDefault(arg => arg.id?.ToString() == ci.branch_ci_id.ToString());
                            if (io != null)
                            {
                                return io.value;
                            }
                            return "";
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = branches;
                            (obj as FormCell.IView).Data = ci.branch_ci_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Places can be filtered by branch, so the place list is rebuilt right
                            // after the branch changes.
                            ci.branch_ci_id = (int)obj;
                            ReloadPlaces();
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _branches;
            }
        }

        public FormCell Places
        {
            get
            {
                if ((_places == null) || (ForceReload))
                {
                    _places = new FormCell(controller)
                    {
                        key = "place_ci_id",
                        Enabled = () =>
                        {
                            // Same rule as Branches, using the global place setting and
                            // place_relation.
                            bool paramEnabled = false;
                            try
                            {
                                paramEnabled = PrilatixApp.Config.GlobalSettings.request.place.enabled;
                            }
                            catch
                            {

                            }
                            if ((paramEnabled) && (CmdbMaingroup != null) && (CmdbMaingroup.place_relation > 1))
                            {
                                return true;
                            }
                            return false;
                        },
                        RequiredFunc = () =>
                        {
                            bool paramEnabled = false;
                            try
                            {
                                paramEnabled = PrilatixApp.Config.GlobalSettings.request.place.enabled;
                            }
                            catch
                            {

                            }
                            if ((paramEnabled) && (CmdbMaingroup != null) && (CmdbMaingroup.place_relation == 3))
                            {
                                return true;
                            }
                            return false;
                        },
                        StrValue = view =>
                        {
                            InovaObject io = (view.DataSet as List<InovaObject>)?.FirstOrDefault(arg => arg.id?.ToString() == ci.place_ci_id.ToString());
                            if (io != null)
                            {
                                return io.value;
                            }
                            return "";
                        },
                        Title = Language.Translate("req_advanced_data_places_lbl"),
                        FieldValue = () => ci.place_ci_id,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = places;
                            // In WarrantySimpleMode a new item with no place and exactly two place
                            // entries preselects the second entry and writes its id into the item.
                            if ((PrilatixApp.Config.WarrantySimpleMode) && (places.Count == 2) && (ci.place_ci_id == 0) && (ci.mobile_sync == Enums.ObjectStatus.New))
                            {
                                ci.place_ci_id = (int)places[1].id;
                                (obj as FormCell.IView).Data = ci.place_ci_id;
                            }
                            else
                            {
                                (obj as FormCell.IView).Data = ci.place_ci_id;
                            }

                        },
                        SaveAction = delegate (object obj)
                        {
                            ci.place_ci_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _places;
            }
        }

        void CreatePlace()
        {
            if (!InternetAccess.HasInternetAccess)
            {
                UIThread(delegate ()
                {
                    ShowAlertMsg(Language.Translate("not_available_in_offline"), "");
                });
                return;
            }
        }

        /// <summary>
        /// Does nothing while the Places cell is disabled; otherwise reloads the list, clears a
        /// place that is no longer listed, then applies the two-entry default.
        /// </summary>
        public void ReloadPlaces()
        {
            if (Places.IsEnabled)
            {
                InitPlaces();
                Places.View.DataSet = places;
                // Example: new list ids 9 and 12 with place_ci_id 30, so 30 is missing and the
                // place becomes 0.
                if (places.Where(arg => (int)arg.id == ci.place_ci_id).ToList().Count <= 0)
                {
                    Places.View.Data = 0;
                    ci.place_ci_id = 0;
                }
                // Unlike LoadAction this default ignores the current place and the item state;
                // with ids 9 and 12 the place becomes 12 even if 9 was chosen.
                if ((PrilatixApp.Config.WarrantySimpleMode) && (places.Count == 2))
                {
                    Places.View.Data = places[1].id;
                    ci.place_ci_id = (int)places[1].id;
                }
                UIThread(Places.View.LoadData);
            }
        }

        /// <summary>
        /// Same reload-and-clear rule as ReloadPlaces, without any default selection; a branch
        /// missing from the new company's list becomes 0.
        /// </summary>
        public void ReloadBranches()
        {
            if (Branches.IsEnabled)
            {
                InitBranches();
                Branches.View.DataSet = branches;
                if (branches.Where(arg => (int)arg.id == ci.branch_ci_id).ToList().Count <= 0)
                {
                    Branches.View.Data = 0;
                    ci.branch_ci_id = 0;
                }
                UIThread(Branches.View.LoadData);
            }
        }

        /// <summary>
        /// Rebuilds the owner list while the cell is enabled; the current owner_id is kept even
        /// when absent from the new list.
        /// </summary>
        public void ReloadOwners()
        {
            if (Owner.IsEnabled)
            {
                InitOwner();
                Owner.View.DataSet = owners;
                UIThread(Owner.View.LoadData);
            }
        }
    }
}
