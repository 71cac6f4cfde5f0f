/*
 * Multi-entry selection form field with a title label, reusing cached controls per Key like the
 * other fields. InitControls clears or creates the entry box and binds its data set, string value
 * and selected integer keys to the field, recording those bindings in TempBindings. The Add
 * extension places the title and box in a row whose start and end are controlled by newRow and
 * rowEnd, so consecutive calls can share one row.
 */
using System;

using Eto.Forms;

using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.FormField
{
	public class MultiEntryField : MultiFieldBase
	{
		MultiEntryBox entryBox;

		public Func<string, IListItem> AddNewRecordFunc { get; set; }

		public MultiEntryBox EntryBox => entryBox;
		public bool ReturnFullObject { get; set; }

		protected override Control FormControl => entryBox;

		public override void LoadData()
		{
			base.LoadData();
			// Explicitly raises a Data change after the base load so that the entry box's
			// SelectedIntKeys binding is refreshed.
			OnPropertyChanged(nameof(Data));
		}

		protected override void InitControls()
		{
			if (Cache != null && Cache.TryGetValue(Key, out var o))
			{
				titleLbl = o[0] as FormLabel;
				entryBox = o[1] as MultiEntryBox;

				titleLbl.Unbind();
				entryBox.UnbindTempBindings();
				// Clears the previous field's selection and items so the reused box starts empty
				// before rebinding.
				entryBox.SelectedIntKeys = null;
				entryBox.ItemSource = null;

				Controls = o;
			}
			else
			{
				titleLbl = CreateTitleLabel(true);
				entryBox = new MultiEntryBox()
				{
					AddNewRecordFunc = AddNewRecordFunc,
					ReturnFullObject = ReturnFullObject,
					TextColor = TextColor,
					Font = Font,
					BackgroundColor = BackgroundColor,
					IsOpenBackgroudnColor = FocusedBackgroundColor,
					IsClosedBackgroundColor = BackgroundColor,
					MinimumSize = new Eto.Drawing.Size(150, 35),
					Width = 250,
					Visible = Visible,
				}.Margin(0, 0, 0, 10);

				Controls = new Control[] { titleLbl, entryBox, };
			}

			titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
			titleLbl.Bind(c => c.Visible, this, m => m.Visible);

			entryBox.TempBindings.Add(entryBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.InovaSource, this, m => m.DataSet));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.StringValue, this, m => m.StringValue));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.Visible, this, m => m.Visible));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.Enabled, this, m => m.Enabled));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus));
			entryBox.TempBindings.Add(entryBox.Bind(c => c.SelectedIntKeys, this, m => m.Data));
		}
	}
	static class MultiEntryFieldExtenions
	{
		public static void Add(this MultiEntryField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
		{
			formField.Init(-1);
			if (formField.TitleLbl.Parent != layout)
			{
				// A call with newRow false continues a row left open by an earlier call whose
				// rowEnd was false; Begin and End calls must balance across those calls.
				if (newRow)
				{
					layout.BeginVertical();
						layout.BeginHorizontal();
				}
					layout.AddCentered(formField.TitleLbl, null, null, false, false, false, false);
					layout.AddCentered(formField.EntryBox, null, null, false, false, false, true);

				if (layout.Tag is int tag && tag > 1)
				{
					formField.EntryBox.Width = 250;
					// Example: ColSpan 3 gives colSpan 2; with numOfEmptyCols 3 the width becomes
					// 250 + 800 = 1050, and one empty column remains to fill.
					var colSpan = formField.ColSpan - 1;
					if (colSpan > 0 && colSpan <= numOfEmptyCols)
					{
						formField.EntryBox.Width = 250 + (400 * colSpan);
						numOfEmptyCols = Math.Max(1, numOfEmptyCols - colSpan);
					}
				}
				else
				{
					formField.EntryBox.Width = 150;
				}

				if (rowEnd)
				{
					formField.FillEmptyCols(layout, numOfEmptyCols);
				   layout.EndHorizontal();
						layout.EndVertical();
				}
			}
		}
	}
}
