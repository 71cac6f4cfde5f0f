using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Prilatix;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// Base of the v2 form fields: the view of a FormCell. It holds the value (Data), the choices
    /// (DataSet) and the display state that the field's controls bind to. The controls are built
    /// once per field by InitControls, or taken over from Cache under Key when another field with
    /// the same key built them before.
    /// </summary>
    public abstract class FieldBase : FormCell.IView, INotifyPropertyChanged
    {
        /// <summary>
        /// Padding of a row that holds one wide field.
        /// </summary>
        public static Padding FieldPadding = new Padding(0, 0, 0, 10);

        protected object _data;
        private object _cellData;
        protected FormLabel titleLbl;
        protected ImageView icon;

        private object _dataSet;
        private bool _enabled = true;
        private bool _hasChanged;
        private bool _highlightRequired;
        private bool _loading;
        private string _loadedData;
        private string _stringValue;
        private bool _valueHasFocus;
        private string _viewTitle;
        private bool _visible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Value

        public virtual object Data
        {
            get => _data;
            set
            {
                if (!Equals(_data, value))
                {
                    _data = value;
                    OnPropertyChanged(nameof(Data));
                }
            }
        }

        /// <summary>
        /// The value of the form cell: what its LoadAction or code put into the view, and what the
        /// user entered once the cell has saved it. A SaveAction thus finds the value from before
        /// the change here, while Data already holds the new one.
        /// </summary>
        object FormCell.IView.Data
        {
            get => _cellData;
            set
            {
                _cellData = value;
                Data = value;
            }
        }

        public virtual object DataSet
        {
            get => _dataSet;
            set
            {
                if (_dataSet != value)
                {
                    _dataSet = value;
                    OnPropertyChanged(nameof(DataSet));
                }
            }
        }

        /// <summary>
        /// The value as text, as the control shows it (for example the name of the selected item).
        /// </summary>
        public string StringValue
        {
            get => _stringValue;
            set
            {
                if (_stringValue != value)
                {
                    _stringValue = value;
                    OnPropertyChanged(nameof(StringValue));
                }
            }
        }

        /// <summary>
        /// True once the user changed the value since the last LoadData.
        /// </summary>
        public bool HasChanged
        {
            get => _hasChanged;
            set
            {
                if (_hasChanged != value)
                {
                    _hasChanged = value;
                    OnPropertyChanged(nameof(HasChanged));
                }
            }
        }

        public EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        public EventHandler<Prilatix.EventArgs.Object> InitFinnished { get; set; }

        /// <summary>
        /// Text put before the value by views that show one.
        /// </summary>
        public string prependValue { get; set; }

        public Action RefreshCellAction { get; set; }

        #endregion Value

        #region State

        public string ViewTitle
        {
            get => _viewTitle;
            set
            {
                if (_viewTitle != value)
                {
                    _viewTitle = value;
                    OnPropertyChanged(nameof(ViewTitle));
                }
            }
        }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    OnPropertyChanged(nameof(Enabled));
                }
            }
        }

        /// <summary>
        /// Set by the control while its value is being edited. Losing the focus sets
        /// FieldEditedByUser to tell whether the edit changed the value.
        /// </summary>
        public bool ValueHasFocus
        {
            get => _valueHasFocus;
            set
            {
                if (_valueHasFocus != value)
                {
                    _valueHasFocus = value;
                    OnPropertyChanged(nameof(ValueHasFocus));
                }
            }
        }

        public FieldFocus FieldEditedByUser { get; set; } = FieldFocus.NotChanged;

        public bool IsDisposed { get; private set; }

        #endregion State

        #region Look

        public Color TextColor { get; set; } = PrilatixColors.DefaultForeground;

        public Color BackgroundColor { get; set; } = PrilatixColors.FieldBackground;

        public Color FocusedBackgroundColor { get; set; } = PrilatixColors.HighlightColor;

        public Font Font { get; set; } = FormHelper.PoppinsRegular;

        public Font TitleFont { get; set; } = FormHelper.PoppinsRegular;

        public Color TitleTextColor { get; set; } = PrilatixColors.Text1;

        /// <summary>
        /// The title label fades in and out when the field is shown or hidden.
        /// </summary>
        public bool IsFadeInPanel { get; set; } = true;

        /// <summary>
        /// Name of the image shown between title and value; null shows none.
        /// </summary>
        public string IconRef { get; set; }

        #endregion Look

        #region Controls

        /// <summary>
        /// Controls built by other fields, by key; set by the form that shows the field.
        /// </summary>
        public Dictionary<string, Control[]> Cache { get; set; }

        public string Key { get; set; }

        public Control[] Controls { get; protected set; }

        public FormLabel TitleLbl => titleLbl;

        public ImageView Icon => icon;

        /// <summary>
        /// The control that holds the value; its background shows the required state.
        /// </summary>
        protected abstract Control FormControl { get; }

        /// <summary>
        /// UI priority at which loaded values are handed to the controls.
        /// </summary>
        protected virtual IPrilatixApplication.DispatcherPriority DispatcherPriority => IPrilatixApplication.DispatcherPriority.Normal;

        #endregion Controls

        /// <summary>
        /// Builds the controls once; later calls do nothing. The index is the place in a stacked
        /// form and is not used by these fields, which the form lays out itself.
        /// </summary>
        public void Init(int index = -1)
        {
            if (Controls == null)
            {
                InitControls();
                if (Cache != null && !string.IsNullOrEmpty(Key) && Controls != null)
                {
                    Cache[Key] = Controls;
                }
                SetBackgroundColor();
            }
            InitFinnished?.Invoke(this, new Prilatix.EventArgs.Object(""));
        }

        /// <summary>
        /// The form sets the field up with all others at once; the controls follow when it is
        /// laid out.
        /// </summary>
        public void BulkInit()
        {
            InitFinnished?.Invoke(this, new Prilatix.EventArgs.Object("bulk"));
        }

        /// <summary>
        /// Called after Data and DataSet were set from the object: hands them to the controls and
        /// takes the value as the unchanged one.
        /// </summary>
        public virtual void LoadData()
        {
            _loading = true;
            try
            {
                OnDataChanged();
            }
            finally
            {
                _loading = false;
            }
            _loadedData = Serialize(Data);
            HasChanged = false;
        }

        /// <summary>
        /// Whether Data differs from the value taken at the last LoadData.
        /// </summary>
        public bool CheckValueChanged()
        {
            return Serialize(Data) != _loadedData;
        }

        public void HiglightRequired(bool state)
        {
            _highlightRequired = state;
            Application.Instance.AsyncInvoke(SetBackgroundColor);
        }

        public virtual void Dispose()
        {
            IsDisposed = true;
            ValueChanged = null;
            InitFinnished = null;
        }

        protected abstract void InitControls();

        protected FormLabel CreateTitleLabel(bool fadeAway = false)
        {
            return new FormLabel
            {
                Text = ViewTitle,
                Font = TitleFont,
                TextColor = TitleTextColor,
                Width = 150,
                Wrap = WrapMode.Word,
                VerticalAlignment = VerticalAlignment.Center,
                Visible = Visible,
                IsFadeAway = fadeAway
            };
        }

        protected void InitIcon()
        {
            icon = string.IsNullOrEmpty(IconRef)
                ? null
                : new ImageView { Image = ResourcesManager.GetImage(IconRef), Size = new Size(24, 24), Visible = Visible };
        }

        /// <summary>
        /// Hands the values to the controls (also through bindings that only carry edits back to
        /// the field) and tells listeners about a change made by the user.
        /// </summary>
        protected virtual void OnDataChanged()
        {
            UpdateControls();
            if (!_loading)
            {
                HasChanged = CheckValueChanged();
                ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
            }
        }

        protected virtual void OnVisibleChanged()
        {
        }

        /// <summary>
        /// A required field left empty gets the required colour.
        /// </summary>
        protected virtual void SetBackgroundColor()
        {
            if (FormControl != null)
            {
                FormControl.BackgroundColor = _highlightRequired ? PrilatixColors.RequriedFieldBackground : BackgroundColor;
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            switch (propertyName)
            {
                case nameof(Data):
                    OnDataChanged();
                    break;
                case nameof(Visible):
                    OnVisibleChanged();
                    break;
                case nameof(ValueHasFocus):
                    FieldEditedByUser = ValueHasFocus ? FieldFocus.Active : (CheckValueChanged() ? FieldFocus.Changed : FieldFocus.NotChanged);
                    OnPropertyChanged(nameof(FieldEditedByUser));
                    break;
            }
        }

        private void UpdateControls()
        {
            var controls = Controls;
            if (controls == null)
            {
                return;
            }

            PrilatixApplication.PrilatixInstance.RunDispatcherPriority(() =>
            {
                foreach (var control in controls)
                {
                    control?.UpdateBindings(BindingUpdateMode.Destination);
                }
            }, DispatcherPriority);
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
    }
}
