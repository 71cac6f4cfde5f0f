/*
 * Defines focusable text blocks that turn cyan while focused, go back to transparent when focus is
 * lost, and let the arrow keys move focus between cells. PrilatixTextBlock2 adds nothing but a
 * separate type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Eto.Wpf;

namespace RenlaVio.Win
{
	public class PrilatixTextBlock2 : PrilatixTextBlock
	{
		public PrilatixTextBlock2()
		{
		}
	}

	public class PrilatixTextBlock : TextBlock
	{
		/// <summary>
		/// Holds the row object a cell belongs to. Its default is the boolean false, so casts such
		/// as "as IListItem" give null until the property is bound.
		/// </summary>
		public static readonly DependencyProperty AssignedObjectProperty = DependencyProperty.Register("AssignedObject", typeof(object), typeof(PrilatixTextBlock), new PropertyMetadata(false));

		public object AssignedObject
		{
			set { SetValue(AssignedObjectProperty, value); }
			get { return GetValue(AssignedObjectProperty); }
		}

		public override void BeginInit()
		{
			base.BeginInit();
			Focusable = true;
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			Background = ColorHelper.PrilatixCyan.ToWpfBrush();
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			Background = Brushes.Transparent;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Up)
			{
				var tr = new TraversalRequest(FocusNavigationDirection.Up);
				tr.Wrapped = false;
				this.MoveFocus(tr);

				e.Handled = true;
			}

			// Only Right wraps: it moves to the next element in tab order and wraps past the end,
			// while Left moves to the previous element without wrapping.
			if (e.Key == Key.Right)
			{
				var tr = new TraversalRequest(FocusNavigationDirection.Next);
				tr.Wrapped = true;
				this.MoveFocus(tr);

				e.Handled = true;
			}

			if (e.Key == Key.Down)
			{
				var tr = new TraversalRequest(FocusNavigationDirection.Down);
				tr.Wrapped = false;
				this.MoveFocus(tr);

				e.Handled = true;
			}

			if (e.Key == Key.Left)
			{
				var tr = new TraversalRequest(FocusNavigationDirection.Previous);
				tr.Wrapped = false;
				this.MoveFocus(tr);

				e.Handled = true;
			}
		}
	}
}
