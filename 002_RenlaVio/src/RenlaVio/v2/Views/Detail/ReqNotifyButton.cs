/*
 * Shows an icon whose background colour reflects a notification state held in SelectedValue. A
 * click opens a context menu with one check item per state, and choosing one sets SelectedValue.
 * That setter repaints through SetState and raises PropertyChanged, so a binding can follow the
 * value both ways.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Notification switch of a request: 0 allowed, 1 blocked, 2 blocked for good. A click opens
    /// a menu with the three states; the chosen one goes to SelectedValue.
    /// </summary>
    public class ReqNotifyButton : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// The index in this array is the state value. Each key is translated for both the menu
        /// item text and the tooltip.
        /// </summary>
        private static readonly string[] StateTexts = { "cdesk_allowed", "cdesk_blocked", "cdesk_perm_blocked" };

        private readonly ImageView imageView;
        private int _selectedValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public int SelectedValue
        {
            get => _selectedValue;
            set
            {
                // Only a real change repaints and notifies, so a binding that writes back the same
                // value does not loop.
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    SetState();
                    OnPropertyChanged();
                }
            }
        }

        public ReqNotifyButton(string iconRef)
        {
            imageView = new ImageView { Image = ResourcesManager.GetImage(iconRef) };
            Content = imageView;
            Padding = 4;
            Style = "rounded";
            // The setter only runs on a change and the field starts at 0, so the look for state 0
            // has to be applied here once.
            SetState();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A disabled control opens no menu.
            if (!Enabled)
            {
                return;
            }

            var menu = new ContextMenu();
            for (int i = 0; i < StateTexts.Length; i++)
            {
                // The C# for-loop variable is shared by all iterations. Without this copy, every
                // command would set SelectedValue to 3, the value i holds after the loop.
                var value = i;
                menu.Items.Add(new CheckMenuItem
                {
                    Text = Language.Translate(StateTexts[i]),
                    Checked = SelectedValue == value,
                    Command = new Eto.Forms.Command((s, a) => SelectedValue = value)
                });
            }
            // The point is in this control's coordinates, so the menu opens just below its bottom
            // edge.
            menu.Show(this, new PointF(0, Height));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Allowed shows the plain icon; any block paints the background in the warning or error
        /// colour.
        /// </summary>
        private void SetState()
        {
            // Values outside 0..2, such as -1 or 3, are painted and described as state 0, while
            // SelectedValue keeps the raw value.
            var state = SelectedValue < 0 || SelectedValue >= StateTexts.Length ? 0 : SelectedValue;
            ToolTip = Language.Translate(StateTexts[state]);
            switch (state)
            {
                case 1:
                    BackgroundColor = PrilatixColors.NotificationBoxWarning;
                    break;
                case 2:
                    BackgroundColor = PrilatixColors.NotificationBoxError;
                    break;
                default:
                    BackgroundColor = PrilatixColors.DefaultBorder;
                    break;
            }
        }
    }
}
