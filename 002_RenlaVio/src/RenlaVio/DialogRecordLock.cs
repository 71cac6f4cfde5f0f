/*
 * Asks the user how to take over a locked record and sends the request through the tray client's
 * web socket. The constructor stores the lock id, shows a message label and a text area for a
 * note, and adds two request buttons and a cancel button. Each request button runs Action1 or
 * Action2. Both serialize the note and lock id to JSON, pass it to a different web socket call,
 * and close the dialog.
 */
using System;
using Prilatix;
using Cdesk.GRPC;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using static RenlaVio.WebSocket.WebSocketJson;

namespace RenlaVio
{
    public class DialogRecordLock : Dialog
    {
        Label _message;
        TextArea _textArea;
        StackLayout _stackLayout;

        /// <summary>
        /// Identifier of the requested lock, sent as the _lock field with either request.
        /// </summary>
        protected int lockId;

        protected Label Message
        {
            // MESSAGE FOR USER/OWNER
            get
            {
                if (_message == null)
                {
                    _message = new Label
                    {
                        TextColor = ColorHelper.CdeskDark,
                        BackgroundColor = Brushes.Transparent.Color,
                        Text = Language.Translate("record_lock_message_for_user"),
                        TextAlignment = TextAlignment.Left
                    };
                }
                return _message;
            }
        }

        protected TextArea TextArea
        {
            // TEXT AREA FOR SENDING MESSAGE
            get
            {
                if (_textArea == null)
                {
                    _textArea = new TextArea
                    {
                        TextColor = ColorHelper.CdeskDark,
                        BackgroundColor = ColorHelper.White
                    };
                }
                return _textArea;
            }
        }

        private StackLayout StackLayout
        {
            // STACK LAYOUT (BASE)
            get
            {
                if (_stackLayout == null)
                {
                    // Listing Message and TextArea as items creates both controls when the layout
                    // is first built.
                    _stackLayout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        BackgroundColor = ColorHelper.White,
                        Padding = 20,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Items =
                        {
                            Message,
                            TextArea
                        }
                    };
                }
                return _stackLayout;
            }
        }

        protected virtual Action Action1
        {
            get
            {
                // The lambda reads TextArea.Text when it runs, so the note sent is whatever was
                // typed at click time. Because the property is virtual, a derived dialog can
                // replace what the first button does.
                return () =>
                {
                    // GET PARENT FORM, SEND INFO TO WEBSOCKET
                    PrilatixApplication.PrilatixInstance?.Form?.TrayClient?.WebSocketTakeLock(new RawData
                    {
                        Data = JsonConvert.SerializeObject(new TakeRecordLock
                        {
                            message = TextArea.Text,
                            _lock = lockId
                        })
                    });
                    // Close runs whether or not the null-conditional chain reached a tray client.
                    // With no application instance, form or client, nothing is sent and no error
                    // is shown.
                    this.Close();
                };
            }
            // 1.ACTION : REMOVE LOCK, SEND MESSAGE TO USER/OWNER
        }

        protected virtual Action Action2
        {
            get
            {
                // Sends the same payload as Action1; only the web socket call differs,
                // WebSocketTakeWithPerm instead of WebSocketTakeLock.
                return () =>
                {
                    // GET PARENT FORM, SEND INFO TO WEBSOCKET
                    PrilatixApplication.PrilatixInstance?.Form?.TrayClient?.WebSocketTakeWithPerm(new RawData
                    {
                        Data = JsonConvert.SerializeObject(new TakeRecordLock
                        {
                            message = TextArea.Text,
                            _lock = lockId
                        })
                    });
                    this.Close();
                };
            }
            // 2.ACTION : SEND MESSAGE TO USER/OWNER WITH PERMISSION TO REMOVE
        }

        public DialogRecordLock(int lockId)
        {
            // INIT
            this.lockId = lockId;
            Title = Language.Translate("record_take_lock");
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = false;

            // FORM VISUAL PROPS
            BackgroundColor = ColorHelper.White;
            Content = StackLayout;
            Resizable = false;
            // Keeps the dialog at least 400 by 100 even though it cannot be resized.
            MinimumSize = new Size(400, 100);

            PositiveButtons.Add(new Button((sender, e) =>
            {
                // The handlers read Action1 and Action2 through the virtual properties at click
                // time, so overrides in a derived class apply to these buttons.
                Action1();
            })
            {
                Style = "dialog",
                Text = Language.Translate("record_lock_take_without_approval"),
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.PrilatixCyan
            });

            PositiveButtons.Add(new Button((sender, e) =>
            {
                Action2();
            })
            {
                Style = "dialog",
                Text = Language.Translate("record_lock_take_with_approval"),
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.PrilatixCyan
            });

            NegativeButtons.Add(new Button((sender, e) =>
            {
                // ACTION : CLOSE
                Close();
            })
            {
                Style = "dialog",
                Text = Language.Translate("cdesk_default_cancel_lbl"),
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.WelvaVik_HintColor
            });

            // CHANGE APPEREANCE FOR MAC
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                // On Mac the buttons become filled with white text; this runs after all three
                // buttons are added, so each of them is restyled.
                foreach (var i in NegativeButtons)
                {
                    i.BackgroundColor = ColorHelper.WelvaVik_HintColor;
                    i.TextColor = ColorHelper.White;
                }

                foreach (var i in PositiveButtons)
                {
                    i.BackgroundColor = ColorHelper.PrilatixCyan;
                    i.TextColor = ColorHelper.White;
                }
            }
        }
    }
}
