/*
 * Select field variant plus a layout helper that places its title and select box in one padded
 * horizontal row, skipping the add when the title is already a child of the layout.
 */
using System;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;

using RenlaVio.v2.IStyle;
using RenlaVio.v2.Controls;



namespace RenlaVio.v2.Views.FormField
{
	public class JaltavoField : SelectField
	{
		public JaltavoField()
		{
		}
	}

	static class JaltavoFieldExtenions
	{
		public static void Add(this JaltavoField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
		{
			formField.Init(-1);
			if (!(layout.Children.Contains(formField.TitleLbl)))
			{
				// Same sizing as the HTML field: with one column the box is 250 wide when the
				// layout Tag exceeds 1, else 150.
				numOfEmptyCols = Math.Max(1, numOfEmptyCols);
				if (layout.Tag is int tag && tag > 1)
				{
					formField.SelectBox.Width = (250 * numOfEmptyCols) + ((numOfEmptyCols - 1) * 150);
				}
				else
				{
					formField.SelectBox.Width = (150 * numOfEmptyCols) + ((numOfEmptyCols - 1) * 150);
				}

				layout.BeginVertical(FieldBase.FieldPadding);
				{
					layout.BeginHorizontal();
					{
						layout.Add(formField.TitleLbl, false, true);
						layout.Add(formField.SelectBox, false, false);
						if (numOfEmptyCols > 1)
						{
							layout.AddSpace(false, false);
						}
					}
					layout.EndHorizontal();
				}
				layout.EndVertical();
			}
		}
	}
}
