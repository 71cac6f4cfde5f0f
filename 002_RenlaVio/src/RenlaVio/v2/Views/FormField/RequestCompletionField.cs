/*
 * Shows Accept and Deny buttons for a Request and collects a note, plus a rating on accept, before
 * raising NotificationManager.RequestCompletionInvoked. InitControls reuses the two buttons and
 * their StackLayout from Cache under Key or builds them, and then attaches click handlers and the
 * Visible and Enabled bindings. Each button creates its popup on the first click and reopens it
 * later. The popup's Clicked callback sets the field's Data as the Request when Data is a Request,
 * raises the notification and closes the popup. DenyPopup requires a note, and AcceptPopup
 * replaces its layout through the virtual InitLayout to add the rating choice.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using TextArea = Eto.Forms.TextArea;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Prilatix;
using System.Runtime.CompilerServices;
using Request = Prilatix.Request;

namespace RenlaVio.v2.Views.FormField
{
    public class RequestCompletionField : FieldBase
    {
        RoundedImageButton acceptButton;
        AcceptPopup acceptPopup;
        RoundedImageButton denyButton;
        DenyPopup denyPopup;
        StackLayout layout;
        public StackLayout Layout => layout;
        protected override Control FormControl => layout;

        protected override void InitControls()
        {
            // The cached array keeps the order acceptButton, denyButton, layout, the same order
            // the else branch stores.
            if (Cache != null && Cache.TryGetValue(Key, out var values))
            {
                acceptButton = values[0] as RoundedImageButton;
                denyButton = values[1] as RoundedImageButton;
                layout = values[2] as StackLayout;

                // Handlers and bindings from an earlier use are removed here because the lines
                // after this block attach them again on every call.
                acceptButton.RemoveClickedEvents();
                denyButton.RemoveClickedEvents();
                acceptButton?.Unbind();
                denyButton?.Unbind();
                layout?.Unbind();
                Controls = values;
            }
            else
            {
                acceptButton = new RoundedImageButton(RoundedButtonType.Button)
                {
                    TextColor = Eto.Drawing.Colors.White,
                    Padding = new Eto.Drawing.Padding(10, 4),
                    Cursor = Eto.Forms.Cursors.Pointer,
                    BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                    Text = Language.Translate("req_status_accept"),
                };

                denyButton = new RoundedImageButton(RoundedButtonType.Button)
                {
                    TextColor = Eto.Drawing.Colors.White,
                    Padding = new Eto.Drawing.Padding(10, 4),
                    Cursor = Eto.Forms.Cursors.Pointer,
                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("req_status_deny")
                };

                layout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Width = 400,
                    Padding = new Eto.Drawing.Padding(10, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Items =
                    {
                        new StackLayoutItem{ Control = acceptButton, Expand = true },
                        new StackLayoutItem{ Control = denyButton, Expand = true }
                    }

                }.Margin(0, 0, 0, 10);
                Controls = new Control[] { acceptButton, denyButton, layout };
            }
            acceptButton.Clicked += AcceptButton_Clicked;
            denyButton.Clicked += DenyButton_Clicked;
            // Popups outlive a reinitialisation, so existing ones are only emptied; ones not yet
            // created stay null until the first button click.
            acceptPopup?.Clear();
            denyPopup?.Clear();
            layout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            layout.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
        }

        /// <summary>
        /// The override is empty, so calls to SetBackgroundColor change nothing for this field.
        /// </summary>
        protected override void SetBackgroundColor()
        {
           
        }

        /// <summary>
        /// The popup fills Accept, Note and Rating in e; this handler adds the Request, and the
        /// popup closes even when Data is not a Request and nothing is raised.
        /// </summary>
        private void Accept_Clicked(object sender, RequestBasicManager.RequestCompletionArgs e)
        {
            if (Data is Request request)
            {
                e.Request = request;
                NotificationManager.RequestCompletionInvoked?.Invoke(this, e);
            }
            acceptPopup.IsOpen = false;
        }

        /// <summary>
        /// The popup is built once and kept. Its width is taken from layout.Width at that moment,
        /// so with a width of 400 it is 380 wide and shifted 10, leaving 10 on each side.
        /// </summary>
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            if (acceptPopup == null)
            {
                acceptPopup = new AcceptPopup
                {
                    PlacementTarget = layout,
                    Width = layout.Width - 20,
                    HorizontalOffset = 10
                };
                acceptPopup.Clicked += Accept_Clicked;
            }

            // For 250 ms after the popup closes, Disabled is true, so a click in that window does
            // not reopen it.
            if (!acceptPopup.Disabled)
            {
                acceptPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Mirrors Accept_Clicked; only the popup that raised the event differs, and e.Accept is
        /// false here.
        /// </summary>
        private void Deny_Clicked(object sender, RequestBasicManager.RequestCompletionArgs e)
        {
            if (Data is Request request)
            {
                e.Request = request;
                NotificationManager.RequestCompletionInvoked?.Invoke(this, e);
            }
            denyPopup.IsOpen = false;
        }

        private void DenyButton_Clicked(object sender, EventArgs e)
        {
            if (denyPopup == null)
            {
                denyPopup = new DenyPopup
                {
                    PlacementTarget = layout,
                    Width = layout.Width - 20,
                    HorizontalOffset = 10
                };
                denyPopup.Clicked += Deny_Clicked;
            }

            if (!denyPopup.Disabled)
            {
                denyPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Reuses DenyPopup's constructor and fields. Because the constructor calls the virtual
        /// InitLayout, this override must assign gridPanel, border, layout, note and button itself.
        /// </summary>
        public class AcceptPopup : DenyPopup
        {
            private RadioButtonList _radioButtonList;
            /// <summary>
            /// Resets the rating to "0", the no-rating entry, as well as the note.
            /// </summary>
            public override void Clear()
            {
                note.Text = "";
                _radioButtonList.SelectedKey = "0";
            }
            /// <summary>
            /// Unlike the base layout, the note box and the rating list sit side by side, and the
            /// button is placed before the spacer so it is left-aligned.
            /// </summary>
            protected override void InitLayout()
            {
                gridPanel = new GridPanel();
                border = new Panel
                {
                    Style = "DropDownPanel",
                    BackgroundColor = PrilatixColors.DefaultBackground
                }.Margin(2, 1, 2, 2);
                layout = new DynamicLayout();
                layout.Margin(2, 1, 2, 2);

                note = new TextArea
                {
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground,
                    BackgroundColor = Colors.Transparent
                };
                note.SetPlainEditableStyle();

                _radioButtonList = new RadioButtonList
                {
                    Orientation = Orientation.Vertical,
                    Spacing = new Size(2, 2)
                };
                // Keys "0" to "5" are passed on unchanged as the Rating string, and "0" stands for
                // no rating.
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_noRating"), "0");
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_rating_1"), "1");
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_rating_2"), "2");
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_rating_3"), "3");
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_rating_4"), "4");
                _radioButtonList.Items.Add(Language.Translate("prilatix_req_completion_rating_5"), "5");
                _radioButtonList.SelectedKey = "0";

                layout.BeginVertical(new Padding(10, 10, 10, 5), new Size(5, 0), xscale: true, yscale: true);
                layout.BeginHorizontal(true);
                layout.Add(lbl = new Label
                {
                    Font = FormHelper.PoppinsSemiBold,
                    TextColor = PrilatixColors.DefaultForeground,
                    Text = Language.Translate("req_proposal_note_lbl"),
                }, true, false);
                layout.AddSpace(true, false);
                layout.EndHorizontal();

                layout.BeginHorizontal(true);
                layout.Add(new StackLayout
                {
                    Style = "rounded",
                    BackgroundColor = PrilatixColors.FieldBackground,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem{Control = note, Expand = true}
                    }
                }, true, true);
                layout.Add(_radioButtonList, true, true);
                layout.EndHorizontal();

                layout.EndVertical();

                button = new RoundedImageButton(RoundedButtonType.Button)
                {
                    BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                    Text = Language.Translate("req_status_accept"),
                    TextColor = Eto.Drawing.Colors.White,
                    Padding = new Eto.Drawing.Padding(10, 4),
                    Cursor = Eto.Forms.Cursors.Pointer
                };
                button.Clicked += Button_Clicked;

                layout.BeginVertical(new Padding(10, 0, 10, 5), new Size(5, 0), xscale: true, yscale: false);
                layout.BeginHorizontal(true);
                layout.Add(button, true, false);
                layout.AddSpace(true, false);
                layout.EndHorizontal();
                layout.EndVertical();
            }

            /// <summary>
            /// Accept sends the note even when it is empty; there is no check as there is in the
            /// deny handler.
            /// </summary>
            private void Button_Clicked(object sender, EventArgs e)
            {
                Clicked?.Invoke(this, new RequestBasicManager.RequestCompletionArgs
                {
                    Accept = true,
                    Note = note.Text,
                    Rating = _radioButtonList.SelectedKey
                });
            }

        }
        /// <summary>
        /// Popup with a required note and a Deny button. Its Clicked property carries the result to
        /// the owning field, and Disabled gives a short lockout after closing.
        /// </summary>
        public class DenyPopup : Popup
        {
            public RoundedImageButton Button => button;
            protected Panel border;
            protected RoundedImageButton button;
            protected GridPanel gridPanel;
            protected DynamicLayout layout;
            protected Label lbl;
            protected TextArea note;
            private StackLayout textAreaBorder;

            /// <summary>
            /// Holds a single handler as a settable property rather than an event; assigning the
            /// property replaces the previous handler.
            /// </summary>
            public EventHandler<RequestBasicManager.RequestCompletionArgs> Clicked { get; set; }
            public bool Disabled { get; protected set; }

            /// <summary>
            /// InitLayout must run first because the following lines read gridPanel, border and
            /// layout; layout.Create() builds the DynamicLayout before it becomes Content.
            /// </summary>
            public DenyPopup()
            {

                InitLayout();
                gridPanel.Panel1 = border;
                gridPanel.Panel2 = layout;
                layout.Create();
                Content = gridPanel;
                Height = 220;
            }
            public virtual void Clear()
            {
                note.Text = "";
            }
            protected virtual void InitLayout()
            {
                gridPanel = new GridPanel();
                border = new Panel
                {
                    Style = "DropDownPanel",
                    BackgroundColor = PrilatixColors.DefaultBackground
                }.Margin(2, 1, 2, 2);
                layout = new DynamicLayout();
                layout.Margin(2, 1, 2, 2);

                note = new TextArea
                {
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground,
                    BackgroundColor = Colors.Transparent
                };
                note.SetPlainEditableStyle();
                // The label's trailing "*" marks the note as required, which Button_Clicked
                // enforces.
                layout.BeginVertical(new Padding(10, 10, 10, 5), xscale: true, yscale: true);
                layout.Add(lbl = new Label
                {
                    Font = FormHelper.PoppinsSemiBold,
                    TextColor = PrilatixColors.DefaultForeground,
                    Text = Language.Translate("req_proposal_note_lbl") + "*",
                }, true, false);
                layout.Add(textAreaBorder = new StackLayout
                {
                    Style = "rounded",
                    BackgroundColor = PrilatixColors.FieldBackground,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem{Control = note, Expand = true}
                    }
                }, true, true);
                layout.EndVertical();

                button = new RoundedImageButton(RoundedButtonType.Button)
                {
                    BackgroundColor = PrilatixColors.NotificationBoxError,
                    Text = Language.Translate("req_status_deny"),
                    TextColor = Eto.Drawing.Colors.White,
                    Padding = new Eto.Drawing.Padding(10, 4),
                    Cursor = Eto.Forms.Cursors.Pointer
                };
                button.Clicked += Button_Clicked;

                // The spacer is added before the button, which pushes the button to the right edge
                // of the row.
                layout.BeginVertical(new Padding(10, 0, 10, 5), new Size(5, 0), xscale: true, yscale: false);
                layout.BeginHorizontal(true);
                layout.AddSpace(true, false);
                layout.Add(button, true, false);

                layout.EndHorizontal();
                layout.EndVertical();
            }

            /// <summary>
            /// When IsOpen turns false, Disabled is set for 250 ms. Being async void, the method
            /// returns to the caller at the await and clears the flag later.
            /// </summary>
            protected async override void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                base.OnPropertyChanged(propertyName);
                if (propertyName == nameof(IsOpen) && !IsOpen)
                {
                    Disabled = true;
                    await System.Threading.Tasks.Task.Delay(250);
                    Disabled = false;
                }
            }

            private void Button_Clicked(object sender, EventArgs e)
            {
                // An empty note raises no event; instead the text area's border turns red with
                // width 2 and radius 4, and the popup stays open.
                if (!string.IsNullOrEmpty(note.Text))
                {
                    Clicked?.Invoke(this, new RequestBasicManager.RequestCompletionArgs
                    {
                        Accept = false,
                        Note = note.Text,
                        Rating = ""
                    });
                }
                else
                {
                    textAreaBorder.SetBorder(PrilatixColors.NotificationBoxError, 2, 4);
                }
            }
        }
    }

    static class RequestCompletionFieldExtenions
    {
        /// <summary>
        /// Follows the same row protocol as the MultiSelectField extension: Init(-1), skip if
        /// already parented, and paired Begin and End calls driven by newRow and rowEnd.
        /// </summary>
        public static void Add(this RequestCompletionField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(-1);

            if (formField.Layout.Parent != layout)
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                layout.Add(formField.Layout, false, false);

                // The width is fixed at 400 when the layout's Tag is an int greater than 1 and at
                // 300 otherwise, and ColSpan is not used. A popup created later takes its width
                // from this value.
                if (layout.Tag is int tag && tag > 1)
                {
                    formField.Layout.Width = 400;
                }
                else
                {
                    formField.Layout.Width = 300;
                }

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
