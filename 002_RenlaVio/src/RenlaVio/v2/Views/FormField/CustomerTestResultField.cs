/*
 * Shows three result buttons (success, failed, canceled) in one horizontal row, and each one opens
 * its own popup that asks for a required note. When the popup's own button is clicked with a
 * non-empty note, the matching handler sends the bound Request, the result kind and the note to
 * the RequestDetailViewModel that is the DataContext of the row's parent, and then closes the
 * popup. InitControls either reuses cached controls stored under Key by position or builds new
 * ones. Either way it then re-attaches the click handlers, clears any existing popup notes and
 * binds the row's Visible and Enabled to the field. The extension Add puts the row into a
 * DynamicLayout and sizes it from the layout's Tag.
 */
using RenlaVio.Controls;
using RenlaVio.v2;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;

using RenlaVio.v2.ViewModels;
using RenlaVio.v2.ViewModels.Detail;
using Prilatix;
using static Prilatix.Request;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RenlaVio.v2.Views;
using Eto.Drawing;
using Eto.Forms;
using TextArea = Eto.Forms.TextArea;

namespace RenlaVio.v2.Views.FormField {
    public class CustomerTestResultField : FieldBase {

        #region defines 

        /// <summary>
        /// Stored in Controls at indices 0 to 2, so a cached entry can restore them by position.
        /// </summary>
        RoundedImageButton acceptButton;
        RoundedImageButton denyButton;
        RoundedImageButton cancelButton;

        /// <summary>
        /// Each popup is created on the first click of its button and then reused. Popups are not
        /// part of the cached control array.
        /// </summary>
        TestResultPopup acceptPopup;
        TestResultPopup denyPopup;
        TestResultPopup cancelPopup;

        #endregion

        #region variables

        IRequestService requestService;

        StackLayout layout;
        public StackLayout Layout {
            get {

                return layout;
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// The whole button row counts as this field's form control.
        /// </summary>
        protected override Control FormControl {
            get {
                return layout;
            }
        }

        #endregion

        #region Init

        public CustomerTestResultField() {
            requestService = new RequestService();
        }

        protected override void InitControls() {

            // Reuse path: the indices must match the array built in the else branch, in the order
            // accept, deny, cancel, layout. Old click handlers and bindings are removed first
            // because they are attached again below on both paths. Without this, every reuse would
            // add one more handler and binding.
            if (Cache != null && Cache.TryGetValue(Key, out var controlStacks)) {
                acceptButton = controlStacks[0] as RoundedImageButton;
                denyButton = controlStacks[1] as RoundedImageButton;
                cancelButton = controlStacks[2] as RoundedImageButton;
                layout = controlStacks[3] as StackLayout;



                acceptButton.RemoveClickedEvents();
                denyButton.RemoveClickedEvents();
                cancelButton.RemoveClickedEvents();

                acceptButton?.Unbind();
                denyButton?.Unbind();
                cancelButton?.Unbind();
                layout?.Unbind();

                this.Controls = controlStacks;

            } else {

                // All three buttons share the same style. Only the background colour and the
                // translated text differ.
                acceptButton = new RoundedImageButton(RoundedButtonType.Right, false) {
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                    Height = 35,
                    BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                    Text = Language.Translate("test_success")
                };

                denyButton = new RoundedImageButton(RoundedButtonType.Right, false) {
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                    Height= 35,

                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("test_failed")
                };

                cancelButton = new RoundedImageButton(RoundedButtonType.Right, false) {
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                    Height = 35,

                    BackgroundColor = PrilatixColors.ButtonBackground1,
                    Text = Language.Translate("test_canceled")
                };

                // The width of 400 is only the starting value, because the extension Add sets 300
                // or 400 from the layout's Tag.
                layout = new StackLayout() {
                    Orientation = Orientation.Horizontal,
                    Width = 400,
                    Padding = new Padding(10, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Items = {
                         new StackLayoutItem(acceptButton, expand:true),
                         new StackLayoutItem(denyButton, expand:true),
                         new StackLayoutItem(cancelButton, expand:true)
                    }
                };
                layout.Margin(0, 0, 0, 10);


                // This order is the position scheme that the cache path reads back.
                this.Controls = new Control[] { acceptButton, denyButton, cancelButton, layout };
            }

            acceptButton.Clicked += AcceptButton_Clicked;
            denyButton.Clicked += DenyButton_Clicked;
            cancelButton.Clicked += CancelButton_Clicked;

            // Only popups that were already created are cleared. Popups that were never opened are
            // still null and are skipped.
            acceptPopup?.Clear();
            denyPopup?.Clear();
            cancelPopup?.Clear();

            // One-way only, so the field drives the row and changes on the row never flow back.
            layout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            layout.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);

        }

        #endregion

        #region Control event
        /// <summary>
        /// Creates the cancel popup on first use, placed against the row with a width 20 less than
        /// the row and an offset of 10. For example, a row set to 300 by Add gives a popup 280
        /// wide, inset 10 on each side. The width is read only when the popup is created.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e) {
            if (cancelPopup == null) {
                cancelPopup = new TestResultPopup {
                    PlacementTarget = layout,
                    Width = layout.Width - 20,
                    HorizontalOffset = 10,
                };

                cancelPopup.Clicked += Cancel_Clicked;
                cancelPopup.Button.Text = Language.Translate("test_canceled");
                cancelPopup.Button.BackgroundColor = PrilatixColors.ButtonBackground1;
            }

            // Disabled stays true for 250 ms after the popup closes, so a click that arrives in
            // that window does not open it again.
            if (!cancelPopup.Disabled) {
                cancelPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// The string is the note, which the popup only sends when it is not empty. If Data is not
        /// a Request, or the parent's DataContext is not a RequestDetailViewModel, nothing is sent,
        /// but the popup still closes.
        /// </summary>
        private void Cancel_Clicked(object sender, string e) {
            if (Data is Request request) {
                if (layout.Parent?.DataContext is RequestDetailViewModel form) {
                    form.TestResult(request, Request.RequestTestResult.TestResult.Cancel, e);
                }
            }
            cancelPopup.IsOpen = false;
        }

        /// <summary>
        /// Replaces the base implementation with an empty body, so no background colour is applied
        /// here.
        /// </summary>
        protected override void SetBackgroundColor() {
        }

        /// <summary>
        /// Same flow as Cancel_Clicked, but it reports the Accept result.
        /// </summary>
        private void Accept_Clicked(object sender, string e) {
            if (Data is Request request) {
                if (layout.Parent?.DataContext is RequestDetailViewModel form) {
                    form.TestResult(request, Request.RequestTestResult.TestResult.Accept, e);
                }
            }
            acceptPopup.IsOpen = false;
        }
        /// <summary>
        /// Same lazy creation and 250 ms guard as the cancel button, with the success text and
        /// colour.
        /// </summary>
        private void AcceptButton_Clicked(object sender, EventArgs e) {
            if (acceptPopup == null) {
                acceptPopup = new TestResultPopup {
                    PlacementTarget = layout,
                    Width = layout.Width - 20,
                    HorizontalOffset = 10,
                };

                acceptPopup.Clicked += Accept_Clicked;
                acceptPopup.Button.Text = Language.Translate("test_success");
                acceptPopup.Button.BackgroundColor = PrilatixColors.NotificationBoxSuccess;
            }

            if (!acceptPopup.Disabled) {
                acceptPopup.IsOpen = true;
            }
        }
        /// <summary>
        /// Same flow as Cancel_Clicked, but it reports the Deny result.
        /// </summary>
        private void Deny_Clicked(object sender, string e) {
            if (Data is Request request) {
                if (layout.Parent?.DataContext is RequestDetailViewModel form) {
                    form.TestResult(request, Request.RequestTestResult.TestResult.Deny, e);
                }
            }
            denyPopup.IsOpen = false;
        }

        /// <summary>
        /// Same lazy creation and guard as the cancel button, with the failed text and error
        /// colour.
        /// </summary>
        private void DenyButton_Clicked(object sender, EventArgs e) {
            if (denyPopup == null) {
                denyPopup = new TestResultPopup {
                    PlacementTarget = layout,
                    Width = layout.Width - 20,
                    HorizontalOffset = 10,
                };

                denyPopup.Clicked += Deny_Clicked;
                denyPopup.Button.Text = Language.Translate("test_failed");
                denyPopup.Button.BackgroundColor = PrilatixColors.NotificationBoxError;
            }

            if (!denyPopup.Disabled) {
                denyPopup.IsOpen = true;
            }
        }


        #endregion

        /// <summary>
        /// A popup whose grid puts a styled border panel behind a layout that holds a required note
        /// label, a text area and one action button. The owning field sets the button's text and
        /// colour.
        /// </summary>
        public class TestResultPopup : Popup {
            #region defines
            protected Panel border;
            protected RoundedImageButton button;
            protected GridPanel gridPanel;
            protected DynamicLayout layout;
            protected Label lbl;
            protected TextArea note;
            private StackLayout textAreaBorder;
            #endregion

            #region variables
            public RoundedImageButton Button {
                get { return button; }
            }

            /// <summary>
            /// Raised with the note text, and only when the note is not empty.
            /// </summary>
            public EventHandler<string> Clicked { get; set; }
            /// <summary>
            /// True during the 250 ms after the popup closes. Owners check it before setting
            /// IsOpen.
            /// </summary>
            public bool Disabled { get; protected set; }

            #endregion

            #region Init
            /// <summary>
            /// InitLayout has to run first because it creates gridPanel, border and layout.
            /// Create() is called only after all rows have been added to the DynamicLayout.
            /// </summary>
            public TestResultPopup() {
                InitLayout();

                gridPanel.Panel1 = border;
                gridPanel.Panel2 = layout;
                layout.Create();

                Content = gridPanel;
                Height = 220;
            }

            public string ButtonTitle {
                get {
                    return button.Text;
                }
                set {
                    button.Text = value;
                }
            }

            public Color ButtonColor {
                get {
                    return button.BackgroundColor;
                }
                set {
                    button.BackgroundColor = value;
                }
            }

            public virtual void Clear() {
                note.Text = "";
            }

            /// <summary>
            /// Overrides must still create gridPanel, border, layout, note, lbl, button and
            /// textAreaBorder, because the constructor and the handlers use them.
            /// </summary>
            protected virtual void InitLayout() {
                gridPanel = new GridPanel();

                border = new Panel() {
                    Style = "DropDownPanel",
                    BackgroundColor = PrilatixColors.DefaultBackground,
                };
                border.Margin(2, 1, 2, 2);

                layout = new DynamicLayout();

                layout.Margin(2, 1, 2, 2);

                note = new TextArea {
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground,
                    BackgroundColor = Colors.Transparent,
                };
                note.SetPlainEditableStyle();

                // First section: it scales in both directions, so the bordered text area fills the
                // space the label leaves.
                layout.BeginVertical(new Padding(10, 10, 10, 5), xscale: true, yscale: true);
                layout.Add(lbl = new Label {
                    Font = FormHelper.PoppinsSemiBold,
                    TextColor = PrilatixColors.DefaultForeground,
                    Text = $"{Language.Translate("req_proposal_note_lbl")}*",
                }, true, false);

                layout.Add(textAreaBorder = new StackLayout() {
                    Style = "rounded",
                    BackgroundColor = PrilatixColors.FieldBackground,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items = {
                        new StackLayoutItem(note, true)
                    }
                }, true, true);

                layout.EndVertical();


                // The text and colour given here are defaults that the owning field replaces.
                button = new RoundedImageButton(RoundedButtonType.Right, false) {
                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("req_status_deny"),
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                };

                button.Clicked += Button_Clicked;
                // Second section: the space added before the button pushes it to the right edge.
                layout.BeginVertical(new Padding(10, 0, 10, 5), new Size(5, 0), xscale: true, yscale: false);
                layout.BeginHorizontal(true);
                layout.AddSpace(true, false);
                layout.Add(button, true, false);
                layout.EndHorizontal();
                layout.EndVertical();

            }

            /// <summary>
            /// An async void handler: when IsOpen turns false it sets Disabled for 250 ms and then
            /// clears it. Opening the popup does not change Disabled.
            /// </summary>
            protected async override void OnPropertyChanged([CallerMemberName] string propertyName = null) {
                base.OnPropertyChanged(propertyName);

                if (propertyName == nameof(IsOpen)) {
                    if (!IsOpen) {
                        Disabled = true;
                        await Task.Delay(250);
                        Disabled = false;
                    }
                }
            }
            #endregion

            /// <summary>
            /// An empty or null note does not raise Clicked. Instead the text area's border is
            /// drawn in the error colour.
            /// </summary>
            private void Button_Clicked(object sender, EventArgs e) {
                if (!string.IsNullOrEmpty(note.Text)) {
                    Clicked?.Invoke(this, note.Text);
                } else {
                    textAreaBorder.SetBorder(PrilatixColors.NotificationBoxError, 2, 4);
                }
            }
        }
    }

    internal static class CustomerTestResultFieldExtenions {
        /// <summary>
        /// Calls Init, then adds the row only if it is not already a child of this layout, so
        /// repeated calls do not add it twice. With newRow and rowEnd both false, several fields
        /// can share one row, but the caller must then close it. An int Tag above 1 makes the row
        /// 400 wide. A Tag of 1 or less, or no int Tag, makes it 300 wide. For example, Tag 2 gives
        /// 400 and Tag 1 gives 300.
        /// </summary>
        public static void Add(this CustomerTestResultField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0) {
            formField.Init();

            if (formField.Layout.Parent != layout) {

                if (newRow) {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                layout.Add(formField.Layout, false, false);

                if (layout.Tag is int tag) {
                    if (tag > 1) {
                        formField.Layout.Width = 400;
                    } else {
                        formField.Layout.Width = 300;
                    }
                } else {
                    formField.Layout.Width = 300;
                }

                // Pads the row with the requested number of empty columns before closing the
                // horizontal and vertical sections that newRow opened.
                if (rowEnd) {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }

    }
}
