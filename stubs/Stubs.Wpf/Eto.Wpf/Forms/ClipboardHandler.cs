// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.ClipboardHandler): Eto's clipboard on the WPF
// clipboard.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;

namespace Eto.Wpf.Forms
{
	public class ClipboardHandler : WidgetHandler<Clipboard>, Clipboard.IHandler
	{
		public virtual string Text
		{
			get => sw.Clipboard.ContainsText() ? sw.Clipboard.GetText() : null;
			set
			{
				if (value == null)
					sw.Clipboard.Clear();
				else
					sw.Clipboard.SetText(value);
			}
		}

		public virtual string Html
		{
			get => sw.Clipboard.ContainsText(sw.TextDataFormat.Html) ? sw.Clipboard.GetText(sw.TextDataFormat.Html) : null;
			set => sw.Clipboard.SetText(value, sw.TextDataFormat.Html);
		}

		public virtual Image Image
		{
			get
			{
				var source = sw.Clipboard.GetImage();
				if (source == null)
					return null;
				var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
				encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
				var stream = new MemoryStream();
				encoder.Save(stream);
				stream.Position = 0;
				return new Bitmap(stream);
			}
			set => sw.Clipboard.SetImage(value.ToWpf() as System.Windows.Media.Imaging.BitmapSource);
		}

		public virtual Uri[] Uris
		{
			get => sw.Clipboard.ContainsFileDropList() ? sw.Clipboard.GetFileDropList().Cast<string>().Select(f => new Uri(f)).ToArray() : null;
			set
			{
				var list = new StringCollection();
				list.AddRange(value.Select(u => u.LocalPath).ToArray());
				sw.Clipboard.SetFileDropList(list);
			}
		}

		public virtual string[] Types => sw.Clipboard.GetDataObject()?.GetFormats() ?? new string[0];

		public virtual bool ContainsText => sw.Clipboard.ContainsText();

		public virtual bool ContainsHtml => sw.Clipboard.ContainsText(sw.TextDataFormat.Html);

		public virtual bool ContainsImage => sw.Clipboard.ContainsImage();

		public virtual bool ContainsUris => sw.Clipboard.ContainsFileDropList();

		public virtual void SetString(string value, string type) => sw.Clipboard.SetData(type, value);

		public virtual void SetData(byte[] value, string type) => sw.Clipboard.SetData(type, new MemoryStream(value));

		public virtual string GetString(string type) => sw.Clipboard.GetData(type) as string;

		public virtual bool Contains(string type) => sw.Clipboard.ContainsData(type);

		public virtual byte[] GetData(string type)
		{
			switch (sw.Clipboard.GetData(type))
			{
				case byte[] bytes: return bytes;
				case MemoryStream stream: return stream.ToArray();
				case string text: return System.Text.Encoding.UTF8.GetBytes(text);
				default: return null;
			}
		}

		public virtual void Clear() => sw.Clipboard.Clear();

		public virtual void SetObject(object value, string type) => sw.Clipboard.SetData(type, value);

		public virtual bool TrySetObject(object value, string type)
		{
			try
			{
				sw.Clipboard.SetData(type, value);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public virtual T GetObject<T>(string type) => sw.Clipboard.GetData(type) is T value ? value : default;

		public virtual object GetObject(string type) => sw.Clipboard.GetData(type);

		public virtual object GetObject(string type, Type objectType)
		{
			var value = sw.Clipboard.GetData(type);
			return objectType.IsInstanceOfType(value) ? value : null;
		}

		public virtual bool TryGetObject(string type, Type objectType, out object value)
		{
			value = GetObject(type, objectType);
			return value != null;
		}
	}
}
