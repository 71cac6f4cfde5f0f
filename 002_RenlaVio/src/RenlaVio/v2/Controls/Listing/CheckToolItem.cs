/*
 * Puts a check box and a wrapping label in one horizontal row. A change of the box, and a click on
 * the label that toggles the box, both end in CheckBox_CheckedChanged, which passes the new state
 * to Command when CanExecute allows it.
 */
using System;
using System.Windows.Input;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Check box entry of the tool panel. Checking or unchecking it runs Command with the new
    /// state (a bool).
    /// </summary>
    public class CheckToolItem : Panel
    {
        private readonly CheckBox checkBox;
        private readonly Label label;

        public CheckToolItem()
        {
            checkBox = new CheckBox();
            label = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                VerticalAlignment = VerticalAlignment.Center,
                Wrap = WrapMode.Word
            };
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(10, 5),
                Spacing = 10,
                Items = { checkBox, new StackLayoutItem(label, true) }
            };
            label.MouseUp += Label_MouseUp;
            // The handlers are attached in the constructor rather than on load, so they stay
            // attached for the item's whole life.
            checkBox.CheckedChanged += CheckBox_CheckedChanged;
        }

        public CheckBox CheckBox => checkBox;

        public Label Label => label;

        public ICommand Command { get; set; }

        /// <summary>
        /// A disabled entry is not shown.
        /// </summary>
        public bool Disabled
        {
            get => !Visible;
            set => Visible = !value;
        }

        private void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // CheckBox.Checked is a nullable bool, so an indeterminate (null) state reaches the
            // command as false.
            var value = checkBox.Checked == true;
            if (Command != null && Command.CanExecute(value))
            {
                Command.Execute(value);
            }
        }

        private void Label_MouseUp(object sender, MouseEventArgs e)
        {
            if (Enabled)
            {
                // Null counts as unchecked here, so clicking the label of a null box makes it
                // true; the new state then reaches Command through CheckedChanged.
                checkBox.Checked = checkBox.Checked != true;
            }
        }
    }
}
