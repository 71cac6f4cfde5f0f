/*
 * Abstract Eto WPF window base whose native control is a MahApps MetroWindow.
 */
using Eto.Wpf.Forms;
using MahApps.Metro.Controls;
using System.Windows;

namespace RenlaVio.Win
{
    public abstract class WpfMetroWindow<TControl, TWidget, TCallback> : WpfWindow<MetroWindow, Eto.Forms.Window, Eto.Forms.Window.ICallback>
    {
    }
}
