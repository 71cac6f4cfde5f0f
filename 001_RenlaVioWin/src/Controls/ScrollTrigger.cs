/*
 * A trigger that runs its actions when a ScrollViewer at or above the attached element scrolls.
 * When the element's Loaded event fires, it walks up the visual tree and subscribes to every
 * ScrollViewer found, including nested ones and the element itself. Events that change neither
 * offset are ignored, and the scroll event's original source is passed to the actions.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenlaVio.Win.Controls
{
    internal class ScrollTrigger : TriggerBase<FrameworkElement>
    {
        protected override void OnAttached()
        {
            // Subscriptions happen only in the Loaded handler, so the ancestors are found once the
            // element is in the visual tree.
            this.AssociatedObject.Loaded += AssociatedObject_Loaded;
        }
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var scrollViewer in this.GetScrollViewers())
            {
                scrollViewer.ScrollChanged += scrollViewer_ScrollChanged;
            }
        }

        void scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged also fires for extent and viewport changes. Events whose offsets move
            // by less than 0.000001 in both directions are dropped.
            if (Math.Abs(e.VerticalChange) < 0.000001 && Math.Abs(e.HorizontalChange) < 0.000001)
            {
                return;
            }

            base.InvokeActions(e.OriginalSource);
        }



        private IEnumerable<ScrollViewer> GetScrollViewers()
        {
            for (DependencyObject dependencyObject = this.AssociatedObject; dependencyObject != null; dependencyObject = VisualTreeHelper.GetParent(dependencyObject))
            {
                if (dependencyObject is ScrollViewer)
                {
                    yield return dependencyObject as ScrollViewer;
                }
            }
        }


    }
}
