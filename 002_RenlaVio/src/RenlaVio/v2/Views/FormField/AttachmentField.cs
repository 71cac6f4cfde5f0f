/*
 * Presents an attachment list as a form field. InitControls builds or reuses a hidden title label
 * and an AttachmentBrowser, then binds the browser's title, visibility and enabled state to this
 * field, with Data bound two-way to the browser's Attachments. When the browser reports that it
 * lost focus, OnPropertyChanged marks the field as changed by the user. The Add extension calls
 * Init and places the label and browser in a vertical section of a DynamicLayout.
 */
using System;
using System.Runtime.CompilerServices;

using Eto.Drawing;
using Eto.Forms;

using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;


namespace RenlaVio.v2.Views.FormField
{
    public class AttachmentField : FieldBase
    {
        AttachmentBrowser attachmentBrowser;
        public AttachmentBrowser AttachmentBrowser { get { return attachmentBrowser; } }

        IPrilatixApplication.DispatcherPriority _dispatcherPriority = IPrilatixApplication.DispatcherPriority.Normal;
        /// <summary>
        /// When overriding this specifies the priority this field will be added in UI thread
        /// </summary>
        protected override IPrilatixApplication.DispatcherPriority DispatcherPriority { get { return _dispatcherPriority; } }

        public bool SingleSelect { get; set; }

        public override object Data
        {
            get { return _data; }
            // Raises the change notification through Application.Instance.Invoke, so bound
            // controls such as the browser's Attachments are updated on the UI thread even when
            // Data is set from another thread.
            set { _data = value; Application.Instance.Invoke(() => OnPropertyChanged("Data")); }
        }

        Action _onChangedAction;
        public Action OnChangedAction
        {
            get { return _onChangedAction; }
            set
            {
                _onChangedAction = value;
                // Forwards the value only if the browser already exists; otherwise the value is
                // kept and handed to the browser in InitControls.
                if (AttachmentBrowser != null)
                    AttachmentBrowser.OnChangedAction = value;
            }
        }

        public bool HardDelete { get; set; }

        protected override Control FormControl { get { return null; } }

        public string[] IgnoredCategories { get; set; }

        public string BrowserTitle { get; set; }

        /// <summary>
        /// Init all the controls that will be needed to set, but do not add them yet to a form (layout)
        /// </summary>
        protected override void InitControls()
        {
            Control[] cachedControls;
            // Cached controls keep the order in which they are stored below: index 0 is the title
            // label and index 1 is the browser. Old bindings are removed before the browser is
            // rebound to this field.
            if (Cache != null && Cache.TryGetValue(Key, out cachedControls))
            {
                this.titleLbl = cachedControls[0] as FormLabel;
                this.attachmentBrowser = cachedControls[1] as AttachmentBrowser;
                attachmentBrowser.Unbind();
                Controls = cachedControls;
            }
            else
            {
                titleLbl = CreateTitleLabel();
                // The label starts hidden; the browser shows the title itself through the Title
                // binding below.
                titleLbl.Visible = false;

                attachmentBrowser = new AttachmentBrowser() { Visible = Visible, HardDelete = HardDelete, SingleSelect = SingleSelect };

                Controls = new Control[] { titleLbl, attachmentBrowser };
            }

            // These run on both paths, so a reused browser picks up this field's categories and
            // change callback.
            attachmentBrowser.IgnoredCategories = IgnoredCategories;
            attachmentBrowser.OnChangedAction = OnChangedAction;

            attachmentBrowser.Bind(c => c.Title, this, m => m.ViewTitle, DualBindingMode.OneWay);
            attachmentBrowser.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            attachmentBrowser.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
            // TwoWay: edits in the browser write back into Data, and setting Data refreshes the
            // browser.
            attachmentBrowser.Bind(c => c.Attachments, this, m => m.Data, DualBindingMode.TwoWay);
            // OneWayToSource only: the browser's focus state flows into ValueHasFocus, which
            // drives OnPropertyChanged below.
            attachmentBrowser.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource);
            attachmentBrowser.BrowserTitle = BrowserTitle;

            return;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            switch (propertyName)
            {
                case "ValueHasFocus":
                    // Losing focus becomes a FieldEditedByUser notification, and the ValueHasFocus
                    // notification itself is not passed to the base. Gaining focus falls through
                    // to the base call.
                    if (ValueHasFocus == false)
                    {
                        FieldEditedByUser = FieldFocus.Changed;
                        OnPropertyChanged("FieldEditedByUser");
                        return;
                    }
                    break;
            }
            base.OnPropertyChanged(propertyName);
        }

    }

    static class AttachmentFieldExtenions
    {
        public static void Add(this AttachmentField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();
            // Skips adding when the browser's parent is already this layout, so a second Add does
            // not place it twice.
            if (formField.AttachmentBrowser.Parent != layout)
            {
                layout.BeginVertical();
                layout.Add(formField.TitleLbl, false, false);
                layout.Add(formField.AttachmentBrowser, true, true);
                layout.EndVertical();
            }
        }
    }
}
