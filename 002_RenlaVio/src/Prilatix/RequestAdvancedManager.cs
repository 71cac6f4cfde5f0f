/*
 * Supplies the advanced section of a request form: a tag list, custom property cells and lazily
 * built cells for creator, tags and devices. It works either bound to a RequestDetailPanel, where
 * the request is read from the panel's Object, or standalone around a Request passed in. InitViews
 * must run InitTags before the Tags cell loads, because that cell's data set is the tags field.
 * Each cell is cached until ForceReload is set, and a tag change rebuilds the tag list and
 * refreshes the content on the UI thread.
 */
using Eto.Forms;
using RenlaVio;
using RenlaVio.v2.Views.FormField;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class RequestAdvancedManager : ObjectBaseManager
    {
        private List<InovaObject> tags;
        private RequestDetailPanel controller;
        private StackLayout layout;
        private Request _request;

        /// <summary>
        /// With a controller, the request is the panel's Object cast with as, so it is null if that
        /// Object is not a Request; without one, the stored _request is returned.
        /// </summary>
        public Request request
        {
            get
            {
                if (this.controller == null)
                {
                    return this._request;
                }
                else
                {
                    return controller.Object as Request;
                }
            }
        }

        /// <summary>
        /// The setter only writes _request, which the getter reads only when no controller is set.
        /// </summary>
        public override IListItem RefItem { get => request; protected set => _request = value as Request; }

        public RequestAdvancedManager(RequestDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone mode has no panel, so Devices falls back to a CellQueryToken built without
        /// controller and layout.
        /// </summary>
        public RequestAdvancedManager(Request _request) : base()
        {
            this._request = _request;
        }

        protected override void InitDataSets()
        {
        }

        /// <summary>
        /// A bound manager refreshes the whole panel rather than its own base content.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
            {
                this.controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }

        /// <summary>
        /// Starts from repository tags with slug custom-tag and admin_id above zero, then appends
        /// selected tags whose id is missing. For example, repository ids 3 and 5 with selected ids
        /// 5 and -101 give 3, 5 and -101.
        /// </summary>
        private void InitTags()
        {
            tags = PrilatixRepository.Query<Tag>("SELECT TAG.id, TAG.name FROM TAG WHERE TAG.slug = ? AND TAG.admin_id > 0", "custom-tag").Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
            foreach (var item in this.request.selectedTags)
            {
                if (!tags.Any(arg => GetInt(arg.id) == GetInt(item.id)))
                {
                    this.tags.Add(new InovaObject() { id = GetInt(item.id), value = item.name });
                }
            }
        }

        public override void InitViews()
        {
            // Runs first so the Tags cell has a data set to load.
            InitTags();

            this.Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            CustomCells.ResetCache();
            // Custom property cells are generated only when the user may read them, and their
            // callback refreshes this manager.
            if (Acl.Access(Acl.Modules.request_fields_customproperties, Acl.Action.Read, false))
            {
                CustomCells.GenerateCustomerPropertyUI(this.Cells, this.request.Properties, () => this.RefreshContent());
            }
        }

        private FormCell.Section _defaultHeader = null;

        /// <summary>
        /// Created once as section 0 and reused afterwards.
        /// </summary>
        public FormCell.Section DefaultHeader => _defaultHeader ?? (_defaultHeader = new FormCell.Section(0));

        private FormCell _insertedBy = null;

        public FormCell InsertedBy
        {
            get
            {
                if (null == _insertedBy || ForceReload)
                {
                    // The creator is shown as read-only text, and its SaveAction is empty, so
                    // nothing is written back; it is enabled only once the request's mobile_sync
                    // is no longer New.
                    _insertedBy = new FormCell(this.controller)
                    {
                        Enabled = () => this.request.mobile_sync != Enums.ObjectStatus.New,
                        key = "creator",
                        ReadOnly = (obj) => true,
                        Required = false,
                        Title = Language.Translate("cdesk_default_created_by"),
                        FieldValue = () => "",
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = request.creator;
                            _insertedBy.ViewEnabled = false;
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new TextField()
                    };
                }
                return _insertedBy;
            }
        }

        private FormCell _tags = null;

        public FormCell Tags
        {
            get
            {
                if (_tags == null || ForceReload)
                {
                    // The view returns full InovaObject values, and new entries get the id
                    // Math.Min(-100, smallest selected id - 1). With selected ids 3 and 5 this
                    // gives -100; with -100 selected it gives -101; with none it gives -100.
                    _tags = new FormCell(this.controller)
                    {
                        Enabled = () => Acl.Access(Acl.Modules.request_fields_tags, Acl.Action.Read, false),
                        Required = false,
                        key = "tags",
                        Title = Language.Translate("cdesk_default_tags"),
                        FieldValue = () => this.request.selectedTags,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = this.tags;
                            (obj as FormCell.IView).Data = this.request.selectedTags.Select(arg => GetInt(arg.id)).ToList();
                        },
                        SaveAction = (obj) =>
                        {
                            List<InovaObject> dataSet = null;
                            try
                            {
                                dataSet = (obj as List<InovaObject>);
                            }
                            catch { }
                            // Only a List<InovaObject> is acted on; any other saved value is
                            // ignored.
                            if (dataSet != null)
                            {
                                // Both id lists are sorted before comparing, so [5,3] against
                                // [3,5] counts as unchanged and causes no refresh.
                                var selectedIds = dataSet.Select(arg => (int)arg.id).OrderBy(arg => arg).ToList();
                                var currentIds = this.request.selectedTags.Select(arg => ConvertToInt(arg.id)).OrderBy(arg => arg).ToList();

                                if (!selectedIds.SequenceEqual(currentIds))
                                {
                                    // The selection is replaced with Tag.Custom items, and
                                    // InitTags then adds any new negative ids to the data set
                                    // before the refresh.
                                    this.request.selectedTags = dataSet.Select(arg => new Tag.Custom() { id = arg.id, name = arg.value }).ToList();

                                    InitTags();
                                    UIThread(() => this.RefreshContent());
                                }
                            }
                        },
                        View = new MultiEntryField()
                        {
                            ReturnFullObject = true,
                            AddNewRecordFunc = (value) => new InovaObject() { id = Math.Min(-100, (request.selectedTags?.Select(arg => ConvertToInt(arg.id)).DefaultIfEmpty(0).Min() ?? 0) - 1), value = value }
                        }
                    };
                }
                return _tags;
            }
        }

        private FormCell _devices = null;

        public FormCell Devices
        {
            get
            {
                if (_devices == null || ForceReload)
                {
                    // The devices cell is always disabled and read-only. Its data set is a
                    // descriptor array for a CmdbCi query with id and name ordered by name.
                    _devices = new FormCell(this.controller)
                    {
                        key = "devices",
                        Enabled = () => false,
                        ReadOnly = (form) => true,
                        CheckRequiredField = () => true,
                        Required = false,
                        Title = PrilatixApp.Config.CiList_title,
                        FieldValue = () => true,
                        AclField = Acl.Modules.request_fields_otherSolvers,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = new String[] { "CmdbCi", "id, name as value", "id", "name", "ORDER BY name ASC" };
                            // When devices is null, no data is set and the view keeps its default.
                            if (request.devices != null)
                                (obj as FormCell.IView).Data = request.devices.Select(arg => arg.id).ToList();
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = controller != null ? (FormCell.IView)new CellQueryToken(controller, layout, true) : new CellQueryToken(true)
                    };
                }
                return _devices;
            }
        }

        /// <summary>
        /// Any id that cannot be converted becomes 0, so it still sorts within the tag id
        /// comparison.
        /// </summary>
        private int ConvertToInt(object id)
        {
            try
            {
                return Convert.ToInt32(id);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// On a failed conversion this returns the negated tag count (for example, -4 with four
        /// tags), so tags must already be assigned.
        /// </summary>
        private int GetInt(object test)
        {
            try
            {
                return Convert.ToInt32(test);
            }
            catch
            {
                return this.tags.Count * -1;
            }
        }
    }
}
