/*
 * A rounded, centred token that shows one InovaObject's value as word-wrapped text. The same value
 * is repeated as a tooltip, and the object's id is kept as Id.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;

namespace RenlaVio
{
    public class Token : StackLayout
    {
        Label label;
        int maxWidth;

        public Color? DisabledTextColor { set; get; }
        public Color? EnabledTextColor { set; get; }

        public int Id { get; private set; }

        /// <summary>
        /// Reads and writes the label's colour directly, so a later change to Enabled can overwrite
        /// it with EnabledTextColor or DisabledTextColor.
        /// </summary>
        public Color TextColor {
            get {
                return label.TextColor;
            }
            set {
                label.TextColor = value;
            }
        }
        public Label Label { get { return label; } }
        public Token(InovaObject item, int width = 120)
        {
            label = new Label() { Wrap = WrapMode.Word };
            label.Font = FormHelper.PoppinsRegular;

            maxWidth = width;
            Orientation = Orientation.Horizontal;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            Spacing = 5;
            Padding = 1;
            Style = "rounded";

            label.Text = item.value;
            label.ToolTip = item.value;
            Id = (int)item.id;

            Items.Add(label);

        }

        /// <summary>
        /// The optional colours are applied only when Enabled changes, never at construction. If
        /// the matching colour is null, the label keeps its current colour.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);

            if (EnabledTextColor.HasValue && Enabled)
            {
                label.TextColor = EnabledTextColor.Value;
            }

            if (DisabledTextColor.HasValue && !Enabled)
            {
                label.TextColor = DisabledTextColor.Value;
            }
        }

    }
}
