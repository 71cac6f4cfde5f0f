/*
 * Holds the PIN and colour state shared by the send dialogs and checks a typed PIN before a
 * message goes out. ValidatePin first runs the local format check in CheckPinFormat. When a PIN
 * was typed, or the global setting demands one, it posts the PIN to "api/user/pin" on a background
 * thread and reports the outcome in a PinOut. IsPinLoading is raised while this runs so bound
 * controls can show progress. Each bindable setter raises its change notification only when the
 * value really changes.
 */
using Prilatix;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    /// <summary>
    /// SendMessageViewModel is base class for tabs that contains message recipients selection: Task, Discussion, Wall
    /// </summary>
    public class SendMessageViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts as the accent colour until a caller sets another one.
        /// </summary>
        private Eto.Drawing.Color _discussionColor = PrilatixColors.AccentColor;
        private bool _isPinLoading;
        private bool _isPinShowing;
        private string _pin;

        /// <summary>
        /// For displaying loading state while validating pin
        /// </summary>
        public bool IsPinLoading
        {
            get => _isPinLoading;
            set
            {
                if (_isPinLoading != value)
                {
                    _isPinLoading = value;
                    OnPropertyChanged("IsPinLoading");
                }
            }
        }

        /// <summary>
        /// For displaying or hiding pin controls
        /// </summary>
        public bool IsPinShowing
        {
            get => _isPinShowing;
            set
            {
                if (_isPinShowing != value)
                {
                    _isPinShowing = value;
                    OnPropertyChanged("IsPinShowing");
                }
            }
        }

        /// <summary>
        /// Discussion's color that we want to sent
        /// </summary>
        public Eto.Drawing.Color MessageColor
        {
            get => _discussionColor;
            set
            {
                if (_discussionColor != value)
                {
                    _discussionColor = value;
                    OnPropertyChanged("MessageColor");
                }
            }
        }

        /// <summary>
        /// Currently typed pin for sending message
        /// </summary>
        public string Pin
        {
            get => _pin;
            set
            {
                if (_pin != value)
                {
                    _pin = value;
                    OnPropertyChanged("Pin");
                }
            }
        }

        /// <summary>
        /// Validate for pin entered
        /// </summary>
        /// <returns></returns>
        public async Task<PinOut> ValidatePin()
        {
            IsPinLoading = true;

            //integer pin - 0 not required, 1 optional, 2 pin required
            int pinRequired = 0;
            // Any exception while reading the nested setting falls back to 0, which treats the PIN
            // as not required.
            try
            {
                pinRequired = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
            }
            catch
            {
                pinRequired = 0;
            }

            PinOut result = new PinOut();
            var resp = CheckPinFormat();
            result.Success = resp.success;
            result.Message = resp.message;

            // On a format failure it waits 200 ms, then clears the loading state and returns the
            // format message.
            if (!result.Success)
            {
                await Task.Delay(200);
                IsPinLoading = false;
                return result;
            }

            // With an empty PIN and setting 0 or 1 no server call is made, and the format result,
            // Success with an empty message, is returned.
            if (pinRequired < 2 && string.IsNullOrEmpty(Pin))
            {
                IsPinLoading = false;
                return result;
            }

            // Runs the blocking post off the calling thread; the lambda fills result in place, so
            // its return statements only end the lambda.
            await Task.Run(() =>
            {
                ApiPortal.ApiResponse<bool> res = ApiPortal.PostObject<bool>("api/user/pin", new PinIn() { pin = Pin });

                string error = "";
                // The error text decides the outcome. A non-empty message from the response means
                // failure, and so does the translated unknown-error text used when the response or
                // its Msg is null; only an empty GetErr result counts as success.
                if (res != null && res.Msg != null)
                {
                    error = res.Msg.GetErr();
                }
                else
                {
                    error = Language.Translate("default_unknown_error");
                }

                result.Message = error;

                if (!string.IsNullOrEmpty(error))
                {
                    result.Success = false;
                    return;
                }

                result.Success = true;
                return;
            });

            IsPinLoading = false;
            return result;
        }

        /// <summary>
        /// Returns false with the required-field message when the PIN is empty and setting 2
        /// demands it, and false with the wrong-format message for fewer than three characters;
        /// otherwise true with an empty message. For example "12" fails, "123" passes, and an empty
        /// PIN passes when the setting is 0 or 1.
        /// </summary>
        private (bool success, string message) CheckPinFormat()
        {
            int pinRequired = 0;
            try
            {
                pinRequired = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
            }
            catch
            {
                pinRequired = 0;
            }

            if (string.IsNullOrEmpty(Pin))
            {
                if (pinRequired == 2)
                    return (false, $"{Language.Translate("cdesk_fill_required_fields_lbl")}:  PIN");
                else
                    return (true, "");
            }

            if (Pin.Length < 3)
            {
                return (false, Language.Translate("cdesk_discussion_wrong_pin_format"));
            }

            return (true, "");
        }

        /// <summary>
        /// Request body that ValidatePin posts to the PIN endpoint.
        /// </summary>
        public class PinIn
        {
            public string pin { get; set; }
        }

        /// <summary>
        /// Result of ValidatePin: whether the PIN was accepted, plus the message to show, which is
        /// empty when nothing failed.
        /// </summary>
        public class PinOut
        {
            public string Message { get; set; }
            public bool Success { get; set; }
        }
    }
}
