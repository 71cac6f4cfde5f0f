using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Forms;
using Newtonsoft.Json;

namespace Prilatix
{
    /// <summary>
    /// One field of a record form. The cell knows how to read the value from the record
    /// (FieldValue), how to put it into its view (LoadAction) and how to write what the user
    /// entered back into the record (SaveAction). The view only shows the value and reports
    /// changes through its ValueChanged handler.
    /// </summary>
    public class FormCell : INotifyPropertyChanged
    {
        /// <summary>
        /// The control that shows one cell or one section header.
        /// </summary>
        public interface IView
        {
            object Data { get; set; }
            object DataSet { get; set; }
            string ViewTitle { set; }
            bool Enabled { get; set; }
            string prependValue { get; set; }
            EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }
            EventHandler<Prilatix.EventArgs.Object> InitFinnished { get; set; }
            void Init(int index = -1);
            void BulkInit();
            void LoadData();
            void HiglightRequired(bool state);
            void Dispose();
        }

        /// <summary>
        /// A group of cells under one header. Sections are the keys of a manager's Cells, so each
        /// instance stands for itself; two sections with the same values are still two sections.
        /// </summary>
        public class Section
        {
            private string _title;
            private IView _view;

            /// <summary>
            /// interactive tells whether the header is shown; a section without it still shows
            /// its cells.
            /// </summary>
            public Section(int sectionId, bool interactive = false, string title = "")
            {
                Id = sectionId;
                Show = interactive;
                _title = title;
            }

            public int Id { get; private set; }

            public bool Show { get; set; }

            /// <summary>
            /// Setting the title also shows it in the header view, when there is one.
            /// </summary>
            public string Title
            {
                get { return _title; }
                set
                {
                    _title = value;
                    if (_view != null)
                    {
                        _view.ViewTitle = value;
                    }
                }
            }

            /// <summary>
            /// The header view gets the section title as soon as it is attached.
            /// </summary>
            public IView View
            {
                get { return _view; }
                set
                {
                    _view = value;
                    if (_view != null)
                    {
                        _view.ViewTitle = _title;
                    }
                }
            }

            /// <summary>
            /// A skipped section draws neither header nor frame; its cells are placed directly.
            /// </summary>
            public bool SkipSection { get; set; }

            /// <summary>
            /// Names the custom layout, so a form can keep one layout per key between rebuilds.
            /// </summary>
            public string CustomLayoutKey { get; set; }

            /// <summary>
            /// Builds the container the section's cells are arranged in, instead of the default
            /// rows.
            /// </summary>
            public Func<Control> CreateCustomLayout { get; set; }

            /// <summary>
            /// Places the cells of the section into the custom layout.
            /// </summary>
            public Action<Control, List<FormCell>> ArrangeLayoutAction { get; set; }
        }

        private IView _view;
        private string _title;
        private bool loading;
        private bool originalSet;
        private string originalValue;

        /// <summary>
        /// controller is the panel the form belongs to; it may be null for cells that are built
        /// without a form, such as grid editors.
        /// </summary>
        public FormCell(Panel controller = null)
        {
            Controller = controller;
            Uuid = Guid.NewGuid().ToString();
        }

        public Panel Controller { get; private set; }

        /// <summary>
        /// A new value for every cell instance, used to tell edited grid cells apart.
        /// </summary>
        public string Uuid { get; private set; }

        /// <summary>
        /// Name of the record property the cell edits; the catalogue and the listings look cells up
        /// by it.
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// The permission field the cell stands for; forms use it to decide edit rights.
        /// </summary>
        public Acl.Modules AclField { get; set; }

        public int? PropertyId { get; set; }
        public int? BasePropertyId { get; set; }
        public CustomProperty.BaseProperty BaseProperty { get; set; }

        public Func<bool> Enabled { get; set; }
        public bool Required { get; set; }
        public Func<bool> RequiredFunc { get; set; }
        public Func<bool> CheckRequiredField { get; set; }
        public Func<object> FieldValue { get; set; }
        public Action<object> LoadAction { get; set; }
        public Action<object> SaveAction { get; set; }

        /// <summary>
        /// Gets the read-only state of the form and returns whether this cell is read-only.
        /// </summary>
        public Func<bool, bool> ReadOnly { get; set; }

        /// <summary>
        /// Tells whether the cell is part of a printed report.
        /// </summary>
        public Func<FormCell, bool> EnabledInReport { get; set; }

        /// <summary>
        /// Gives the text shown for the value of the view, for reports and conflict lists.
        /// </summary>
        public Func<IView, string> StrValue { get; set; }

        /// <summary>
        /// Runs after a value the user entered has been saved.
        /// </summary>
        public Action ValueChangedAction { get; set; }

        /// <summary>
        /// With this set, the title is shown as it is given, without the required marker.
        /// </summary>
        public bool DoNotFormatTitlle { get; set; }

        public bool ShouldRemoveFromSuperView { get; set; }

        /// <summary>
        /// Set when the view has reported a change since the last reset.
        /// </summary>
        public bool ViewHasChangedValue { get; set; }

        /// <summary>
        /// Set once the view has been placed in its form.
        /// </summary>
        public bool Inited { get; private set; }

        /// <summary>
        /// A required cell carries the marker "•" after its title, unless DoNotFormatTitlle is
        /// set.
        /// </summary>
        public string Title
        {
            get
            {
                if (!DoNotFormatTitlle && IsRequired && !string.IsNullOrEmpty(_title))
                {
                    return _title + "•";
                }
                return _title;
            }
            set { _title = value; }
        }

        public IView View
        {
            get { return _view; }
            set
            {
                if (_view != null)
                {
                    _view.ValueChanged -= View_ValueChanged;
                    _view.InitFinnished -= View_InitFinnished;
                }

                _view = value;
                Inited = false;

                if (_view != null)
                {
                    _view.ValueChanged += View_ValueChanged;
                    _view.InitFinnished += View_InitFinnished;
                    _view.ViewTitle = Title;
                }
            }
        }

        public bool IsEnabled
        {
            get { return Enabled == null || Enabled(); }
        }

        public bool IsRequired
        {
            get { return RequiredFunc != null ? RequiredFunc() : Required; }
        }

        /// <summary>
        /// Without a CheckRequiredField the value counts as filled when it is not null, not an
        /// empty text, not 0 and not an empty list.
        /// </summary>
        public bool IsRequiredFieldValid
        {
            get
            {
                if (!IsRequired)
                {
                    return true;
                }

                if (CheckRequiredField != null)
                {
                    return CheckRequiredField();
                }

                return HasValue(FieldValue?.Invoke());
            }
        }

        public bool CheckIsRequiredFieldValid()
        {
            return IsRequiredFieldValid;
        }

        public bool IsEnabledInReport
        {
            get { return EnabledInReport != null ? EnabledInReport(this) : IsEnabled && SupportStringValue; }
        }

        public bool SupportStringValue
        {
            get { return StrValue != null || View != null; }
        }

        public string StringValue
        {
            get
            {
                if (StrValue != null)
                {
                    return StrValue(View);
                }

                // A v2 field knows the text it shows, such as the name of the selected item.
                if (View is RenlaVio.v2.Views.FormField.FieldBase fieldView && fieldView.StringValue != null)
                {
                    return fieldView.StringValue;
                }

                return ValueToText(View != null ? View.Data : FieldValue?.Invoke());
            }
        }

        /// <summary>
        /// The enabled state of the view; setting it is passed on to the UI thread.
        /// </summary>
        public bool ViewEnabled
        {
            get { return _view != null && _view.Enabled; }
            set
            {
                if (_view != null)
                {
                    UIThread(() => _view.Enabled = value);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when the user changed the view and the record now holds another value than when
        /// SetOriginalValue ran.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                if (!ViewHasChangedValue)
                {
                    return false;
                }

                if (!originalSet)
                {
                    return true;
                }

                return Serialize(FieldValue?.Invoke()) != originalValue;
            }
        }

        /// <summary>
        /// Keeps the current value of the record, for HasChanged to compare against.
        /// </summary>
        public void SetOriginalValue()
        {
            originalValue = Serialize(FieldValue?.Invoke());
            originalSet = true;
        }

        /// <summary>
        /// Puts the record's value into the view again. Changes the view reports while loading
        /// are not saved back.
        /// </summary>
        public void Reload()
        {
            if (_view == null)
            {
                return;
            }

            loading = true;
            try
            {
                LoadAction?.Invoke(_view);
                if (Inited)
                {
                    UIThread(() => _view.LoadData());
                }
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Shows the current title in the view.
        /// </summary>
        public void RefreshTitle()
        {
            if (_view != null)
            {
                var title = Title;
                UIThread(() => _view.ViewTitle = title);
            }
        }

        /// <summary>
        /// Writes a value into the record through SaveAction.
        /// </summary>
        public System.Threading.Tasks.Task SaveValue(object value)
        {
            return System.Threading.Tasks.Task.Run(() => SaveAction?.Invoke(value));
        }

        /// <summary>
        /// Saves a value the user entered and marks the cell as changed.
        /// </summary>
        public async System.Threading.Tasks.Task ValueHasChanged(object sender, object value)
        {
            await SaveValue(value);
            // A v2 field takes the entered value as the cell's own once it is saved, unless
            // another one has been entered meanwhile.
            if (_view is RenlaVio.v2.Views.FormField.FieldBase field && Equals(field.Data, value))
            {
                _view.Data = value;
            }
            ViewHasChangedValue = true;
            ValueChangedAction?.Invoke();
        }

        public void Dispose()
        {
            View = null;
        }

        private async void View_ValueChanged(object sender, Prilatix.EventArgs.Object e)
        {
            if (loading)
            {
                return;
            }

            await ValueHasChanged(sender, e?.Data);
        }

        private void View_InitFinnished(object sender, Prilatix.EventArgs.Object e)
        {
            Inited = true;
        }

        private static void UIThread(Action action)
        {
            if (Application.Instance != null)
            {
                Application.Instance.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private static bool HasValue(object value)
        {
            switch (value)
            {
                case null:
                    return false;
                case string s:
                    return !string.IsNullOrWhiteSpace(s);
                case int i:
                    return i != 0;
                case long l:
                    return l != 0;
                case ICollection c:
                    return c.Count > 0;
                default:
                    return true;
            }
        }

        private static string ValueToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case string s:
                    return s;
                case IEnumerable list:
                    var items = new List<string>();
                    foreach (var item in list)
                    {
                        items.Add(item?.ToString());
                    }
                    return string.Join(", ", items);
                default:
                    return value.ToString();
            }
        }

        private static string Serialize(object value)
        {
            try
            {
                return JsonConvert.SerializeObject(value);
            }
            catch
            {
                return value?.ToString();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
