/*
 * Base for multi-value fields that adds a column span and change-checked Data.
 */
using Eto.Forms;
using Newtonsoft.Json;

namespace RenlaVio.v2.Views.FormField
{
	public abstract class MultiFieldBase : FieldBase, IColSpanField
	{
		public override object Data
		{
			get => _data;
			set
			{
				// Compares the JSON forms, so collections with equal content count as unchanged
				// and raise nothing.
				if (JsonConvert.SerializeObject(_data) != JsonConvert.SerializeObject(value))
				{
					_data = value;

					Application.Instance.Invoke(() =>
					{
						OnPropertyChanged(nameof(Data));
					});
				}
			}
		}

		public int ColSpan { get; set; } = 1;
	}
}
