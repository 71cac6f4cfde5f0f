/*
 * Builds and caches the grid column layout for announcements. Each column pairs a function that
 * turns an Announcement into display text with filter settings, and editable columns add an
 * EditField that picks the matching property from an AnnouncementManager. Columns builds the
 * layout on first read, and Dispose drops it so the next read rebuilds it. The type and category
 * lists are loaded once per build and captured by the lookup columns, so changes to them appear
 * only after Dispose and a rebuild. CreateManagerAction ignores its prefix and wraps any
 * Announcement in an AnnouncementManager.
 */
using static Prilatix.Enums;
using ValroRo;
using System;

namespace Prilatix
{
	public static class AnnouncementColumns
	{
		/// <summary>
		/// Cached layout; null until Columns is first read and again after Dispose.
		/// </summary>
		static ColumnsConfig _columns;
		public static void Dispose()
		{
			_columns = null;
		}
		public static ColumnsConfig Columns
		{
			get
			{
				if (_columns == null)
				{
					_columns = Create();
				}
				return _columns;
			}
		}

		public static ColumnsConfig Create()
		{
			var result = new ColumnsConfig
			{
				SortBy = 14001,
				SortOrder = 14000,
				ColsId = 14002,
				CreateManagerAction = (obj, prefix) =>
				{
					var item = obj as Announcement;
					// Objects that are not Announcements get null, so no manager is created for
					// them.
					if (item != null)
					{
						return new AnnouncementManager(item);
					}
					return null;
				}
			};

			// Loaded here, outside the lambdas, so every cell lookup reuses the same lists instead
			// of calling EnumManager once per row.
			var types = EnumManager.AnnouncementTypes(-1, false);
			var categories = EnumManager.AnnouncementCategories(-1, false);

			result.Columns.Add(new TextColumn("Announcement.title",
													Language.Translate("prilatix_wall_title"), arg =>
			{
				// A row that is not an Announcement, or an exception while reading the field,
				// yields an empty string instead of propagating.
				var item = arg as Announcement;
				if (item != null)
				{
					try
					{
						return item.title;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				DefaultWidth = 120,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.Title;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Announcement.description",
													Language.Translate("prilatix_default_post_content"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					try
					{
						// The description goes through StringUtils.HtmlConvert before display; a
						// failure in that conversion shows as blank.
						return StringUtils.HtmlConvert(item.description);
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				DefaultWidth = 200,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.Description;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("User.name",
	Language.Translate("prilatix_default_created_by"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					try
					{
						return item.user_name;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// The cell shows user_name, but the column is declared as Number with altKey
				// User.id and draws its filter options from a query on User. It has no GetId or
				// EditField, so it is not edited through a manager.
				Enabled = true,
				FilterType = FilterType.ObjectQuery,
				DataQuery = new string[] { "User", "id, name as value", "status=\'A\' and id", "status=\'A\' AND name_nd", "ORDER BY name ASC" },
				altKey = "User.id",
				DataType = DataType.Number,
			});

			result.Columns.Add(new TextColumn("Announcement.start_date",
	Language.Translate("task_date_start_lbl"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					// Year 1 is the default DateTime value (MinValue), used here to mean no date,
					// so an unset start shows blank instead of a formatted date.
					if (item.start_date.Year == 1)
					{
						return "";
					}
					try
					{
						return DateTimeHelper.DateWithTime(item.start_date);
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.StartDate;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Announcement.end_date",
	Language.Translate("task_date_end_lbl"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					if (item.end_date.Year == 1)
					{
						return "";
					}
					try
					{
						return DateTimeHelper.DateWithTime(item.end_date);
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.EndDate;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Announcement.category_id",
				Language.Translate("prilatix_wall_category"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					try
					{
						// Linear search of the category list. An id with no match falls through to
						// the empty string below; for example, category_id 7 shows blank when the
						// list holds only ids 1 to 5.
						foreach (var category in categories)
						{
							if (item.category_id == (int)category.id)
							{
								return category.value;
							}
						}
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.Object,
				DataSet = categories,
				DataType = DataType.Number,
				GetId = arg =>
				{
					var item = arg as Announcement;
					if (item != null)
					{
						return item.category_id;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.Category;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Announcement.type_id",
				Language.Translate("cdeks_wall_type"), arg =>
			{
				var item = arg as Announcement;
				if (item != null)
				{
					try
					{
						// Same lookup as categories, with a blank result when no type matches
						// type_id.
						foreach (var type in types)
						{
							if (item.type_id == (int)type.id)
							{
								return type.value;
							}
						}
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.Object,
				DataSet = types,
				DataType = DataType.Number,
				GetId = arg =>
				{
					var item = arg as Announcement;
					if (item != null)
					{
						return item.type_id;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as AnnouncementManager;
						if (item != null)
						{
							return item.Type;
						}
					}
					return null;
				}
			});
			return result;
		}
	}
}
