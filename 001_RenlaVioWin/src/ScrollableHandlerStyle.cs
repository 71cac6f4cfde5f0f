/*
 * Registers named Eto styles for scrollable panels, each configuring the WPF ScrollViewer inside
 * the handler and the outer border control. Most switch to pixel scrolling, hide the horizontal
 * bar and remove the border. The default, FormSection, disabled and enabled styles also write a
 * mouse-blocking flag, but only when the handler is a MyScrollableHandler; for other handlers that
 * step is skipped. Several styles differ only in one or two settings, so changing one leaves the
 * others as they are.
 */
using RenlaVio.Win.Controls;
using Eto;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using System.Windows;
using System.Windows.Controls;

namespace RenlaVio.Win
{
    static public class ScrollableHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<ScrollableHandler>("preview", handler =>
            {
                // Every style here except disabled and enabled assumes ContentControl is an
                // EtoScrollViewer, since the cast result is used without a null check.
                // CanContentScroll false makes WPF scroll by pixels rather than by whole items.
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                ctrl.HorizontalScrollBarVisibility =ScrollBarVisibility.Disabled;
                handler.Control.BorderThickness = new Thickness(0);
            });
            Eto.Style.Add<ScrollableHandler>("mainGrid", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                // mainGrid is the only style here that keeps item-based scrolling, and the only
                // one that disables the vertical bar instead of the horizontal one.
                ctrl.CanContentScroll = true;
                ctrl.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                handler.Control.BorderThickness = new Thickness(0);
            });
            Eto.Style.Add<ScrollableHandler>("smooth", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                // smooth is the only style here that changes scroll settings but leaves the border
                // thickness untouched.
                ctrl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;                
            });
           
            Eto.Style.Add<ScrollableHandler>("unified", handler =>
            {
                var ctrl = handler.ContentControl as ScrollableHandler.EtoScrollViewer;
                // unified leaves both scroll bar visibilities at whatever the ScrollViewer already
                // had.
                ctrl.CanContentScroll = false;                
                handler.Control.BorderThickness = new Thickness(0);
            });
            Eto.Style.Add<ScrollableHandler>("CategoriesPanel", handler =>
            {
                var ctrl = handler.ContentControl as ScrollableHandler.EtoScrollViewer;
                ctrl.CanContentScroll = false;
                // Thickness takes left, top, right, bottom, so only a 3-unit right edge is drawn,
                // and the next line colours it orange.
                handler.Control.BorderThickness = new Thickness(0, 0, 3, 0);
                handler.Control.BorderBrush = ColorHelper.CdeskOrange.ToWpfBrush();
            });
            Eto.Style.Add<ScrollableHandler>("previewPanel", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                ctrl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                handler.Control.BorderThickness = new Thickness(0);

            });
            Eto.Style.Add<ScrollableHandler>("FilterTabPage", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                ctrl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                handler.Control.BorderThickness = new Thickness(0);

            });
            Eto.Style.Add<ScrollableHandler>("default", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                ctrl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // default sets scroll bars, border, opacity and the mouse flag to fixed values, so
                // applying it after disabled clears the block.
                ctrl.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                handler.Control.BorderThickness = new Thickness(0);
                ctrl.Opacity = 1;
                // Handlers that are not MyScrollableHandler have no such flag, and the pattern
                // match skips them.
                if (handler is MyScrollableHandler myScollable)
                {
                    myScollable.IsMouseEventsBlocked = false;
                }

            });
            Eto.Style.Add<ScrollableHandler>("FormSection", handler =>
            {
                var ctrl = (handler.ContentControl as ScrollableHandler.EtoScrollViewer);
                ctrl.CanContentScroll = false;
                ctrl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ctrl.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                handler.Control.BorderThickness = new Thickness(0);
                ctrl.Opacity = 1;
                if (handler is MyScrollableHandler myScollable)
                {
                    myScollable.IsMouseEventsBlocked = false;
                }
                // FormSection repeats default, then swaps in the FadeScrollBar style from the
                // application resources and sets the faded edge thickness on the viewer to 3.0.
                ctrl.Style = System.Windows.Application.Current.Resources["FadeScrollBar"] as System.Windows.Style;
                ctrl.SetValue(ScrollViewerExtensions.FadedEdgeThicknessProperty, 3.0);
            });
            Eto.Style.Add<ScrollableHandler>("disabled", handler =>
            {
                // Switching a widget's Style between disabled and enabled toggles only this flag;
                // neither style touches scroll or border settings.
                var myScollable = handler as MyScrollableHandler;
                if (myScollable != null)
                {
                    myScollable.IsMouseEventsBlocked = true;
                }
            });
            Eto.Style.Add<ScrollableHandler>("enabled", handler =>
            {
                var myScollable = handler as MyScrollableHandler;
                if (myScollable != null)
                {
                    myScollable.IsMouseEventsBlocked = false;
                }
            });

        }
    }
}
