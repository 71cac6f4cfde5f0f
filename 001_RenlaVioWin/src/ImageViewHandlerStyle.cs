/*
 * Registers two named Eto styles for WPF image views, acting on the native control when an image
 * view carries either name.
 */
using Eto.Wpf.Forms.Controls;
using RenlaVio.Win.Controls;
using System;
using System.Windows;

namespace RenlaVio.Win
{
    public static class ImageViewHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<ImageViewHandler>("rounded", h =>
            {
                System.Console.WriteLine("");
            });
            Eto.Style.Add<ImageViewHandler>("top", h =>
            {
                // Pins the image to the top of its slot and shifts it down two units.
                h.Control.VerticalAlignment = VerticalAlignment.Top;
                h.Control.Margin = new Thickness(0,2,0,0);
            });
        }
    }
}
