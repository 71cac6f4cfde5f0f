/*
 * Shows a row of accept and decline buttons for a claim on the Request held in Data, and reports
 * the choice to the RequestDetailViewModel found as the DataContext of the layout's parent. Accept
 * reports at once with an empty note. Decline opens a ClaimDenyPopup, created on first use, which
 * will not submit until a note is typed; it then reports the note and closes. InitControls either
 * reuses the three controls cached under Key or builds them, and in both cases hooks the click
 * handlers and binds visibility and enablement to the field. The extension Add places the layout
 * in a DynamicLayout row and sizes it by the layout's column count.
 */
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Drawing;
using Eto.Forms;
using TextArea = Eto.Forms.TextArea;
using Grpc.Core;
using System;


using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Views.FormField
{
    public class ClaimStatusField : FieldBase
    {
        private RoundedImageButton acceptButton;
        private RoundedImageButton denyButton;
        /// <summary>
        /// Created on the first decline click and reused for later clicks; InitControls clears its
        /// note whenever the field is set up again.
        /// </summary>
        private ClaimDenyPopup denyPopup;
        private IRequestService requestService;
        private StackLayout layout;

        public StackLayout Layout {
            get { return layout; }
        }

        protected override Control FormControl { get { return layout; } }

        public ClaimStatusField()
        {
            requestService = new RequestService();
        }

        protected override void InitControls()
        {
            // Cached controls come in the order accept button, deny button, layout, which is the
            // order written to Controls in the other branch, so these indexes must match that
            // array.
            if (Cache != null && Cache.TryGetValue(Key, out var controls))
            {
                acceptButton = controls[0] as RoundedImageButton;
                denyButton = controls[1] as RoundedImageButton;
                layout = controls[2] as StackLayout;
                // Handlers and bindings left by the field that used these controls before are
                // removed first, so that after the subscriptions below each click reaches only
                // this field.
                acceptButton.RemoveClickedEvents();
                denyButton.RemoveClickedEvents();
                acceptButton?.Unbind();
                denyButton?.Unbind();
                layout?.Unbind();
                Controls = controls;
            }
            else
            {
                acceptButton = new RoundedImageButton(2, false)
                {
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                    Height = 35,
                    BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                    Text = Language.Translate("claim_accept")
                };

                denyButton = new RoundedImageButton(2, false)
                {
                    TextColor = Colors.White,
                    Padding = new Padding(10, 4),
                    Cursor = Cursors.Pointer,
                    Height = 35,
                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("claim_decline")
                };


                layout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Width = 400,
                    Padding = new Padding(10, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,

                    Spacing = 10,
                    Items =
                    {
                        new StackLayoutItem{ Control = acceptButton, Expand = true},
                        new StackLayoutItem{ Control = denyButton, Expand = true},
                    }
                };

                layout.Margin(0, 0, 0, 10);

                Controls = new Control[] { acceptButton, denyButton, layout };
            }

            // These subscriptions run for both new and cached controls, which is why the cached
            // branch strips the old handlers first.
            acceptButton.Clicked += AcceptButton_Clicked;
            denyButton.Clicked += DenyButton_Clicked;

            // A popup kept from an earlier setup still holds the previous note; clearing it keeps
            // old text from being submitted for new data.
            denyPopup?.Clear();

            layout.Bind(c => c.Visible, this, m => m.Visible);
            layout.Bind(c => c.Enabled, this, m => m.Enabled);
        }

        protected override void SetBackgroundColor()
        {
        }

        /// <summary>
        /// Does nothing when Data is not a Request or when the layout's parent has no
        /// RequestDetailViewModel as its DataContext.
        /// </summary>
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            var obj = Data as Request;
            if (obj != null && Layout.Parent?.DataContext is RequestDetailViewModel vm)
                vm.ClaimResult(obj, Request.RequestClaimStatus.Result.Accept, "");
        }

        /// <summary>
        /// Raised by the popup with the non-empty note typed into it. The popup is closed even when
        /// no view model is found, so a submit never leaves it open.
        /// </summary>
        private void Deny_Clicked(object sender, string e)
        {
            var obj = Data as Request;
            if (obj != null && Layout.Parent?.DataContext is RequestDetailViewModel vm)
                vm.ClaimResult(obj, Request.RequestClaimStatus.Result.Deny, e);

            denyPopup.IsOpen = false;
        }

        private void DenyButton_Clicked(object sender, EventArgs e)
        {
            // Width is layout.Width minus 20 with an offset of 10, leaving 10 on each side; for
            // example, a 400-wide layout gives a 380-wide popup that starts 10 in.
            if (denyPopup == null)
            {
                denyPopup = new ClaimDenyPopup();
                denyPopup.PlacementTarget = layout;
                denyPopup.Width = layout.Width - 20;
                denyPopup.HorizontalOffset = 10;

                denyPopup.Clicked += Deny_Clicked;
                denyPopup.ButtonTitle = Language.Translate("claim_decline");
                denyPopup.ButtonColor = PrilatixColors.NotificationBoxError;
            }

            // Disabled stays true for 250 ms after the popup closes, so a click on the deny button
            // within that window leaves the popup shut instead of reopening it at once.
            if (!denyPopup.Disabled)
                denyPopup.IsOpen = true;
        }

        /// <summary>
        /// A popup with a required note box and a submit button; Clicked receives the note text.
        /// </summary>
        public class ClaimDenyPopup : Popup
        {
            protected Panel border;
            protected RoundedImageButton button;
            protected GridPanel gridPanel;
            protected DynamicLayout layout;
            protected Label lbl;
            protected TextArea note;
            private StackLayout textAreaBorder;

            public RoundedImageButton Button { get { return button; } }

            public EventHandler<string> Clicked { get; set; }

            public bool Disabled { get; protected set; }

            /// <summary>
            /// InitLayout must run first because it creates gridPanel, border and layout; Create is
            /// called only after the layout has been fully described.
            /// </summary>
            public ClaimDenyPopup()
            {
                InitLayout();

                gridPanel.Panel1 = border;
                gridPanel.Panel2 = layout;

                layout.Create();

                Content = gridPanel;
                Height = 220;
            }

            public string ButtonTitle
            {
                get { return button.Text; }
                set { button.Text = value; }
            }

            public Color ButtonColor
            {
                get { return button.BackgroundColor; }
                set { button.BackgroundColor = value; }
            }

            public virtual void Clear()
            {
                note.Text = "";
            }

            protected virtual void InitLayout()
            {
                gridPanel = new GridPanel();
                border = new Panel { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
                border.Margin(2, 1, 2, 2);
                layout = new DynamicLayout();
                layout.Margin(2, 1, 2, 2);
                note = new TextArea { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.DefaultForeground, BackgroundColor = Colors.Transparent }; ;
                note.SetPlainEditableStyle();
                // First block: the label, whose text ends in an asterisk, and the note box, both
                // scaled to fill the width; the note box also takes the spare height.
                layout.BeginVertical(new Padding(10, 10, 10, 5), xscale: true, yscale: true);
                layout.Add(lbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground, Text = Language.Translate("req_proposal_note_lbl") + "*" }, true, false);
                layout.Add(textAreaBorder = new StackLayout { Style = "rounded", BackgroundColor = PrilatixColors.FieldBackground, HorizontalContentAlignment = HorizontalAlignment.Stretch, Items = { new StackLayoutItem { Control = note, Expand = true } } }, true, true);
                layout.EndVertical();
                button = new RoundedImageButton(2, false)
                {
                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("claim_decline"),
                    TextColor = Colors.White,
                    Padding=new Padding(10,4),
                    Cursor = Cursors.Pointer
                };

                button.Clicked += Button_Clicked;

                // Second block: one horizontal row holding a space and then the button, not scaled
                // vertically, so it keeps its height under the note box.
                layout.BeginVertical(padding: new Padding(10, 0, 10, 5), spacing: new Size(5, 0), xscale: true, yscale: false);
                layout.BeginHorizontal(true);
                layout.AddSpace(true, false);
                layout.Add(button, true, false);
                layout.EndHorizontal();
                layout.EndVertical();
            }

            /// <summary>
            /// async void because it overrides a void method; the await lets the 250 ms pass
            /// without blocking the UI thread.
            /// </summary>
            protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                base.OnPropertyChanged(propertyName);
                //Delay closing for mouse open
                if ("IsOpen" == propertyName && !IsOpen)
                {
                    Disabled = true;
                    await Task.Delay(250);
                    Disabled = false;
                }
            }

            private void Button_Clicked(object sender, EventArgs e)
            {
                // An empty note never raises Clicked; instead the note box's border is set in the
                // error colour.
                if (!string.IsNullOrEmpty(note.Text))
                    Clicked?.Invoke(this, note.Text);
                else
                    textAreaBorder.SetBorder(PrilatixColors.NotificationBoxError, 2, 4);
            }
        }
    }

    static class ClaimStatusFieldFieldExtenions
    {
        /// <summary>
        /// Init(-1) runs on every call, but placement is skipped when the layout is already a child
        /// of this DynamicLayout, so calling Add twice does not place it twice.
        /// </summary>
        public static void Add(this ClaimStatusField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(-1);

            if (formField.Layout.Parent != layout)
            {
                // newRow opens a vertical block and a horizontal row, and rowEnd closes them. A
                // run of fields can therefore share one row by passing newRow only on the first
                // call and rowEnd only on the last.
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                layout.Add(formField.Layout, false, false);

                // A Tag holding an int above 1 marks a multi-column layout: Tag 2 gives a width of
                // 400, while Tag 1 or no int Tag gives 300.
                if (layout.Tag is int cols && cols > 1)
                    formField.Layout.Width = 400;
                else
                    formField.Layout.Width = 300;

                if (rowEnd)
                {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }
    }
}
