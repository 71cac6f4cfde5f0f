/*
 * Backs an Eto FlexLayout with a WPF WrapPanel, so added controls flow left to right and wrap onto
 * new lines. The panel sends measurement through this handler, which lets Eto sizing rules take
 * part in layout.
 */
namespace RenlaVio.Win.Controls
{
	using RenlaVio.v2.Controls;
	using Eto.Forms;
	using Eto.Wpf;
	using System;
	using System.Windows;
	using System.Windows.Controls;
	internal class FlexLayoutHandler : Eto.Wpf.Forms.WpfFrameworkElement<System.Windows.Controls.WrapPanel, v2.Controls.FlexLayout, Eto.Forms.Control.ICallback>, v2.Controls.FlexLayout.IHandler
	{
		EtoWrapPanel wrapPanel;
		public EtoWrapPanel WrapPanel { get => wrapPanel; }

		public FlexLayoutHandler()
		{
			// The panel keeps a back-reference to this handler so that MeasureOverride can
			// delegate to it.
			Control = wrapPanel = new EtoWrapPanel()
			{
				Handler = this,
				Focusable = false,
				Background = System.Windows.Media.Brushes.Transparent
			};
		}

		public override Eto.Drawing.Color BackgroundColor
		{
			get { return Control.Background.ToEtoColor(); }
			set { Control.Background = value.ToWpfBrush(Control.Background); }
		}

		public Eto.Forms.ContextMenu ContextMenu { get; set; }

		public Eto.Drawing.Size ClientSize { get; set; }

		public bool RecurseToChildren => true;

		public override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		public override void OnUnLoad(EventArgs e)
		{
			base.OnUnLoad(e);
		}

		public void Add(Eto.Forms.Control control)
		{
			// ToNative(true) produces the WPF element for the Eto control, and that element is
			// added to the panel.
			var element = control.ToNative(true);
			wrapPanel.Children.Add(element);
		}

		public void Remove(Eto.Forms.Control control)
		{
			var element = control.ToNative();
			wrapPanel.Children.Remove(element);
		}

		public void Clear()
		{
			wrapPanel.Children.Clear();
		}

		/// <summary>
		/// When no handler is set, the panel measures itself with the plain WrapPanel logic.
		/// </summary>
		public class EtoWrapPanel : WrapPanel
		{
			public Eto.Wpf.Forms.IWpfFrameworkElement Handler { get; set; }
			protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
			{
				return Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
			}
		}
	}
}
