/*
 * Registers named Eto styles for CdeskButtonHandler. Each lambda shapes two WPF parts: the
 * handler's Border, which gets corner radius, padding and border brush, and the inner Control,
 * which gets content alignment and, for some names, a Material Design style from the application
 * resources. Several names share identical settings. "rounded", "leftImage" and "mainList" read
 * the widget's Tag as a corner radius and fall back to a default when the Tag converts to zero or
 * cannot be converted. Init has to run before buttons with these style names are styled.
 */
using Eto.Wpf.Forms.Controls;
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public static class CdeskButtonHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<CdeskButtonHandler>("login",
                h =>
                {
                    // Pairs the Material Design secondary dark button with a 5 corner radius and
                    // wide 15 horizontal padding on the border.
                    h.Border.CornerRadius = new CornerRadius(5);
                    h.Control.Style = Application.Current.Resources["MaterialDesignRaisedSecondaryDarkButton"] as System.Windows.Style;
                    h.Border.Padding = new Thickness(15, 5, 15, 5);                    
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("notification",
                h =>
                {
                    // No padding, with both the control and its content centred, so the
                    // notification content sits in the middle of the rounded border.
                    h.Border.CornerRadius = new CornerRadius(8);
                    h.Border.Padding = new Thickness(0);
                    h.Control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                    h.Control.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                }
            );

            Eto.Style.Add<CdeskButtonHandler>("overlay",
                h =>
                {
                    // Stretching lets overlay content fill the whole button instead of being sized
                    // to fit.
                    h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;

                }
            );
            // "tabIcon", "unified", "dark" and "orange" all give the same 8 radius and 2/4
            // padding.
            Eto.Style.Add<CdeskButtonHandler>("tabIcon",
                h =>
                {
                    h.Border.CornerRadius = new CornerRadius(8);
                    h.Border.Padding = new Thickness(2, 4, 2, 4);
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("unified",
                h =>
                {
                    h.Border.CornerRadius = new CornerRadius(8);
                    h.Border.Padding = new Thickness(2, 4, 2, 4);
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("dark",
                h =>
                {
                    h.Border.CornerRadius = new CornerRadius(8);
                    h.Border.Padding = new Thickness(2, 4, 2, 4);
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("orange",
                h =>
                {
                    h.Border.CornerRadius = new CornerRadius(8);
                    h.Border.Padding = new Thickness(2, 4, 2, 4);
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("dialog",
                h =>
                {
                    h.Border.CornerRadius = new CornerRadius(6);
                    h.Border.Padding = new Thickness(2, 4, 2, 4);
                }
            );
            //모서리 라운드 추가
            Eto.Style.Add<CdeskButtonHandler>("rounded",
                h =>
                {
                    h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                    // The Tag sets the radius. Null converts to 0 and keeps the default 2, and "6"
                    // gives 6. A double such as 6.6 rounds to 7. Non-numeric text, an out-of-range
                    // number or an object that cannot be converted throws inside the try, so
                    // radius stays 2.
                    int radius = 2;
                    try
                    {
                        radius = Convert.ToInt32(h.Widget.Tag);
                        if (radius == 0)
                        {
                            radius = 2;
                        }
                    }
                    catch
                    {

                    }
                    h.Border.CornerRadius = new CornerRadius(radius);
                }
            );
            //모서리 라운드 추가 왼쪽 이미지 추가
            Eto.Style.Add<CdeskButtonHandler>("leftImage",
                h =>
                {
                    // Same Tag-to-radius rule as "rounded", with 2 as the fallback.
                    int radius = 2;
                    try
                    {
                        radius = Convert.ToInt32(h.Widget.Tag);
                        if (radius == 0)
                        {
                            radius = 2;
                        }
                    }
                    catch
                    {

                    }
                    h.Border.CornerRadius = new CornerRadius(radius);
                    // When SwcImage is null the margin step is skipped; otherwise the image sits
                    // 10 in from the left edge.
                    if (h.SwcImage != null)
                    {
                        h.SwcImage.Margin = new Thickness(10, 0, 0, 0);
                    }

                    h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                }
            );
            //테두리 추가
            Eto.Style.Add<CdeskButtonHandler>("grayBorder",
                h =>
                {
                    // Only the border brush and thickness are set, leaving radius and padding to
                    // whatever other style the button has.
                    h.Border.BorderBrush = Brushes.LightGray;
                    h.Border.BorderThickness = new Thickness(1);
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("mainList",
                h =>
                {
                    // Same Tag parsing as "rounded", but zero or an unconvertible Tag falls back
                    // to a radius of 3.
                    int radius = 3;
                    try
                    {
                        radius = Convert.ToInt32(h.Widget.Tag);
                        if (radius == 0)
                        {
                            radius = 3;
                        }
                    }
                    catch
                    {

                    }
                    h.Border.CornerRadius = new CornerRadius(radius);
                    h.Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    h.Control.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                }
            );
            Eto.Style.Add<CdeskButtonHandler>("MaterialDesignRaisedDarkButton",
                h =>
                {
                    // Padding, margin and radius go on the Border, separately from the Material
                    // Design style applied to the inner control.
                    h.Border.Padding = new Thickness(5);
                    h.Border.Margin = new Thickness(0);
                    h.Border.CornerRadius = new CornerRadius(4);
                    h.Control.Style = Application.Current.Resources["MaterialDesignRaisedDarkButton"] as System.Windows.Style;
                }
            );
        }
    }
}
