/*
 * Adapts the Eto WPF list box to add grouped and sorted item views, scroll-to-end commands and an
 * optional faded-edge scroll style. Every scroll feature goes through GetScrollViewer, which digs
 * the ScrollViewer out of the list box's applied template. Until that template exists, those
 * features do nothing and ScrollbarVisible reports false.
 */
using RenlaVio.v2.Controls.Detail;
using RenlaVio.Win.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WListBox = System.Windows.Controls.ListBox;

namespace RenlaVio.Win
{
    public class ListBoxHandler : Eto.Wpf.Forms.Controls.ListBoxHandler, RenlaVio.v2.IStyle.IListBoxStyle, IDetailScrollable
    {
        public bool FadeScroll { get; set; }
        /// <summary>
        /// True only when the content is taller than the visible area, for example an extent of 800
        /// against a viewport of 400; false before the template is applied.
        /// </summary>
        public bool ScrollbarVisible
        {
            get
            {
                var sv = GetScrollViewer(Control);
                if (sv == null)
                    return false;
                else
                    return sv.ExtentHeight > sv.ActualHeight;
            }
        }

        public void ClearGroupList()
        {
            Control.ItemsSource = null;
        }
        /// <summary>
        /// This is an async void method, so the loop runs after load without blocking it. It polls
        /// every 50 ms because the ScrollViewer appears only once the template is built. Setting
        /// FadeScroll to false while it waits ends the loop with nothing applied.
        /// </summary>
        public override async void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            while (FadeScroll)
            {
                await Task.Delay(50);
                var sv = GetScrollViewer(Control);
                if (sv != null)
                {
                    // The one-pixel top and bottom margin and the 15-unit faded edge are set
                    // before the style so the restyled viewer picks them up when the template is
                    // reapplied.
                    sv.Margin = new Thickness(0, 1, 0, 1);
                    sv.SetValue(ScrollViewerExtensions.FadedEdgeThicknessProperty, 15d);
                    sv.Style = System.Windows.Application.Current.Resources["FadeScrollBar"] as Style;
                    sv.ApplyTemplate();
                    // The style is applied once, after which polling stops.
                    break;
                }
            }
        }

        /// <summary>
        /// GetDefaultView returns the view WPF shares for this collection, so each call adds
        /// another group level to that shared view. Calling this twice with the same list groups it
        /// by both properties.
        /// </summary>
        public void SetGroupList(IEnumerable list, string groupBy, Dictionary<string, ListSortDirection> sortBy)
        {
            var collectionView = CollectionViewSource.GetDefaultView(list);
            collectionView.GroupDescriptions.Add(new PropertyGroupDescription(groupBy));
            if (sortBy != null)
            {
                // Sort keys are added in dictionary enumeration order, and the first added has the
                // highest priority.
                foreach(var sort in sortBy)
                {
                    collectionView.SortDescriptions.Add(new SortDescription(sort.Key, sort.Value));
                }
            }
            Control.ItemsSource = collectionView;
        }

        /// <summary>
        /// Assumes the ScrollViewer is the first child of the list box's first visual child, as in
        /// the template in use. Any missing level returns null.
        /// </summary>
        private ScrollViewer GetScrollViewer(WListBox etoList)
        {
            if (etoList == null)
            {
                return null;
            }
            if (VisualTreeHelper.GetChildrenCount(etoList) == 0)
            {
                return null;
            }
            var child = VisualTreeHelper.GetChild(etoList, 0) as DependencyObject;
            if (child == null)
            {
                return null;
            }
            if (VisualTreeHelper.GetChildrenCount(child) == 0)
            {
                return null;
            }
            return VisualTreeHelper.GetChild(child, 0) as ScrollViewer;
        }
        public void ScrollToBottom()
        {
            // Does nothing when no ScrollViewer is found yet.
            GetScrollViewer(Control)?.ScrollToEnd();
        }
        public void ScrollToTop()
        {
            GetScrollViewer(Control)?.ScrollToHome();
        }
    }
}
