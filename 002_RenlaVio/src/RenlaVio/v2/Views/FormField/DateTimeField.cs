/*
 * Edits a date/time value through a DateTimeBox with a title label and an optional icon. Data is
 * assigned on the UI thread and, unless SupportNullDatetime is set, null becomes DateTime(1, 1,
 * 1). InitControls reuses cached controls (label, box, icon, in that order) or creates them, then
 * binds them to the field. The bindings on the box are tracked in TempBindings so that the next
 * reuse can remove them. The extension Add lays out label, icon and box in a row.
 */
using RenlaVio.v2.Controls;
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2;
using Prilatix;
using RenlaVio.v2.IStyle;
using System.Linq;

using Newtonsoft.Json;

namespace RenlaVio.v2.Views.FormField {
    public class DateTimeField : FieldBase {

        DateTimeBox dateTimeBox;
        public DateTimePickerMode Mode { get; set; } = DateTimePickerMode.DateTime;
        /// <summary>
        /// The != compares object references, so a freshly boxed DateTime with the same value still
        /// counts as a change.
        /// </summary>
        public override object Data {
            get { return _data; }
            set {
                if (_data != value) {
                    // Both the assignment and the notification run through Application.Invoke on
                    // the UI thread, so the DateTime binding updates the box there. _data changes
                    // only when that call runs.
                    Eto.Forms.Application.Instance.Invoke(() => {
                        if (SupportNullDatetime) {
                            _data = value;
                        } else {
                            // For example, assigning null stores 1 January of year 1 instead of
                            // null.
                            _data = value ?? new DateTime(1, 1, 1);
                        }
                        OnPropertyChanged(nameof(Data));
                    });
                }
            }
        }

        public DateTimeBox DateTimeBox { get { return dateTimeBox; } }

        public bool SupportNullDatetime { get; set; }

        protected override Control FormControl {
            get {
                return dateTimeBox;
            }
        }

        protected override void InitControls() {
            // Cached bindings on the box are unbound and taken out of Bindings before new ones are
            // added, and the old value is cleared. Without this, every reuse would pile up more
            // bindings.
            if (Cache != null && Cache.TryGetValue(Key, out var controlStacks)) {
                titleLbl = controlStacks[0] as FormLabel;
                dateTimeBox = controlStacks[1] as DateTimeBox;
                icon = controlStacks[2] as ImageView;
                icon?.Unbind();
                titleLbl.Unbind();
                foreach (var bd in dateTimeBox.TempBindings) {
                    bd.Unbind();
                    dateTimeBox.Bindings.Remove(bd);
                }
                dateTimeBox.TempBindings.Clear();
                dateTimeBox.DateTime = null;
                this.Controls = controlStacks;
            } else {
                // Mode, Visible and the colours are copied only here, when the box is created. The
                // cache path does not apply them again.
                titleLbl = CreateTitleLabel(IsFadeInPanel) as FormLabel;
                dateTimeBox = new DateTimeBox() {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    EnabledBackgroudnColor = FocusedBackgroundColor,
                    DisabledBackgroundColor = BackgroundColor,
                    MinimumSize = new Size(150, 35),
                    Width = 250,
                    Height = 35,
                    Mode = Mode,
                    Visible = Visible,
                    IsFadeInPanel = IsFadeInPanel,
                    PlaceholderFont = FormHelper.PoppinsItalic
                };
                dateTimeBox.Margin(0, 0, 0, 10);
                InitIcon();
                this.Controls = new Control[] { titleLbl, dateTimeBox, icon };
            }
            // InitIcon may leave icon null, so the icon is only bound when it exists.
            if (icon != null) {
                icon.Bind(c => c.Visible, this, m => m.Visible);
            }

            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible);
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.DateTime, this, m => m.Data));
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.Visible, this, m => m.Visible));
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.Enabled, this, m => m.Enabled));
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus));

        }
    }

    internal static class DateTimeFieldExtenions {
        /// <summary>
        /// Calls Init, then lays out only if the title label is not already in this layout. The
        /// label is 150 wide without an icon and 122 wide with one. The box is 250 wide when the
        /// layout's int Tag is above 1, and 150 wide otherwise, including when there is no int Tag.
        /// </summary>
        public static void Add(this DateTimeField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0) {
            formField.Init();
            if (!layout.Children.Contains(formField.TitleLbl)) {


                if (newRow) {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                formField.TitleLbl.Width = (formField.Icon == null ? 150 : 122);
                layout.AddCentered(formField.TitleLbl, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: false);

                if (formField.Icon != null) {
                    layout.AddCentered(formField.Icon, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: false);
                }

                layout.AddCentered(formField.DateTimeBox, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true);

                if (layout.Tag is int tag) {
                    if (tag > 1) {
                        formField.DateTimeBox.Width = 250;
                    } else {
                        formField.DateTimeBox.Width = 150;
                    }
                } else {
                    formField.DateTimeBox.Width = 150;
                }


                if (rowEnd) {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }

    }
}
