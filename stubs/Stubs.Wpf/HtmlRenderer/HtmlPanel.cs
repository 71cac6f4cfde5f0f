// Stands in for HtmlRenderer.WPF (TheArtOfDev.HtmlRenderer.WPF.HtmlPanel and its event types): a
// panel that holds an HTML document and its scroll bars; the document is shown as its text.
using System;
using System.Text.RegularExpressions;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swcp = System.Windows.Controls.Primitives;

namespace TheArtOfDev.HtmlRenderer.Core.Entities
{
	public sealed class HtmlImageLoadEventArgs : EventArgs
	{
		readonly Action<object> callback;

		public HtmlImageLoadEventArgs(string src, Action<object> callback)
		{
			Src = src;
			this.callback = callback;
		}

		public string Src { get; }

		public void Callback(object image) => callback?.Invoke(image);
	}

	public sealed class HtmlRenderErrorEventArgs : EventArgs
	{
		public HtmlRenderErrorEventArgs(string message, Exception exception)
		{
			Message = message;
			Exception = exception;
		}

		public string Message { get; }

		public Exception Exception { get; }
	}
}

namespace TheArtOfDev.HtmlRenderer.WPF
{
	using TheArtOfDev.HtmlRenderer.Core.Entities;

	public class RoutedEventArgs<T> : sw.RoutedEventArgs where T : class
	{
		public RoutedEventArgs(sw.RoutedEvent routedEvent, T data) : base(routedEvent)
		{
			Data = data;
		}

		public T Data { get; }
	}

	public delegate void RoutedEventHandler<T>(object sender, RoutedEventArgs<T> args) where T : class;

	public class HtmlPanel : swc.Control
	{
		protected readonly swcp.ScrollBar _verticalScrollBar = new swcp.ScrollBar { Orientation = swc.Orientation.Vertical };
		protected readonly swcp.ScrollBar _horizontalScrollBar = new swcp.ScrollBar { Orientation = swc.Orientation.Horizontal };
		readonly swc.TextBlock textBlock = new swc.TextBlock { TextWrapping = sw.TextWrapping.Wrap };
		string text;

		public HtmlPanel()
		{
			var grid = new swc.Grid();
			grid.ColumnDefinitions.Add(new swc.ColumnDefinition());
			grid.ColumnDefinitions.Add(new swc.ColumnDefinition { Width = sw.GridLength.Auto });
			grid.RowDefinitions.Add(new swc.RowDefinition());
			grid.RowDefinitions.Add(new swc.RowDefinition { Height = sw.GridLength.Auto });
			swc.Grid.SetColumn(_verticalScrollBar, 1);
			swc.Grid.SetRow(_horizontalScrollBar, 1);
			grid.Children.Add(textBlock);
			grid.Children.Add(_verticalScrollBar);
			grid.Children.Add(_horizontalScrollBar);
			AddVisualChild(grid);
			content = grid;
		}

		readonly swc.Grid content;

		protected override int VisualChildrenCount => 1;

		protected override sw.Media.Visual GetVisualChild(int index) => content;

		protected override sw.Size MeasureOverride(sw.Size constraint)
		{
			content.Measure(constraint);
			return content.DesiredSize;
		}

		protected override sw.Size ArrangeOverride(sw.Size arrangeBounds)
		{
			content.Arrange(new sw.Rect(arrangeBounds));
			return arrangeBounds;
		}

		/// <summary>
		/// Neither this event nor RenderError is ever raised in this stub, unlike HtmlRenderer,
		/// which raises them for image loads and render errors.
		/// </summary>
		public event RoutedEventHandler<HtmlImageLoadEventArgs> ImageLoad;

		public event RoutedEventHandler<HtmlRenderErrorEventArgs> RenderError;

		public string BaseStylesheet { get; set; }

		public bool IsContextMenuEnabled { get; set; } = true;

		/// <summary>
		/// The HTML document; the panel shows its text without the markup.
		/// </summary>
		public string Text
		{
			get => text;
			set
			{
				text = value;
				// The markup is stripped by a regex and its entities decoded, so plain wrapped
				// text is shown; HtmlRenderer lays out and renders the HTML itself.
				textBlock.Text = value == null ? null : System.Net.WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]*>", string.Empty));
			}
		}

		public string SelectedText => null;
	}
}
