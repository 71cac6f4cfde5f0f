/*
 * Asks the user whether to hand a record lock to another user who has requested it. The
 * constructor fills the labels from the LockPermissionResponse. Approve and Deny each build a
 * LockConfirmation from the typed text, the lock id and a confirmed flag, send it as JSON through
 * the tray client, and close. The first time the dialog is shown, a background countdown updates
 * Lbl3 once a second for 15 seconds and then closes the dialog. Closing by any route sets
 * stopTimer, which ends the countdown before it can call Close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Cdesk.GRPC;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using static RenlaVio.WebSocket;

namespace RenlaVio
{
    public class DialogLockPermission : Dialog
    {
        private Label _lbl;
        private Label _lbl2;
        private Label _lbl3;
        private StackLayout _stackLayout;
        private TextArea _textArea;

        /// <summary>
        /// A new delegate is built on every get, and a button click calls it. It is virtual so
        /// subclasses can replace it. If the application instance, its form or its tray client is
        /// null, nothing is sent, but the dialog still closes.
        /// </summary>
        protected virtual Action Action1
        {
            get
            {
                return () =>
                {
                    // confirmed = true marks approval; the typed note and the stored lockId travel
                    // with it.
                    var confirmation = new WebSocketJson.LockConfirmation
                    {
                        message = TextArea.Text,
                        lockId = lockId,
                        confirmed = true
                    };

                    var raw = new RawData {Data = JsonConvert.SerializeObject(confirmation)};

                    PrilatixApplication.PrilatixInstance?.Form?.TrayClient?.WebSocketLockConfirm(raw);
                    Close();
                };
            }
        }

        protected virtual Action Action2
        {
            get
            {
                return () =>
                {
                    // Same payload as Action1, but with confirmed = false to mark the refusal.
                    var confirmation = new WebSocketJson.LockConfirmation
                    {
                        message = TextArea.Text,
                        lockId = lockId,
                        confirmed = false
                    };

                    var raw = new RawData { Data = JsonConvert.SerializeObject(confirmation) };
                    PrilatixApplication.PrilatixInstance?.Form?.TrayClient?.WebSocketLockConfirm(raw);
                    Close();
                };
            }
        }

        /// <summary>
        /// Each control is created on first access and cached in its backing field; StackLayout's
        /// initializer is what first touches all four.
        /// </summary>
        protected Label Lbl => _lbl ?? (_lbl = new Label
        {
            Font = FormHelper.SansProRegular,
            TextColor = ColorHelper.CdeskDark,
            Text = Language.Translate("record_lock_message_for_user"),
            TextAlignment = TextAlignment.Left,
            BackgroundColor = Brushes.Transparent.Color
        });

        /// <summary>
        /// The constructor overwrites this text with the requesting user's name and message.
        /// </summary>
        protected Label Lbl2 => _lbl2 ?? (_lbl2 = new Label
        {
            Font = FormHelper.SansProRegular,
            TextColor = ColorHelper.CdeskDark,
            Text = Language.Translate("lock_lock_permission_lbl"),
            TextAlignment = TextAlignment.Center,
            BackgroundColor = Brushes.Transparent.Color
        });

        /// <summary>
        /// Starts with msg alone; the countdown replaces it with msg followed by the remaining
        /// seconds and "s", for example msg + "15s".
        /// </summary>
        protected Label Lbl3 => _lbl3 ?? (_lbl3 = new Label
        {
            Font = FormHelper.SansProRegular,
            TextColor = ColorHelper.WelvaVik_HintColor,
            Text = msg,
            TextAlignment = TextAlignment.Center,
            BackgroundColor = Brushes.Transparent.Color
        });

        protected TextArea TextArea => _textArea ?? (_textArea = new TextArea
        {
            Font = FormHelper.SansProRegular,
            TextColor = ColorHelper.CdeskDark,
            BackgroundColor = ColorHelper.White
        });

        /// <summary>
        /// Top to bottom: the prompt, the note box, the requester line, and the countdown line.
        /// </summary>
        private StackLayout StackLayout => _stackLayout ?? (_stackLayout = new StackLayout
        {
            Orientation = Orientation.Vertical,
             BackgroundColor = ColorHelper.White,
            Padding = new Padding(20),
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = {Lbl, TextArea, Lbl2, Lbl3}
        });

        /// <summary>
        /// Field initializers run before the constructor body, so msg is already set when Lbl3 is
        /// first built.
        /// </summary>
        private string msg = Language.Translate("lock_auto_allow");

        public DialogLockPermission(WebSocket.LockPermissionResponse lo)
        {
            // Kept so both confirmation payloads refer to the lock that was requested.
            lockId = lo.args.id;
            var text = Language.Translate("lock_lock_permission_lbl") + " " + lo.args.userName;

            // The message is added in parentheses only when it is non-empty, giving "<label>
            // <userName> (<message>)"; otherwise the line is just "<label> <userName>".
            if (!string.IsNullOrEmpty(lo.args.message))
                text = text + " (" + lo.args.message + ")";

            Lbl2.Text = text;


            Title = Language.Translate("record_take_lock");
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = false;

            BackgroundColor = ColorHelper.White;
            Content = StackLayout;
            Resizable = false;
            MinimumSize = new Size(400, 100);

            // Both Approve and Deny go into PositiveButtons. Each delegate reads Action1 or
            // Action2 at click time, so an override in a subclass takes effect.
            PositiveButtons.Add(new Button(delegate { Action1.Invoke(); })
            {
                Text = Language.Translate("prilatix_action_approve"),
                Style = "dialog",
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.PrilatixCyan
            });

            PositiveButtons.Add(new Button(delegate { Action2.Invoke(); })
            {
                Text = Language.Translate("prilatix_action_deny"),
                Style = "dialog",
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.PrilatixCyan
            });

            // On Windows only, the buttons get a filled background with white text instead of the
            // cyan text set above.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                foreach (var button in NegativeButtons)
                {
                    button.BackgroundColor = ColorHelper.WelvaVik_HintColor;
                    button.TextColor = ColorHelper.White;
                }

                foreach (var button in PositiveButtons)
                {
                    button.BackgroundColor = ColorHelper.PrilatixCyan;
                    button.TextColor = ColorHelper.White;
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Set before the base handler so the countdown loop stops at its next check and skips
            // its own Close.
            stopTimer = true;
            base.OnClosing(e);
        }


        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);


            // The repeating flag limits the dialog to one countdown even if OnShown fires more
            // than once.
            if (!repeating)
            {
                repeating = true;
                Repeater();
            }

        }

        private void Repeater()
        {
            Task.Factory.StartNew(() =>
            {
                // The loop runs for the values 15 down to 1, so the label shows 15s … 1s over
                // about 15 seconds. Application.Invoke runs synchronously on the UI thread, so
                // each update shows the current value of timer.
                int timer = 15;
                while (!stopTimer && timer > 0)
                {
                    Application.Instance.Invoke(() =>
                                                {
                                                    Lbl3.Text = msg + timer + "s";

                                                });

                    Thread.Sleep(1000);

                    timer--;
                }

                // stopTimer is true if a button or any other close happened during the countdown;
                // in that case the dialog is already closing.
                if (stopTimer)
                {
                    return;
                }

                // The countdown ran out, so the dialog closes without sending a confirmation from
                // this class.
                Application.Instance.Invoke(() =>
                                            {
                                                Close();
                                            });



            });

        }

        private int lockId;
        private bool repeating = false;
        private bool stopTimer = false;
    }
}
