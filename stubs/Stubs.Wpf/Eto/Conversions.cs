// Stands in for Eto.Platform.Wpf (Eto.Conversions): mnemonics between Eto's form ("&File", "&&"
// for a plain ampersand) and WPF's form ("_File", "__" for a plain underscore).
using System.Text;

namespace Eto
{
	public static class Conversions
	{
		public static string ToPlatformMnemonic(string value)
		{
			if (value == null)
				return null;
			var sb = new StringBuilder(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				var c = value[i];
				if (c == '_')
					sb.Append("__");
				else if (c == '&' && i + 1 < value.Length && value[i + 1] == '&')
				{
					sb.Append('&');
					i++;
				}
				else if (c == '&')
					sb.Append('_');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		public static string ToEtoMnemonic(string value)
		{
			if (value == null)
				return null;
			var sb = new StringBuilder(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				var c = value[i];
				if (c == '&')
					sb.Append("&&");
				else if (c == '_' && i + 1 < value.Length && value[i + 1] == '_')
				{
					sb.Append('_');
					i++;
				}
				else if (c == '_')
					sb.Append('&');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
