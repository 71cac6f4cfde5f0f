/*
 * Builds an application theme by taking the resources of the ControlzEx "Dark.Orange" theme and
 * recoloring entries in place. Certain dark grays are swapped for other colors, radio button
 * entries are copied from "Light.Orange", and checkbox foregrounds are set to black. A few fixed
 * keys are then set, and the edited dark dictionary is returned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public static class ThemeManagerHelper
    {
        public static ResourceDictionary CreateAppTheme()
        {
            var darkTheme = ControlzEx.Theming.ThemeManager
                .Current.GetTheme("Dark.Orange").Resources;
            var lightTheme = ControlzEx.Theming.ThemeManager
                .Current.GetTheme("Light.Orange").Resources;

            String output = "";
            var overrides = new ResourceDictionary();
            var checkboxforeground_override = new List<String>();
            // Keys are copied into an array first, so the loop walks a fixed snapshot while
            // entries are replaced.
            var keys = new object[darkTheme.Keys.Count];
            darkTheme.Keys.CopyTo(keys, 0);
            foreach (var k in keys)
            {
                output += k.ToString() + ": " + darkTheme[k] + "\r";
                // Brushes print as "#AARRGGBB", so this matches on the colour value. The
                // replacement prints as "#FF3A3A3A", so it cannot also match the next test.
                if (darkTheme[k].ToString().Equals("#FF252525"))
                {
                    darkTheme[k] = GetSolidColorBrush(Color.FromArgb(255, 58, 58, 58));
                }
                if (darkTheme[k].ToString().Equals("#FF454545"))
                {
                    darkTheme[k] = GetSolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                }
                // This runs after the colour swaps, so a radio key ends up with the light value
                // even if it was recoloured above.
                if (k.ToString().ToLower().Contains("radio"))
                {
                    darkTheme[k] = lightTheme[k];
                }

                if (k.ToString().ToLower().Contains("checkbox") && k.ToString().ToLower().Contains("foreground"))
                {
                    checkboxforeground_override.Add(k.ToString());
                    darkTheme[k] = GetSolidColorBrush(Color.FromArgb(255, 0, 0, 0));
                }
            }
            // These run after the loop, so they win over any loop change to the same keys.
            darkTheme["MahApps.Brushes.ThemeBackground"] = Brushes.Transparent;
            darkTheme["MahApps.Brushes.Gray8"] = GetSolidColorBrush(Color.FromRgb(231, 231, 231));
            darkTheme["MahApps.Brushes.RadioButton.ForegroundPointerOver"] = Brushes.Orange;

            return darkTheme;
        }

        private static Color IdealTextColor(Color color)
        {
            //Counting the perceptive luminance - human eye favors green color... 
            int d = Convert.ToInt32(color.R * 0.299 + color.G * 0.587 + color.B * 0.114);

            // A d of 150 or less gives white text. For example, black gives d = 0 and white text,
            // while white gives d = 255 and black text.
            if (255 - d >= 105)
                return Colors.White;
            else
                return Colors.Black;
        }

        private static SolidColorBrush GetSolidColorBrush(Color color, double opacity = 1.0)
        {
            var brush = new SolidColorBrush(color);
            brush.Opacity = opacity;
            // Freezing makes the brush read-only, so it can be shared across threads and controls.
            brush.Freeze();
            return brush;
        }
    }
}
