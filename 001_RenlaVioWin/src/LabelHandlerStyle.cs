/*
 * Registers named Eto styles that adjust the WPF controls behind Eto labels, for both the stock
 * label handler and the custom grid label handler. Init must run before widgets carrying these
 * style names are created or restyled, because Eto runs each registered callback when a widget of
 * the matching handler type has that style name. Most text styles reach into the label's
 * AccessText content to set wrapping, trimming, margins and height caps. The four cell styles
 * behave as two states: selecting a cell grows its MaxHeight to 100 through an animation, and
 * unselecting shrinks it back to the row's default height.
 */
namespace RenlaVio.Win
{
    public static class LabelHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("SyncListRowTitle", h =>
            {
                // The WPF label's content is changed only when it is an AccessText; any other
                // content makes the callback do nothing, and the styles below repeat this guard.
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    // Wrap may break a long word in the middle when needed; the ellipsis appears
                    // only once the text runs out of room.
                    content.TextWrapping = System.Windows.TextWrapping.Wrap;
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("ItemListRow1Title", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    // Unlike Wrap, WrapWithOverflow lets a single word that is too wide overflow
                    // instead of splitting it. The cap of 100 keeps long titles from making the
                    // row tall, and trimming marks where the text was cut.
                    content.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    content.MaxHeight = 100;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("ItemListRow1Detail", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    content.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    // Top alignment keeps detail text starting at the top of its slot, and its cap
                    // of 150 is higher than the row title's 100.
                    content.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    content.MaxHeight = 150;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("singleLine", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    // NoWrap keeps all the text on one line, so CharacterEllipsis trims at the
                    // right edge whenever the label is narrower than its text.
                    content.TextWrapping = System.Windows.TextWrapping.NoWrap;
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("body", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    content.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                    // Thickness takes left, top, right and bottom, which gives 10 units on three
                    // sides and 2 on the right.
                    content.Margin = new System.Windows.Thickness(10, 10, 2, 10);
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("RoundedImageButton", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    content.TextWrapping = System.Windows.TextWrapping.Wrap;
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    content.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("token", h =>
            {
                // Only a bottom border 1 unit thick is set, so the label appears underlined in
                // orange; its content is left unchanged.
                h.Control.BorderBrush = System.Windows.Media.Brushes.Orange;
                h.Control.BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("verticalCenter", h =>
            {
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("detailTitle", h =>
            {
                h.Control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                // A cap of 45 leaves room for two lines of 20 units once the line height is fixed
                // with BlockLineHeight, and CharacterEllipsis trims whatever does not fit.
                h.Control.MaxHeight = 45;

                (h.Control.Content as System.Windows.Controls.AccessText).TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                (h.Control.Content as System.Windows.Controls.AccessText).LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
                (h.Control.Content as System.Windows.Controls.AccessText).LineHeight = 20;
            });
            //PlainEditableSingleLine
            Eto.Style.Add<Controls.GridLabelHandler>("plainEditableSingleLine", h =>
            {
                h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                // Capping at DefaultHeight makes an unselected cell start at its row height, which
                // is the value the cellUnselected styles compare against before they animate.
                h.Control.MaxHeight = h.Widget.DefaultHeight;
            });
            Eto.Style.Add<Controls.GridLabelHandler>("cellSelected", h =>
            {
                // The default row height is read first and decides which branch below runs.
                var rowHeight = h.Widget.DefaultHeight;
                h.Widget.Font = RenlaVio.PrilatixApplication.IsV2 ? FormHelper.PoppinsBold : FormHelper.SansProBold;
                h.Widget.TextColor = Eto.Drawing.Colors.White;
                h.Widget.SingleLine = false;

                // Rows taller than 90 get their own height as a fixed cap with no animation; for
                // example, a row of 120 gets MaxHeight 120 at once.
                if (rowHeight > 90)
                {
                    h.Control.MaxHeight = rowHeight;
                }
                else
                {
                    // A Height of -1 lets Eto size the cell automatically, so the growing
                    // MaxHeight limits it instead of a fixed height. MaxHeight then animates over
                    // 500 ms from the row height to 100, for example from 30 to 100, and HoldEnd
                    // keeps 100 in force after the animation ends.
                    h.Widget.Height = -1;
                    var buttonAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = rowHeight,
                        To = 100,
                        Duration = System.TimeSpan.FromMilliseconds(500),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                    };
                    h.Control.BeginAnimation(System.Windows.FrameworkElement.MaxHeightProperty, buttonAnimation);
                }
            });
            Eto.Style.Add<Controls.GridLabelHandler>("cellSelectedEdited", h =>
            {
                h.Widget.Font = RenlaVio.PrilatixApplication.IsV2 ? FormHelper.PoppinsBold : FormHelper.SansProBold;
                // This grows the cell the same way as cellSelected; only the MediumBlue text
                // colour is different, and it marks a selected cell as edited.
                h.Widget.TextColor = Eto.Drawing.Colors.MediumBlue;
                h.Widget.SingleLine = false;
                var rowHeight = h.Widget.DefaultHeight;

                if (rowHeight > 90)
                {
                    h.Control.MaxHeight = rowHeight;
                }
                else
                {
                    h.Widget.Height = -1;
                    var buttonAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = rowHeight,
                        To = 100,
                        Duration = System.TimeSpan.FromMilliseconds(500),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                    };
                    h.Control.BeginAnimation(System.Windows.FrameworkElement.MaxHeightProperty, buttonAnimation);
                }
            });
            Eto.Style.Add<Controls.GridLabelHandler>("cellUnselected", h =>
            {
                h.Widget.Font = RenlaVio.PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
                h.Widget.TextColor = ColorHelper.CdeskDark;
                var rowHeight = h.Widget.DefaultHeight;
                // Only a 30-unit row returns to single-line text; taller rows keep wrapping.
                h.Widget.SingleLine = rowHeight == 30;
                // MaxHeight here reads the effective value, which includes a held animation. A
                // cell whose cap already equals its row height, as plainEditableSingleLine sets
                // it, returns here without animating, so only a cell left at 100 by a selection
                // animation is shrunk.
                if (rowHeight == h.Control.MaxHeight)
                {
                    return;
                }

                if (rowHeight > 90)
                {
                    h.Control.MaxHeight = rowHeight;
                }
                else
                {
                    // A start value of 100 matches the end value of the selection animation, so a
                    // 30-unit row shrinks from 100 to 30 over 500 ms and holds there. Height is
                    // not reset here, so it stays as cellSelected left it.
                    var buttonAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 100,
                        To = rowHeight,
                        Duration = System.TimeSpan.FromMilliseconds(500),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                    };
                    h.Control.BeginAnimation(System.Windows.FrameworkElement.MaxHeightProperty, buttonAnimation);
                }
            });
            Eto.Style.Add<Controls.GridLabelHandler>("cellUnselectedEdited", h =>
            {
                var rowHeight = h.Widget.DefaultHeight;
                h.Widget.Font = RenlaVio.PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
                // MediumBlue keeps an edited cell marked after it loses selection; the height
                // handling is the same as in cellUnselected.
                h.Widget.TextColor = Eto.Drawing.Colors.MediumBlue;
                h.Widget.SingleLine = rowHeight == 30;
                if (rowHeight == h.Control.MaxHeight)
                {
                    return;
                }
                if (rowHeight > 90)
                {
                    h.Control.MaxHeight = rowHeight;
                }
                else
                {
                    var buttonAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 100,
                        To = rowHeight,
                        Duration = System.TimeSpan.FromMilliseconds(500),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
                    };
                    h.Control.BeginAnimation(System.Windows.FrameworkElement.MaxHeightProperty, buttonAnimation);
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("FormFieldTitle", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    content.TextWrapping = System.Windows.TextWrapping.Wrap;
                    // The margin of 10 units on the left and 3 on top sets the title in from the
                    // field's edge.
                    content.Margin = new System.Windows.Thickness(10, 3,0, 0);
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
            });
            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("HtmlEditBox", h =>
            {
                var content = h.Control.Content as System.Windows.Controls.AccessText;
                if (content != null)
                {
                    // This uses the same margin as FormFieldTitle but with WrapWithOverflow, so a
                    // long unbroken word overflows instead of being split.
                    content.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                    content.Margin = new System.Windows.Thickness(10, 3, 0, 0);
                    content.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
            });

            Eto.Style.Add<Eto.Wpf.Forms.Controls.LabelHandler>("FadeInLabel", h =>
            {
                // The whole WPF Style is taken from the application's resource dictionary; a
                // missing key gives null, which leaves the label without a custom Style.
                h.Control.Style = System.Windows.Application.Current.Resources["FadeInLabel"] as System.Windows.Style;
            });
        }
    }
}
