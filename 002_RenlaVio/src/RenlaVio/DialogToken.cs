/*
 * Token picker dialog that filters a fixed in-memory list rather than a remote source. The
 * constructor stores the list and runs the first search, so dataset must not be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
	public class DialogToken : DialogTokenBase
	{
		protected List<InovaObject> Values { get; set; }

		public DialogToken(Control parentView, List<InovaObject> dataset, List<InovaObject> selectedObjects, bool allowMultipleTokens = true, bool allowDuplicates = false, bool hasPositiveButton = false) : base(parentView, selectedObjects, allowMultipleTokens, allowDuplicates, hasPositiveButton)
		{
			Values = dataset;

			PerformSearch();
		}

		protected override void PerformSearch()
		{
			if (string.IsNullOrEmpty(AutoCompleteTextView.Text))
			{
				ValuesSearch = Values;
			}
			else
			{
				var searchFor = AutoCompleteTextView.Text.ToLower();

				searchFor = StringUtils.RemoveDiacritics(searchFor);

				// Matching ignores case and diacritics on both sides and is a substring test; for
				// example, typing "cafe" matches "Café Noir".
				ValuesSearch = Values
					.Where(arg => StringUtils.RemoveDiacritics(arg.value.ToLower()).Contains(searchFor))
					 .ToList();
			}

			Table.Items.Clear();

			var items = new List<IListItem>();

			foreach (var v in ValuesSearch)
			{
				items.Add(new ListItem()
				{
					Key = v.id.ToString(),
					Text = v.value
				});
			}

			Table.Items.AddRange(items);

			// An empty result shows one keyless placeholder row.
			if (Table.Items is null || Table.Items.Count == 0)
			{
				Table.Items.Add(new ListItem()
				{
					Text = Language.Translate("cm_no_items_filter")
				});
			}

			if (!allowMultipleTokens)
			{
				try
				{
					// In single-token mode the current token's row is preselected. With no tokens,
					// the exception is swallowed.
					Table.SelectedKey = Tokens[0].id.ToString();
				}
				catch { }
			}
		}

		/// <summary>
		/// Nothing is loaded on scroll; every entry already comes from Values.
		/// </summary>
		protected override void ScrolledToEnd()
		{
			
		}
	}


}
