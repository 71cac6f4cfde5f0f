/*
 * Builds the edit form of an Announcement from FormCells grouped into sections, either inside an
 * AnnouncementsDetailPanel or on a record given directly. Each cell is created on first use and
 * rebuilt while ForceReload is set. A cell's LoadAction puts the record's value into the view,
 * SaveAction writes the view's value back, and FieldValue reports the current value. The category
 * and type cells take their choices from the lists that InitDataSets fills. With a panel, the
 * record and the refresh both go through the panel.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// The form of an announcement: title, text, validity and its category and type.
    /// </summary>
    public class AnnouncementManager : ObjectBaseManager
    {
        /// <summary>
        /// Null when built with the record constructor. The announcement property and
        /// RefreshContent switch on this field.
        /// </summary>
        private RenlaVio.AnnouncementsDetailPanel controller;
        private StackLayout layout;
        private Announcement _announcement;

        private List<InovaObject> categories;
        private List<InovaObject> types;

        /// <summary>
        /// With a panel, the panel's record; otherwise the one given to the constructor.
        /// </summary>
        public Announcement announcement
        {
            get { return controller != null ? controller.Object : _announcement; }
        }

        public override IListItem RefItem
        {
            get { return announcement; }
            // The setter only stores into the field. While a panel is present, the getter keeps
            // returning the panel's record.
            protected set { _announcement = value as Announcement; }
        }

        public AnnouncementManager(RenlaVio.AnnouncementsDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Uses the base parameterless constructor, so controller and layout stay null and every
        /// cell is built with a null controller.
        /// </summary>
        public AnnouncementManager(Announcement announcement)
        {
            _announcement = announcement;
        }

        protected override void InitDataSets()
        {
            // -1 is passed as the current id when there is no record.
            categories = EnumManager.AnnouncementCategories(announcement?.category_id ?? -1, true);
            types = EnumManager.AnnouncementTypes(announcement?.type_id ?? -1, true);
        }

        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }

        public override void InitViews()
        {
            // A fresh dictionary on every call. The three sections built with equal arguments can
            // only be added because each new Section is a separate key for Add.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            Cells.Add(TitleHeader, new List<FormCell> { Title });
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell> { Description });
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell> { StartDate, EndDate });
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell> { Category, Type });
        }

        private static bool StatusEnabled(GlobalSettings.EnabledInt status)
        {
            // A missing setting counts as enabled. Otherwise enabled must be above 0, so 0 or -1
            // disables the field.
            return status == null || status.enabled > 0;
        }

        private FormCell _title;
        public FormCell Title
        {
            get
            {
                // While ForceReload is true, every read builds a new cell with a new view.
                // Otherwise the first cell is reused.
                if (_title == null || ForceReload)
                {
                    _title = new FormCell(controller)
                    {
                        key = "title",
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("prilatix_wall_title"),
                        FieldValue = () => announcement.title,
                        LoadAction = obj => (obj as FormCell.IView).Data = announcement.title,
                        SaveAction = obj =>
                        {
                            announcement.title = (string)obj;
                            // OnTitleChanged is told the new title after it is stored on the
                            // record.
                            OnTitleChanged((string)obj);
                        },
                        View = new RenlaVio.v2.Views.FormField.TitleField()
                    };
                }
                return _title;
            }
        }

        private FormCell _description;
        public FormCell Description
        {
            get
            {
                if (_description == null || ForceReload)
                {
                    // FieldValue is the HtmlConvert result with every newline, carriage return and
                    // space removed, so "a b\r\n" gives "ab". Loading and saving move the raw
                    // description.
                    _description = new FormCell(controller)
                    {
                        key = "description",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("prilatix_default_post_content"),
                        FieldValue = () => StringUtils.HtmlConvert(announcement.description).Replace("\n", "").Replace("\r", "").Replace(" ", ""),
                        LoadAction = obj => (obj as FormCell.IView).Data = announcement.description,
                        SaveAction = obj => announcement.description = (string)obj,
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }
                return _description;
            }
        }

        private FormCell _startDate;
        public FormCell StartDate
        {
            get
            {
                if (_startDate == null || ForceReload)
                {
                    // A start_date in year 1, as DateTime.MinValue is, loads as null, so the field
                    // shows empty. Saving null or any non-date value stores MinValue.
                    _startDate = new FormCell(controller)
                    {
                        key = "start_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("task_date_start_lbl"),
                        FieldValue = () => announcement.start_date,
                        LoadAction = obj => (obj as FormCell.IView).Data = announcement.start_date.Year == 1 ? (DateTime?)null : announcement.start_date,
                        SaveAction = obj => announcement.start_date = obj is DateTime date ? date : DateTime.MinValue,
                        View = new RenlaVio.v2.Views.FormField.DateTimeField { SupportNullDatetime = true }
                    };
                }
                return _startDate;
            }
        }

        private FormCell _endDate;
        public FormCell EndDate
        {
            get
            {
                if (_endDate == null || ForceReload)
                {
                    // Same null mapping as StartDate, applied to end_date.
                    _endDate = new FormCell(controller)
                    {
                        key = "end_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("task_date_end_lbl"),
                        FieldValue = () => announcement.end_date,
                        LoadAction = obj => (obj as FormCell.IView).Data = announcement.end_date.Year == 1 ? (DateTime?)null : announcement.end_date,
                        SaveAction = obj => announcement.end_date = obj is DateTime date ? date : DateTime.MinValue,
                        View = new RenlaVio.v2.Views.FormField.DateTimeField { SupportNullDatetime = true }
                    };
                }
                return _endDate;
            }
        }

        private FormCell _category;
        public FormCell Category
        {
            get
            {
                if (_category == null || ForceReload)
                {
                    // Editable only when the category status setting is missing or enabled. A
                    // value from the view that is not an int saves as 0.
                    _category = new FormCell(controller)
                    {
                        key = "category_id",
                        Enabled = () => StatusEnabled(PrilatixApp.Config?.GlobalSettings?.announcement?.enumAnnouncementCategoryStatus),
                        Required = false,
                        Title = Language.Translate("prilatix_wall_category"),
                        FieldValue = () => announcement.category_id,
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = categories;
                            (obj as FormCell.IView).Data = announcement.category_id;
                        },
                        SaveAction = obj => announcement.category_id = obj is int id ? id : 0,
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _category;
            }
        }

        private FormCell _type;
        public FormCell Type
        {
            get
            {
                if (_type == null || ForceReload)
                {
                    // Editable only when the type status setting is missing or enabled. A value
                    // that is not an int saves as 0.
                    _type = new FormCell(controller)
                    {
                        key = "type_id",
                        Enabled = () => StatusEnabled(PrilatixApp.Config?.GlobalSettings?.announcement?.enumAnnouncementTypeStatus),
                        Required = false,
                        Title = Language.Translate("cdeks_wall_type"),
                        FieldValue = () => announcement.type_id,
                        LoadAction = obj =>
                        {
                            (obj as FormCell.IView).DataSet = types;
                            (obj as FormCell.IView).Data = announcement.type_id;
                        },
                        SaveAction = obj => announcement.type_id = obj is int id ? id : 0,
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _type;
            }
        }
    }
}
