// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.WpfPanel and EtoBorder): handlers of Eto panels,
// which host their content in a WPF Border inside the native control.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms
{
	public class EtoBorder : swc.Border, IEtoWpfControl
	{
		public IWpfFrameworkElement Handler { get; set; }

		protected override sw.Size MeasureOverride(sw.Size constraint) =>
			Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
	}

	public abstract class WpfPanel<TControl, TWidget, TCallback> : WpfContainer<TControl, TWidget, TCallback>, Panel.IHandler
		where TControl : sw.FrameworkElement
		where TWidget : Panel
		where TCallback : Panel.ICallback
	{
		Control content;
		Size minimumSize;
		readonly swc.Border border = new swc.Border { SnapsToDevicePixels = true };

		/// <summary>
		/// The border that holds the content and carries the padding.
		/// </summary>
		public swc.Border ContentBorder => border;

		protected override void Initialize()
		{
			base.Initialize();
			SetContainerContent(border);
		}

		public abstract void SetContainerContent(sw.FrameworkElement content);

		public virtual Control Content
		{
			get => content;
			set
			{
				content = value;
				border.Child = value?.ToNative(true);
			}
		}

		public virtual Padding Padding
		{
			get => border.Padding.ToEto();
			set => border.Padding = value.ToWpf();
		}

		public virtual Size MinimumSize
		{
			get => minimumSize;
			set
			{
				minimumSize = value;
				ContainerControl.MinWidth = Math.Max(0, value.Width);
				ContainerControl.MinHeight = Math.Max(0, value.Height);
			}
		}
	}
}
