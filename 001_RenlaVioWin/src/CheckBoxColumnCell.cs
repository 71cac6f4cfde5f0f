/*
 * Builds the template for a checkbox cell whose Tag is bound to an item id. Checking or unchecking
 * the box passes the CheckBox to the supplied action, and any exception the action throws is
 * swallowed, so the toggle still completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Prilatix;

namespace RenlaVio.Win {
    public class CheckBoxColumnCell : FrameworkElementFactory {
        public CheckBoxColumnCell(System.Windows.Data.Binding idBinding, Action<CheckBox> action) : base(typeof(CheckBox)) {
            SetBinding(FrameworkElement.TagProperty, idBinding);
            var routedEventHandler = new RoutedEventHandler((sender, e) => {
                try {
                    if(action != null && sender is CheckBox checkBox) {
                        action(checkBox);
                    }
                } catch { }
            });
            AddHandler(CheckBox.CheckedEvent, routedEventHandler);
            AddHandler(CheckBox.UncheckedEvent, routedEventHandler);
        }
    }
}
