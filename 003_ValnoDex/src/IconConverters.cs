/*
 * Turns a Prilatix PushNotification into an icon image chosen by its ref_type, and turns any other
 * value into null. Convert checks the type and hands off to HanderPushIcon, which maps each known
 * ref_type to a relative resource image.
 */
using System;
using Prilatix;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ValnoDex
{

    public class IconConverters : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is PushNotification)
                return HanderPushIcon(value as PushNotification, targetType, parameter, culture);

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();

        private object HanderPushIcon(Prilatix.PushNotification value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // chat_api and note_api share the discussion icon, while a null or unknown ref_type
            // falls to default and yields null.
            switch (value.ref_type)
            {
                case "req_api":
                    // Every call builds a fresh BitmapImage, so no instance is cached.
                    return new BitmapImage(new Uri("Resources/menu_request1.png", System.UriKind.Relative));
                case "task_api":
                    return new BitmapImage(new Uri("Resources/menu_task1.png", UriKind.Relative));
                case "chat_api":
                case "note_api":
                    return new BitmapImage(new Uri("Resources/menu_discussion1.png", UriKind.Relative));
                default:
                    return null;
            }
        }
    }
}
