/*
 * Configures the WPF application behind Eto: brushes, merged resource dictionaries for MahApps,
 * MaterialDesign and the app's own styles, and the font family chosen in preferences. It also
 * registers class-level handlers. Any left mouse-down in a window closes the tracked Popup and
 * clears focus inside the tracked HtmlEditorWebView. A command bound on every Window and Popup
 * marks a push notification as read. Popup and HtmlEditorWebView are set by other code and cleared
 * again by the mouse handler, so each tracked element is dismissed by one click.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Prilatix;
using ValnoDex;
using ControlzEx.Theming;
using Eto;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using MahApps.Metro.Theming;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using Xceed.Wpf.Toolkit;
using DateTimePicker = Xceed.Wpf.Toolkit.DateTimePicker;

namespace RenlaVio.Win
{

    public class PrilatixApplicationHandler : ApplicationHandler
    {
        /// <summary>
        /// This is a delay in milliseconds, awaited before the tracked popup is closed.
        /// </summary>
        const int HtmlEditFocusCleadDelay = 100;

        /// <summary>
        /// The popup to close on the next left mouse-down in any window. The handler sets it back
        /// to null.
        /// </summary>
        public Popup Popup { get; set; }
        public Controls.HtmlEditorWebView HtmlEditorWebView { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            // Brushes are written straight into Application.Current.Resources, before the merged
            // dictionaries are rebuilt below.
            SetPrilatixColors();

            // Enable click in a popup with combobox 
            EventManager.RegisterClassHandler(typeof(System.Windows.Window), UIElement.PreviewMouseLeftButtonDownEvent, new RoutedEventHandler(Popup_PreviewMouseDownEvent));

            // In WPF, a dictionary merged later wins over one merged earlier for the same key. The
            // order below therefore matters: MahApps first, then MaterialDesign, with the app's
            // fonts and styles last so they override both.
            Control.Resources.MergedDictionaries.Clear();
            Collection<ResourceDictionary> resourceDictionaryCollection = Control.Resources.MergedDictionaries;
            resourceDictionaryCollection.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MahApps.Metro;component/Styles/Controls.xaml") });
            resourceDictionaryCollection.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MahApps.Metro;component/Styles/Fonts.xaml") });
            resourceDictionaryCollection.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MahApps.Metro;component/Styles/Themes/Light.Blue.xaml") });

            // base mahapps
            ResourceDictionary metroColors = ThemeManagerHelper.CreateAppTheme();
            // prilatix mahapps customization
            var currentTheme = ThemeManager.Current.ChangeTheme(Control, new ControlzEx.Theming.Theme(new LibraryTheme(metroColors, null)));
            // The custom theme is registered and applied on top of the generated base theme, so
            // its keys take effect.
            ControlzEx.Theming.Theme prilatixTheme = ThemeManager.Current.AddLibraryTheme(new LibraryTheme(new System.Uri("pack://application:,,,/ValnoDex;component/PrilatixTheme.xaml"), MahAppsLibraryThemeProvider.DefaultInstance));
            currentTheme = ThemeManager.Current.ChangeTheme(Control, prilatixTheme);

            resourceDictionaryCollection.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Defaults.xaml") });
            resourceDictionaryCollection.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MaterialDesignThemes.MahApps;component/Themes/MaterialDesignTheme.MahApps.Defaults.xaml") });

            // some primary and accent color
            System.Windows.Media.Color primaryColor = System.Windows.Media.Colors.Purple;
            System.Windows.Media.Color accentColor = System.Windows.Media.Colors.Lime;

            // create material design theme
            MaterialDesignThemes.Wpf.ITheme materialTheme = MaterialDesignThemes.Wpf.Theme.Create(MaterialDesignThemes.Wpf.Theme.Dark, primaryColor, accentColor);
            PaletteHelper paletteHelper = new PaletteHelper();

            // set theme to light, because the mah apps theme is already light
            materialTheme.SetBaseTheme(MaterialDesignThemes.Wpf.Theme.Light);
            materialTheme.SetPrimaryColor(PrilatixColors.AccentColor.ToWpf());
            materialTheme.SetSecondaryColor(System.Windows.Media.Colors.White);

            // PrimaryMid pairs the accent colour with the default foreground, which is used as
            // text on accent-coloured surfaces.
            materialTheme.PrimaryMid = new ColorPair(PrilatixColors.AccentColor.ToWpf(), PrilatixColors.DefaultForeground.ToWpf());

            paletteHelper.SetTheme(materialTheme);

            ResourceDictionary fonts = new ResourceDictionary() {
                Source = new System.Uri($@"pack://application:,,,/ValnoDex;component/Fonts.xaml")
            };
            var fontFamily = Preferences.GetString("prilatix", "fontFamily");
            // Styles refer to the Poppins keys, so pointing those keys at another family switches
            // the font everywhere. An unknown or empty preference keeps Poppins. Families without
            // a semi-bold or light weight reuse their bold or regular font.
            switch (fontFamily)
            {
                case "RobotoMono":
                    fonts["PoppinsBold"] = fonts["RobotoBold"];
                    fonts["PoppinsSemiBold"] = fonts["RobotoSemiBold"];
                    fonts["PoppinsRegular"] = fonts["RobotoRegular"];
                    fonts["PoppinsLight"] = fonts["RobotoLight"];
                    fonts["PoppinsItalic"] = fonts["RobotoItalic"];
                    break;
                case "CourierPrime":
                    fonts["PoppinsBold"] = fonts["CourierPrimeBold"];
                    fonts["PoppinsSemiBold"] = fonts["CourierPrimeBold"];
                    fonts["PoppinsRegular"] = fonts["CourierPrimeRegular"];
                    fonts["PoppinsLight"] = fonts["CourierPrimeRegular"];
                    fonts["PoppinsItalic"] = fonts["CourierPrimeItalic"];
                    break;
                case "NotoSans":
                    fonts["PoppinsBold"] = fonts["NotoSansBold"];
                    fonts["PoppinsSemiBold"] = fonts["NotoSansBold"];
                    fonts["PoppinsRegular"] = fonts["NotoSansRegular"];
                    fonts["PoppinsLight"] = fonts["NotoSansLight"];
                    fonts["PoppinsItalic"] = fonts["NotoSansItalic"];
                    break;
                case "Oxygen":
                    fonts["PoppinsBold"] = fonts["OxygenBold"];
                    fonts["PoppinsSemiBold"] = fonts["OxygenBold"];
                    fonts["PoppinsRegular"] = fonts["OxygenRegular"];
                    fonts["PoppinsLight"] = fonts["OxygenRegular"];
                    fonts["PoppinsItalic"] = fonts["OxygenItalic"];
                    break;
                case "SansPro":
                    fonts["PoppinsBold"] = fonts["SansProBold"];
                    fonts["PoppinsSemiBold"] = fonts["SansProSemiBold"];
                    fonts["PoppinsRegular"] = fonts["SansProRegular"];
                    fonts["PoppinsLight"] = fonts["SansProLight"];
                    fonts["PoppinsItalic"] = fonts["SansProItalic"];
                    break;
            }
            Control.Resources.MergedDictionaries.Add(fonts);
            Control.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/ValnoDex;component/PrilatixStyle.xaml") });
            Control.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/ValnoDex;component/DateTimePicker.xaml") });
            Control.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/ValnoDex;component/ColorPicker.xaml") });
            var mahaps = new ResourceDictionary() { Source = new System.Uri($@"pack://application:,,,/MahApps.Metro;component/Styles/Controls.GridSplitter.xaml") };
            Control.Resources.MergedDictionaries.Add(mahaps);


            // Tooltips also show on disabled elements. OverrideMetadata throws if it is called
            // twice for the same type, so Initialize must run only once per process.
            System.Windows.Controls.ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(true));

            // Mouse buttons support
            var commandBinding = new CommandBinding(
                MyCommands.DoSomethingCommand,
                new ExecutedRoutedEventHandler(DoSomething),
                new CanExecuteRoutedEventHandler(CanDoSomething));
            // The same binding is registered for Window and Popup, so the command also works
            // inside popups.
            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Window), commandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(Popup), commandBinding);
        }

        private void DoSomething(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a PushNotification parameter is handled. Anything else leaves Handled false, so
            // the command keeps routing.
            var note = e.Parameter as PushNotification;
            if (note != null)
            {
                e.Handled = true;
                Prilatix.PushNotification.SetRead(note.id, true);
            }
        }

        private void CanDoSomething(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private async void Popup_PreviewMouseDownEvent(object _, RoutedEventArgs e)
        {
            // close popup
            if (Popup != null)
            {
                // Workaround for DateTimePicker
                if (e.Source is DateTimePicker)
                {
                    return;
                }

                // The delay lets the click reach the popup's contents, for example a combobox,
                // before the popup closes. Popup is checked again afterwards because another click
                // may have cleared it during the wait.
                await System.Threading.Tasks.Task.Delay(HtmlEditFocusCleadDelay);

                if (Popup != null)
                {
                    Popup.IsOpen = false;
                    Popup = null;
                }
            }

            // Focus inside the tracked editor is cleared on every window mouse-down not returned
            // early above, and the editor stops being tracked.
            HtmlEditorWebView?.ClearInnerFocus2();
            HtmlEditorWebView = null;
        }

        private void SetPrilatixColors()
        {
            // These keys are set on the application's own resources, which take precedence over
            // the merged dictionaries for the same names.
            System.Windows.Application.Current.Resources["SelectFocusableBrush"] = PrilatixColors.HighlightColor.ToWpfBrush();
            System.Windows.Application.Current.Resources["PushBorder"] = PrilatixColors.PushBorder.ToWpfBrush();
            System.Windows.Application.Current.Resources["PushText1"] = PrilatixColors.PushText1.ToWpfBrush();
            System.Windows.Application.Current.Resources["PushText2"] = PrilatixColors.PushText2.ToWpfBrush();

            System.Windows.Application.Current.Resources["SegmentedButtonAccent"] = PrilatixColors.SegmentedButtonAccent.ToWpfBrush();
            System.Windows.Application.Current.Resources["SegmentedButtonBorder"] = PrilatixColors.SegmentedButtonBorder.ToWpfBrush();
            System.Windows.Application.Current.Resources["SegmentedButtonText1"] = PrilatixColors.SegmentedButtonText1.ToWpfBrush();
            System.Windows.Application.Current.Resources["SegmentedButtonText2"] = PrilatixColors.SegmentedButtonText2.ToWpfBrush();
        }

    }

}
