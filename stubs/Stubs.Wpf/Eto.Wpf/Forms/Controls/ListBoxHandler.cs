// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.ListBoxHandler): an Eto list box on a
// WPF ListBox.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swd = System.Windows.Data;

namespace Eto.Wpf.Forms.Controls
{
	public class ListBoxHandler : WpfControl<swc.ListBox, ListBox, ListBox.ICallback>, ListBox.IHandler
	{
		IEnumerable<object> store;
		BorderType border = BorderType.Bezel;

		public ListBoxHandler()
		{
			Control = new swc.ListBox();
			var text = new sw.FrameworkElementFactory(typeof(swc.TextBlock));
			text.SetBinding(swc.TextBlock.TextProperty, new swd.Binding { Converter = new ItemTextConverter(() => ItemTextBinding) });
			Control.ItemTemplate = new sw.DataTemplate { VisualTree = text };
			Control.SelectionChanged += (sender, e) => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
			Control.MouseDoubleClick += (sender, e) => Callback.OnActivated(Widget, EventArgs.Empty);
		}

		public virtual IEnumerable<object> DataStore
		{
			get => store;
			set
			{
				store = value;
				Control.ItemsSource = value is INotifyCollectionChanged || value == null ? value : new ObservableCollection<object>(value);
			}
		}

		public virtual int SelectedIndex
		{
			get => Control.SelectedIndex;
			set => Control.SelectedIndex = value;
		}

		public virtual IIndirectBinding<string> ItemTextBinding { get; set; }

		public virtual IIndirectBinding<string> ItemKeyBinding { get; set; }

		/// <summary>
		/// Only stored, so no item shows an image, whereas Eto draws the bound image beside each
		/// item's text.
		/// </summary>
		public virtual IIndirectBinding<Image> ItemImageBinding { get; set; }

		public virtual BorderType Border
		{
			get => border;
			set
			{
				border = value;
				Control.BorderThickness = new sw.Thickness(value == BorderType.None ? 0 : 1);
			}
		}
	}
}
