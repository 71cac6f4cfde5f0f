/*
 * Tag is a SQLite row, and nodes links tags into an in-memory tree that is not stored. The static
 * helpers walk a list of trees depth first. They collect ids, count tags, find a tag by its
 * preorder position, and set selection flags. On the tag acted on, selected is the checked state;
 * selected2nd marks ancestors and descendants touched by a change. SelectTag updates the tag, then
 * its descendants through SelectChilds, then its ancestors through SelectParents, using the full
 * list to find parents by parent_id.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
	public class Tag : IDatabaseObject
	{
		public const string custom_tag = "custom-tag";
		public const string customer_category = "customer-category";
		public const string customer_contact_category = "customer-contact-category";
		public const string customer_type = "customer-type";
		public const string customer_categorization = "customer-categorization";
        public const string request_catalog_category = "request-catalog-category";
        public int admin_id { get; set; }
		public string icon_black { get; set; }
		public string icon_white { get; set; }
		public int id { get; set; }
		[Ignore]
		[JsonIgnore]
		public int level { get; set; }
		public int main_tag { get; set; }
		public String name { get; set; }
        /// <summary>
        /// Not stored; callers build the tree before using the helpers.
        /// </summary>
        [Ignore]
		public List<Tag> nodes { get; set; }
		public int? parent_id { get; set; }
		public string request_add { get; set; }
		public int rights { get; set; }
		[Ignore]
		[JsonIgnore]
		public bool selected { get; set; }
		[Ignore]
		[JsonIgnore]
		public bool selected2nd { get; set; }
		public string slug { get; set; }
		public class Custom
		{
			public object id { get; set; }
			public bool isTag { get; set; }
			public String name { get; set; }
			public bool ShouldSerializeisTag()
			{
				return this.isTag;
			}
		}

		/// <summary>
		/// Adds ids in preorder and skips duplicates. When a list is passed in, that same list is
		/// filled and returned.
		/// </summary>
		public static List<Int32> GetAllNodes(List<Tag> items, List<int> selected = null)
		{
			if (items == null)
			{
				return new List<Int32>();
			}
			if (selected == null)
				selected = new List<int>();
			foreach (Tag tag in items)
			{
				if (!selected.Contains(tag.id))
				{
					selected.Add(tag.id);
				}
				if (tag.nodes != null)
				{
					GetAllNodes(tag.nodes, selected);
				}
			}
			return selected;
		}
		/// <summary>
		/// Counts tags at every depth. For example, a root with two children, one of which has one
		/// child, gives 4.
		/// </summary>
		public static int GetCount(List<Tag> items)
		{
			if (items == null)
			{
				return 0;
			}
			int count = 0;
			foreach (Tag tag in items)
			{
				count++;
				if (tag.nodes != null)
				{
					count += GetCount(tag.nodes);
				}
			}
			return count;
		}
		public static List<Int32> GetSelectedTags(List<Tag> items, List<int> selected = null)
		{
			if (items == null)
			{
				return new List<Int32>();
			}
			if (selected == null)
				selected = new List<int>();
			foreach (Tag tag in items)
			{
				if (tag.selected && !selected.Contains(tag.id))
				{
					selected.Add(tag.id);
				}
				if (tag.nodes != null)
				{
					GetSelectedTags(tag.nodes, selected);
				}
			}
			return selected;
		}
		/// <summary>
		/// position is a zero-based preorder index over the whole tree, and the found tag gets its
		/// depth in level, starting at 0. For example, with [A(B, C), D] the indexes are A 0, B 1,
		/// C 2, D 3.
		/// </summary>
		public static Tag GetTag(int position, List<Tag> items, int level = -1)
		{
			if (items == null)
			{
				return null;
			}
			level++;
			int pos = position;
			foreach (Tag tag in items)
			{
				if (pos == 0)
				{
					tag.level = level;
					return tag;
				}
				pos--;
				if (tag.nodes != null)
				{
					Tag found = GetTag(pos, tag.nodes, level);
					if (found != null)
					{
						return found;
					}
					// The recursive call got pos by value, so the subtree's size is subtracted
					// here. For position 3: pos drops to 2 after A and then by A's 2 children to
					// 0, so D is returned.
					pos -= GetCount(tag.nodes);
				}
			}
			return null;
		}
		/// <summary>
		/// fullList keeps the top-level list so ancestors can be found from inside a subtree. When
		/// it is null, the items list given here is used.
		/// </summary>
		public static void SelectTag(int id, List<Tag> items, bool enabled, bool state, List<Tag> fullList = null, bool ignoreChilds = false)
		{
			if (items == null)
			{
				return;
			}
			if (fullList == null)
			{
				fullList = items;
			}
			foreach (Tag tag in items)
			{
				if (tag.id == id)
				{
					// A direct change (state false) sets selected and marks selected2nd only when
					// unchecking while some descendant is still checked. A change passed down to
					// children (state true) sets only selected2nd, and only on a tag that is not
					// checked and has no checked descendant.
					if (!state)
					{
						tag.selected = enabled;
						tag.selected2nd = (!enabled && HasEnabledChilds(tag));
					}
					else if (!HasEnabledChilds(tag) && !tag.selected)
					{
						tag.selected2nd = enabled;
						tag.selected = false;
					}
					// With ignoreChilds, only the matching tag changes and neither its descendants
					// nor its ancestors are updated.
					if (!ignoreChilds)
					{
						SelectChilds(tag, enabled);
						SelectParents(tag, fullList, enabled, fullList);
					}
					return;
				}
				if (tag.nodes != null)
				{
					SelectTag(id, tag.nodes, enabled, false, fullList, ignoreChilds);
				}
			}
		}
		/// <summary>
		/// Each id is handled as a direct check, in list order.
		/// </summary>
		public static void SetSelectedTags(List<Tag> items, List<int> selected, bool ignoreChilds = false)
		{
			foreach (int tagId in selected)
			{
				SelectTag(tagId, items, true, false, null, ignoreChilds);
			}
		}
		/// <summary>
		/// Looks at selected only, at any depth; selected2nd does not count.
		/// </summary>
		private static bool HasEnabledChilds(Tag tag)
		{
			if (tag.nodes != null)
			{
				foreach (Tag node in tag.nodes)
				{
					if (node.selected)
					{
						return true;
					}
					if (node.nodes != null && HasEnabledChilds(node))
					{
						return true;
					}
				}
			}
			return false;
		}
		private static bool HasEnabledParents(Tag tag, List<Tag> items, bool enabled, List<Tag> fullList)
		{
			try
			{
				int parent_id = Convert.ToInt32(tag.parent_id);
				foreach (Tag item in items)
				{
					if (item.id == parent_id)
					{
						return item.selected;
					}
					if (item.nodes != null && HasEnabledParents(tag, item.nodes, enabled, fullList))
					{
						return true;
					}
				}
			}
			catch { return false; }
			return false;
		}
		private static void SelectChilds(Tag tag, bool enabled)
		{
			if (tag.nodes != null)
			{
				foreach (Tag node in tag.nodes)
				{
					// The children's own list serves as fullList here, so ancestor updates started
					// from a child search only within that list.
					SelectTag(node.id, tag.nodes, enabled, true);
				}
			}
		}
		private static void SelectParents(Tag tag, List<Tag> items, bool enabled, List<Tag> fullList)
		{
			if (items == null)
			{
				return;
			}
			try
			{
				// A null parent_id converts to 0, so a top-level tag looks for a parent with id 0.
				int parent_id = Convert.ToInt32(tag.parent_id);
				foreach (Tag item in items)
				{
					if (item.id == parent_id)
					{
						// The parent stays marked when it is being enabled or when it still has a
						// checked descendant. The update then goes on upward from the parent
						// through fullList.
						item.selected2nd = (enabled || HasEnabledChilds(item));
						SelectParents(item, fullList, enabled, fullList);
						return;
					}
					if (item.nodes != null)
					{
						SelectParents(tag, item.nodes, enabled, fullList);
					}
				}
			}
			catch { }
		}
	}
}
