/*
 * Customizes the Eto WPF tab header, which it expects to be a StackPanel with an image at index 0
 * and a text block at index 1. It shrinks the icon, trims the text, appends a close button and
 * binds the tab's selection state to IsSelected. When Uniform is set, tabs in a MainTabControl
 * share one text width: the widest natural text width, capped at 300. Widths are set on first load
 * and again after a tab closes. Closing removes the page, selects its left neighbour and resizes
 * the remaining tabs.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Listing;
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brushes = Eto.Drawing.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using WpfControl = System.Windows.Controls.TabItem;

namespace RenlaVio.Win
{
    public class TabPageHandler : Eto.Wpf.Forms.Controls.TabPageHandler, IMainTabPage, RenlaVio.v2.IStyle.ITabPageStyle, PrilatixTabPage.IHandler
    {
        public System.Windows.Controls.Button CloseButton { get; private set; }
        public bool Uniform { get; set; }
        /// <summary>
        /// Set on first load so uniform sizing runs once per page; Close also checks it before
        /// resizing the rest.
        /// </summary>
        private bool uniformSizeSet;
        /// <summary>
        /// Marks a close made with the X button, which delays the resize until the pointer moves
        /// away.
        /// </summary>
        private bool xClicked;
        private bool _isSelected;
        

        public TabPageHandler()
        {
            if (Control.Header is StackPanel stackPanel)
            {
                if (stackPanel.Children[0] is Image image)
                {
                    image.MaxWidth = 16;
                    image.MaxHeight = 16;

                }
                if (stackPanel.Children[1] is TextBlock textbox)
                {
                    textbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    textbox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    textbox.TextWrapping = System.Windows.TextWrapping.NoWrap;
                    textbox.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
                // Flat, transparent, 16-unit-high button placed 10 units right of the text, with
                // an 8×8 gray close icon.
                System.Windows.Controls.Button closeButton = new System.Windows.Controls.Button();
                closeButton.Background = Brushes.Transparent.ToWpf();
                closeButton.BorderBrush = Brushes.Transparent.ToWpf();
                closeButton.BorderThickness = new Thickness(1);
                closeButton.Margin = new Thickness(10, 0, 0, 0);
                closeButton.Style = System.Windows.Application.Current.Resources["MaterialDesignFlatDarkButton"] as Style;
                closeButton.Padding = new Thickness(0);
                closeButton.Height = 16;
                closeButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                CloseButton = closeButton;
                Image imag = new Image()
                {
                    MaxHeight = 8,
                    MaxWidth = 8,
                    Style = System.Windows.Application.Current.Resources["TabItemCloseImg"] as Style
                };
                Bitmap bit = PrilatixForm.CloseIconGray;
                System.Windows.Media.ImageSource ims = bit.ToWpf();
                imag.Source = ims;
                CloseButton.Content = imag;
                stackPanel.Children.Add(closeButton);
                // The selection binding is attached only when the header has the expected
                // StackPanel layout.
                SetIsSelectedBinding();
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // OnSelectedChanged fires only on a real change, so the binding writing back the
                // same value raises nothing.
                if(_isSelected != value)
                {
                    _isSelected = value;
                    if(Widget is PrilatixTabPage csTabpage)
                    {
                        csTabpage.OnSelectedChanged();
                    }
                }
            }
        }


        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Paired with the unsubscribe in OnUnLoad, so each load cycle keeps a single click
            // subscription.
            CloseButton.Click += CloseButton_Click;
            if (!uniformSizeSet)
            {
                uniformSizeSet = true;                
                SetUniformLength(Widget.Parent);
            }
        }
        public override void OnUnLoad(EventArgs e)
        {
          
            CloseButton.Click -= CloseButton_Click;

            base.OnUnLoad(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so Close knows the pointer is over the removed tab's button.
            xClicked = true;
            Close();
        }

        // Hide X ing tabs
        public void HideCloseButton()
        {
            CloseButton.Visibility = Visibility.Collapsed;
        }

        //TabItem has no property Text, so we need to find the correct text
        public void TextVisible(bool value)
        {
            if (Control.Header is StackPanel stackPanel)
            {
                if (stackPanel.Children[1] is TextBlock textBox)
                {
                    textBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public void SetIsSelectedBinding()
        {
            if (Control.Header is StackPanel stackPanel)
            {
                if (stackPanel.Children[1] is TextBlock textbox)
                {
                    System.Windows.Data.Binding b = new System.Windows.Data.Binding();
                    b.Source = this;
                    b.Path = new PropertyPath(nameof(IsSelected));
                    // Two-way with PropertyChanged, so selecting the tab in WPF writes IsSelected
                    // at once and runs its change logic.
                    b.Mode = System.Windows.Data.BindingMode.TwoWay;
                    b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    BindingOperations.SetBinding(Control, WpfControl.IsSelectedProperty, b);
                }
            }
        }
        
        /// <summary>
        /// Does nothing unless Uniform is set and the parent is a MainTabControl.
        /// </summary>
        private void SetUniformLength(Eto.Forms.Control parent)
        {
            if (Uniform)
            {
                    var parentTabControl = parent as MainTabControl;
                    if (parentTabControl != null)
                    {
                        // Measures every page with this handler type and takes the largest width.
                        // Pages whose header lacks the expected layout count as 0.
                        var itemMax = parentTabControl.Pages.Where(arg => arg.Handler is TabPageHandler).Select(arg => arg.Handler as TabPageHandler).Max(arg => GetDesiredWidht(arg.Control));
                        // If every measured width is 0, widths are left as they are.
                        if (itemMax > 0)
                        {
                            foreach (var p in parentTabControl.Pages)
                            {
                                if(p.Handler is TabPageHandler pH && pH.Control.Header is StackPanel stackPanel)
                                {
                                    if (stackPanel.Children[1] is TextBlock textbox)
                                    {
                                        textbox.Width = itemMax;
                                    }
                                }
                            }
                        }
                    }
            }
        }


        /// <summary>
        /// Clears the fixed width first so the measure returns the natural text width. It adds 2
        /// and caps at 300: 120 gives 122, and 350 gives 300.
        /// </summary>
        private double GetDesiredWidht(WpfControl item)
        {
            if (item.Header is StackPanel stackPanel)
            {
                if (stackPanel.Children[1] is TextBlock textbox)
                {
                    textbox.Width = double.NaN;
                    textbox.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    return Math.Min(textbox.DesiredSize.Width + 2, 300);
                }
            }
            return 0;
        }

        public async void Close()
        {
            var container  = Widget.Parent;
            var tabControl = container as Eto.Forms.TabControl;
            if(tabControl != null)
            {
                var posBeforeRemove = Mouse.Position;
                // Targets the tab left of the closed one. Closing index 3 selects index 2, and
                // closing index 0 selects the new first tab if any remain.
                var index = tabControl.Pages.IndexOf(Widget) - 1;
                index = Math.Max(index, 0);
                tabControl.Pages.Remove(Widget);
                // When the last tab is closed, no selection is made.
                if(tabControl.Pages.Count > index)
                {
                    tabControl.SelectedIndex = index;
                }
                if (uniformSizeSet)
                {
                    if (xClicked)
                    {
                        // Polls once a second until the pointer has moved at least 20 units on
                        // either axis from where the X was clicked. Only then do the remaining
                        // tabs change width.
                        while (Math.Abs(posBeforeRemove.X - Mouse.Position.X) < 20 && Math.Abs(posBeforeRemove.Y - Mouse.Position.Y) < 20)
                        {
                            await Task.Delay(1000);
                        }
                    }
                    // Resize failures are swallowed, so closing still completes.
                    try
                    {
                        SetUniformLength(tabControl);
                    }
                    catch { }
                }
                

            }
        }
    }
}
