/*
 * A custom Eto control whose Show, Hide and IsShowing behavior comes from a platform handler
 * registered for IPopupMessage. It builds two panels for the handler to host. One is an orange
 * trigger panel: releasing the mouse over it calls Show. The other is a rounded orange message
 * panel holding a white, word-wrapping label. Both panels are created on first use and attached
 * for native use at that moment.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio {
    [Handler(typeof(IPopupMessage))]
    public class PopupMessage : Control {
        private Panel _controlLayout;
        private Label _label;
        private Panel _messageLayout;

        public Panel ControlLayout {
            get {
                if(_controlLayout == null) {
                    _controlLayout = new Panel() {
                        Width = 100,
                        BackgroundColor = ColorHelper.CdeskOrange
                    };
                    _controlLayout.MouseUp += (sender, e) => { Show(); };
                    _controlLayout.AttachNative();
                }
                return _controlLayout;
            }
        }

        public Panel MessageLayout{
            get {
                if (_messageLayout == null) {
                    _messageLayout = new Panel() {
                        Padding = new Padding(3, 0, 3, 0),
                        BackgroundColor = ColorHelper.CdeskOrange,
                        Style = "rounded",
                        Content = Label
                    };
                    _messageLayout.AttachNative();
                }
                return _messageLayout;
            }
        }

        /// <summary>
        /// Hides the base Handler with the typed interface so that Show and Hide can call it
        /// directly.
        /// </summary>
        private new IPopupMessage Handler {
            get { return (IPopupMessage)base.Handler; }
        }

        /// <summary>
        /// White, word-wrapped text on a transparent background, so the orange of MessageLayout
        /// shows behind it.
        /// </summary>
        private Label Label {
            get {
                if (_label == null) {
                    _label = new Label() {
                        Font = FormHelper.SansProRegular,
                        TextColor = ColorHelper.White,
                        BackgroundColor = Colors.Transparent,
                        Text = "Test",
                        Style = "rounded",
                        Wrap = WrapMode.Word,
                    };
                }
                return _label;
            }
        }

        public void Hide() {
            Handler.Hide();
        }

        public void Show() {
            Handler.Show();
        }

        /// <summary>
        /// Implemented by each platform's handler, which exposes the panels it hosts and whether
        /// the popup is showing.
        /// </summary>
        public interface IPopupMessage : Eto.Forms.Control.IHandler, Eto.Widget.IHandler {
            Control ControlLayout { get; }
            bool IsShowing { get; }
            Eto.Forms.Control MessageLayout { get; }

            void Hide();

            void Show();
        }
    }
}
