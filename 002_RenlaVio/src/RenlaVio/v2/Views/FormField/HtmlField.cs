/*
 * Builds an HTML editor form field with a title label, reusing cached controls when the cache has
 * them. InitControls either takes the label and editor from Cache under Key and strips their old
 * bindings, or creates and styles new ones. It then binds both to the field's title, data,
 * visibility, enabled and focus state. Bindings on the editor are collected in TempBindings so
 * that a later reuse can remove them. The Add extension initialises the field and lays out the
 * editor panel, a title row with the expand button, and the editor itself, sizing the editor by
 * column count.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;

using Prilatix;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenlaVio.v2.Views.FormField
{
	public class HtmlField : FieldBase
	{
		HtmlEditBox htmlEditor;
		FormLabel titleLbl2;

		public HtmlEditBox HtmlEditBox => htmlEditor;
		public FormLabel TitleLbl2 => titleLbl2;


		protected override Control FormControl => htmlEditor;
		public Action<Attachment> ImageUploadedAction { get; set; }
		public Action<string> ImageRemovedAction { get; set; }

		public bool AlignbTitleLeft { get; set; }

		protected override void InitControls()
		{
			
			// Cached arrays hold the title label at index 0 and the editor at index 1, matching
			// the array built in the else branch.
			if (Cache != null && Cache.TryGetValue(Key, out var o))
			{
				titleLbl = o[0] as FormLabel;
				htmlEditor = o[1] as HtmlEditBox;

				// Old bindings must go before rebinding, or the reused controls would still follow
				// the previous field's properties.
				titleLbl.Unbind();
				foreach (var b in htmlEditor.TempBindings)
				{
					b.Unbind();
					htmlEditor.Bindings.Remove(b);
				}
				htmlEditor.TempBindings.Clear();
				htmlEditor.Html = "";

				Controls = o;
			}
			else
			{
				titleLbl = CreateTitleLabel();
				titleLbl2 = CreateTitleLabel();

				titleLbl.VerticalAlignment = VerticalAlignment.Center;
				titleLbl.TextAlignment = TextAlignment.Right;
				titleLbl.Width = 150;
				titleLbl.Height = 35;

				if (AlignbTitleLeft)
				{
					titleLbl.TextAlignment = TextAlignment.Left;
					titleLbl.Width = -1;
				}

				titleLbl2.VerticalAlignment = VerticalAlignment.Center;
				// In Eto a width of -1 lets the label size itself to its content.
				titleLbl2.Width = -1;
				titleLbl2.Height = 35;
				titleLbl2.TextColor = Colors.Transparent;

				htmlEditor = new HtmlEditBox()
				{
					TextColor = TextColor,
					Font = Font,
					BackgroundColor = BackgroundColor,
					EnabledBackgroudnColor = FocusedBackgroundColor,
					DisabledBackgroundColor = BackgroundColor,
					Visible = Visible,
					Key = Key,
				};

				Controls = new Control[] { titleLbl, htmlEditor, };
			}

			htmlEditor.ImageUploadedAction = ImageUploadedAction;
			htmlEditor.ImageRemovedAction = ImageRemovedAction;

			titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
			titleLbl.Bind(c => c.Visible, this, m => m.Visible);

			// Two-way link between the editor's IsFroalaHidden and the title label's visibility.
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.IsFroalaHidden, titleLbl, c => c.Visible, DualBindingMode.TwoWay));
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.Placeholder, this, m => m.ViewTitle));
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.Html, this, m => m.Data));
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.Visible, this, m => m.Visible));

			htmlEditor.TempBindings.Add(htmlEditor.HtmlBtn.Bind(c => c.Visible, this, m => m.Visible));
			htmlEditor.TempBindings.Add(htmlEditor.ExpandBtn.Bind(c => c.Visible, this, m => m.Visible));
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.Enabled, this, m => m.Enabled));
			htmlEditor.TempBindings.Add(htmlEditor.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus));
		}
	}

	static class HtmlFieldExtenions
	{
		public static void Add(this HtmlField formField, DynamicLayout layout, int numOfEmptyCols = 1)
		{
			formField.Init(-1);
			// A title label already parented to this layout means the field was added before, so
			// nothing is added twice.
			if (formField.TitleLbl.Parent != layout)
			{
				layout.BeginVertical(FieldBase.FieldPadding);
				layout.Add(formField.HtmlEditBox.HtmlEditorPanel, true, false);
				layout.EndVertical();

				// With two columns the width is 250*2 + 150 = 650 in a layout whose int Tag
				// exceeds 1, otherwise 150*2 + 150 = 450; a count below 1 is treated as 1.
				numOfEmptyCols = Math.Max(1, numOfEmptyCols);
				if (layout.Tag is int tag && tag > 1)
				{
					formField.HtmlEditBox.Width = (250 * numOfEmptyCols) + ((numOfEmptyCols - 1) * 150);
				}
				else
				{
					formField.HtmlEditBox.Width = (150 * numOfEmptyCols) + ((numOfEmptyCols - 1) * 150);
				}

				layout.BeginVertical(new Padding(formField.AlignbTitleLeft ? 10 : 0, 0, 15, 0), new Size(5, 0));
					layout.BeginHorizontal();
						layout.Add(formField.TitleLbl, false, true);
						layout.AddSpace(true, false);
						layout.Add(formField.HtmlEditBox.ExpandBtn, false, true);
					layout.EndHorizontal();
				layout.EndVertical();

				layout.BeginVertical(FieldBase.FieldPadding);
					layout.Add(formField.HtmlEditBox, false, false);
					if (numOfEmptyCols > 1)
					{
						layout.AddSpace(false, false);
					}
				layout.EndVertical();
			}
		}
	}
}
