/*
 * Replaces Eto's WPF panel handler with one that builds a transparent, non-focusable Border
 * subclass and adds styling operations for corners, borders, margins, focus styles, opacity and
 * maximum size, plus a fade-out animation. A margin set through Margin is remembered and
 * re-applied when loading completes. Mouse presses on RoundedImageButton widgets are logged with
 * context taken from the nearest DetailView, the nearest ListingView or the outermost parent.
 * Visible access that throws is swallowed on read and retried through Application.Invoke on write.
 */
using System;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenlaVio.v2.Models;
using RenlaVio.v2.IStyle;
using System.Threading;
using Eto.Drawing;
using RenlaVio.v2.ViewModels.Listing;
using Prilatix;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.Views.Listing;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.Views.FormField;
using System.Threading.Tasks;
using System.Linq;
using RenlaVio.Controls;

namespace RenlaVio.Win.Controls
{


	public class PanelHandler : Eto.Wpf.Forms.Controls.PanelHandler, IFadeAwayControl, IPanelStyle
	{
		/// <summary>
		/// FadeAway awaits this semaphore and Animation_Completed releases it. Each FadeAway
		/// releases the previous one first, so an earlier call still waiting returns.
		/// </summary>
		SemaphoreSlim signal;
		
		/// <summary>
		/// Adds no members; CreateControl builds this type so the PrilatixBorderControl cast
		/// succeeds.
		/// </summary>
		public class PrilatixBorder : EtoBorder
		{
		}

		/// <summary>
		/// Null when Control is not a PrilatixBorder.
		/// </summary>
		PrilatixBorder PrilatixBorderControl => Control as PrilatixBorder;

        protected override Border CreateControl()
        {
            // Handler links the WPF border back to this handler. A transparent background, unlike
            // a null one, makes the whole border receive mouse hits.
            Border res = new PrilatixBorder
            {
                Handler = this,
                Focusable = false,
                Background = System.Windows.Media.Brushes.Transparent
                
            };

            return res;

        }

		protected override void Initialize()
		{
			base.Initialize();
			ToolTipService.AddToolTipOpeningHandler(Control, ToolTipOpenedHandler);
		}

		private void ToolTipOpenedHandler(object sender, RoutedEventArgs e)
		{
			var placementRect = ToolTipService.GetPlacementRectangle(Control);
			var tooltip = ToolTipService.GetToolTip(Control);
			var placementTarget = ToolTipService.GetPlacementTarget(Control);
		}

		public override void OnLoadComplete(EventArgs e)
		{
			base.OnLoadComplete(e);
			// margin is non-null only after Margin() has been called; the stored value wins over
			// whatever the control holds at load time.
			if (margin != null)
			{
				if (!Control.Margin.Equals(margin.Value))
				{
					Control.Margin = margin.Value;
				}
			}
		}

		protected override void HandleMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Only RoundedImageButton widgets are logged, once on press and once on release, with
			// the event name telling them apart.
			if (Widget is RenlaVio.Controls.RoundedImageButton button)
			{
				LogHistory.AddClicked("HandleMouseDown", button.Text, GetLogDetails());
			}

			base.HandleMouseDown(sender, e);
		}

		protected override void HandleMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (Widget is RenlaVio.Controls.RoundedImageButton button)
			{
				LogHistory.AddClicked("HandleMouseUp", button.Text, GetLogDetails());
			}

			base.HandleMouseUp(sender, e);
		}

		/// <summary>
		/// Returns the first match: the DetailView type plus the object id, the listing view-model
		/// type plus the selected id, or the type of the outermost parent. For example, a
		/// DetailView holding an object with id 42 gives "&lt;view type&gt; Object.Id: 42". Any
		/// exception, such as a widget that is not a BindableWidget, yields "".
		/// </summary>
		private string GetLogDetails()
		{
			try
			{
				var detailView = ((BindableWidget)Widget).FindParent<DetailView>();
				if (detailView is not null)
				{
					if (detailView.Object is IDatabaseObject obj)
					{
						return detailView.GetType().Name + " Object.Id: " + obj.id;
					}
					else
					{
						return detailView.GetType().Name;
					}
				}
				else
				{
					var listingView = ((BindableWidget)Widget).FindParent<ListingView>();
					if (listingView is not null)
					{
						if (listingView.DataContext is ListingViewModel vm)
						{
							if (vm.SelectedObject is IDatabaseObject obj)
							{
								return listingView.DataContext?.GetType().Name + " SelectedObject.Id: " + obj.id;
							}
						}

						// May be null when the listing view has no DataContext.
						return listingView.DataContext?.GetType().Name;
					}
					else
					{
						// Last() throws when there are no parents, which the catch turns into "".
						var lastParent = Widget.Parents.Last();
						if (lastParent is not null)
						{
							return lastParent.GetType().Name;
						}
					}
				}
			}
			catch
			{
				return "";
			}



			return "";
		}

		private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!Control.IsVisible)
			{
				if (Widget is MainListPanel menu)
				{
					menu.DetachTable();
				}
			}
		}

		/// <summary>
		/// Any exception while reading is reported as not visible.
		/// </summary>
		public override bool Visible 
		{ 			
			get
			{
				try
				{
					return base.Visible;

				}
				catch
				{
				}
				return false;
			}
			// When the direct set throws, it is retried through Application.Invoke, which runs it
			// on the UI thread.
			set
			{
				try
				{
					base.Visible = value;
				}
				catch
				{
					Eto.Forms.Application.Instance.Invoke(() =>
					{
						base.Visible = value;
					});
				}
			}
		}



		/// <summary>
		/// Shrinks ScaleY from 1 to 0 between 100 and 300 ms and fades Opacity to 0 over 300 ms,
		/// then returns once the storyboard completes. FillBehavior.Stop restores both properties
		/// afterwards, so the caller must hide or remove the panel. If Begin throws, for example
		/// because RenderTransform has no ScaleY, the catch returns at once.
		/// </summary>
		public async System.Threading.Tasks.Task FadeAway()
		{
			Storyboard storyboard = new Storyboard();
			DoubleAnimation animation = new DoubleAnimation
			{
				BeginTime = TimeSpan.FromMilliseconds(100),
				From = 1,
				To = 0,
				Duration = TimeSpan.FromMilliseconds(200),
				FillBehavior = FillBehavior.Stop,
			};

			DoubleAnimation animationOpacity = new DoubleAnimation
			{
				From = Control.Opacity,
				To = 0,
				Duration = TimeSpan.FromMilliseconds(300),
				FillBehavior = FillBehavior.Stop,
			};

			try
			{
				signal?.Release();
				signal = new SemaphoreSlim(0, 1);
				storyboard.Completed += Animation_Completed;
				storyboard.Children.Add(animation);
				storyboard.Children.Add(animationOpacity);
				Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.ScaleY"));
				Storyboard.SetTargetProperty(animationOpacity, new PropertyPath("Opacity"));
				Storyboard.SetTarget(animation, Control);
				Storyboard.SetTarget(animationOpacity, Control);

				storyboard.Begin();
				await signal.WaitAsync();
			}
			catch
			{

			}
			finally
			{
				animation.Completed -= Animation_Completed;
			}
		}

		/// <summary>
		/// Exceptions from Release are swallowed.
		/// </summary>
		private void Animation_Completed(object sender, EventArgs e)
		{
			try
			{
				signal.Release();
			}
			catch
			{

			}
		}



		/// <summary>
		/// With the default of -1, the radius comes from the panel's Tag: a null, zero or
		/// unconvertible Tag gives 3, and a Tag of "8" gives 8. Any other argument is used
		/// directly.
		/// </summary>
		public void Rounded(int i = -1)
		{
			double x = 3;
			if (i == -1)
			{
				try
				{
					x = Convert.ToDouble((this.Widget as Eto.Forms.Panel).Tag);
					if (x == 0)
					{
						x = 3;
					}
				}
				catch
				{

				}
			}
			else
			{
				x = i;
			}

			this.Control.CornerRadius = new CornerRadius(x);
		}

		public void FocusableSelect()
		{
			Control.Focusable = true;
			// The thickness is set before the style, so a thickness in the style replaces it.
			Control.BorderThickness = new Thickness(2);
			Control.Style = System.Windows.Application.Current.Resources["FocusableSelect"] as Style;
		}

		public void FocusableSelect3()
		{
			Control.Style = System.Windows.Application.Current.Resources["FocusableSelect3"] as Style;
		}

		public void FocusableSelect4()
		{
			Control.Style = System.Windows.Application.Current.Resources["FocusableSelect4"] as Style;
		}

        public void Focusable()
        {
            Control.Focusable = true;
            Control.FocusVisualStyle = null;
        }

		public void FadeInPanel()
		{
			Control.Style = System.Windows.Application.Current.Resources["FadeInPanel"] as Style;
		}

		Thickness? margin;
		public void Margin(int left, int top, int right, int bottom)
		{
			margin = new Thickness(left, top, right, bottom);
			Control.Margin = margin.Value;

		}

		/// <summary>
		/// Handles the two Eto cell parent types; under any other parent the control stays
		/// attached.
		/// </summary>
		public void DetachFromGrid()
		{
			var grid = Control.Parent;
			if (grid is Eto.Wpf.Forms.Cells.CustomCellHandler.EtoBorder eboarder)
			{
				eboarder.Child = null;
			}

			if (grid is Eto.Wpf.Forms.Cells.CustomCellHandler.TestColumn.CellBorder cellBorder)
			{
				cellBorder.Children.Remove(Control);
			}
		}

		public void SetBorder(Color color, int thickness, int radius)
		{
			Control.BorderBrush = color.ToWpfBrush();
			Control.BorderThickness = new Thickness(thickness);
			Control.CornerRadius = new CornerRadius(radius);
		}

		public void Rounded(int leftTop, int rightTop, int bottomLeft, int bottomRight)
		{
			// CornerRadius takes topLeft, topRight, bottomRight, bottomLeft, which is why
			// bottomRight is passed third.
			Control.CornerRadius = new CornerRadius(leftTop, rightTop, bottomRight, bottomLeft);

		}

		public void SetFocusable(bool value)
		{
			Control.Focusable = value;
		}

		public void SetMaxWidth(int value)
		{
			Control.MaxWidth = value;
		}

		/// <summary>
		/// Maps each value to the matching WPF direction, with Prev becoming Previous; any other
		/// value does nothing.
		/// </summary>
		public void MoveFocus(MoveFocus navigation)
		{
			switch (navigation)
			{
				case v2.IStyle.MoveFocus.Down:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
					break;
				case v2.IStyle.MoveFocus.Up:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
					break;
				case v2.IStyle.MoveFocus.Left:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Left));
					break;
				case v2.IStyle.MoveFocus.Right:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
					break;
				case v2.IStyle.MoveFocus.Next:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
					break;
				case v2.IStyle.MoveFocus.Prev:
					Control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
					break;
				default:
					break;
			}
		}

		public void SetOpacity(double value)
		{
			Control.Opacity = value;
		}

		public void SetMaxHeight(int value)
		{
			Control.MaxHeight = value;
		}
	}



}
