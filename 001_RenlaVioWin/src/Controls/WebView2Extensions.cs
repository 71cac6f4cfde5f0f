/*
 * Gives a WPF WebView2 Win32 keyboard focus by passing the first child window of its handle, found
 * with GetWindow and GW_CHILD, to SetFocus.
 */
using System;
using System.Runtime.InteropServices;

namespace RenlaVio.Win.Controls
{
    public static class WebView2Extensions
    {
        public const uint GW_CHILD = 0x0005;

        [DllImport("user32.dll", SetLastError = false)]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        public static void InnerFocus(this Microsoft.Web.WebView2.Wpf.WebView2 webView2)
        {

            SetFocus(GetWindow(webView2.Handle, GW_CHILD));
        }
    }
}
