/*
 * Builds and caches the grid column layout for contacts. Display functions read a Contact, and
 * edit functions read one of two manager kinds. CreateManagerAction makes a ContactAdvancedManager
 * when the prefix is "advanced" and a ContactManager otherwise. The city, street and zip columns
 * set EditFieldPrefix to "advanced" and cast to the advanced manager, while the customer and name
 * columns cast to ContactManager. Fixed columns come first, followed by one generated column per
 * custom property. Columns builds lazily, and Dispose clears the cache so the next read rebuilds
 * it.
 */
using System;
using static Prilatix.Enums;
namespace Prilatix
{
	public class ContactColumns
	{
		/// <summary>
		/// Cached layout; null until first read and again after Dispose.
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
				SortBy = 3001,
				SortOrder = 3000,
				ColsId = 3004,
				CreateManagerAction = (obj, prefix) =>
				{
					var item = obj as Contact;
					if (item != null)
					{
						// The match is exact; any other prefix, including null, yields a
						// ContactManager.
						if (prefix == "advanced")
						{
							return new ContactAdvancedManager(item);
						}
						else
						{
							return new ContactManager(item);
						}
					}
					return null;
				}
			};
			result.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							// A missing or failing read shows blank instead of throwing, the same
							// pattern every display lambda here follows.
							return item.company_name;
						}
						catch
						{
							return "";
						}
					}
					return "";
				}, true)
			{
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.ObjectQuery,
				DataQuery = new string[] { "Company", "id, name as value", "status=\'A\' and id", "status=\'A\' AND name_nd", "ORDER BY name ASC" },
				altKey = "Company.id",
				DataType = DataType.Number,
				GetId = arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						return item.id_company;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						// Casts to the basic manager; any other manager type gives null and
						// therefore no edit field.
						var item = manager as ContactManager;
						if (item != null)
						{
							return item.Customer;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Contact.first_name", Language.Translate("contact_basic_name_lbl"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							return item.first_name;
						}
						catch
						{
							return "";
						}
					}
					return "";
				}, true)
			{
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContactManager;
						if (item != null)
						{
							return item.Name;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Contact.last_name", Language.Translate("contact_basic_surname_lbl"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							return item.last_name;
						}
						catch
						{
							return "";
						}
					}
					return "";
				}, true)
			{
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContactManager;
						if (item != null)
						{
							return item.Surname;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Contact.city", Language.Translate("customer_basic_city_lbl"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							return item.city;
						}
						catch
						{
							return "";
						}
					}
					return "";
				}, true)
			{
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditFieldPrefix = "advanced",
				EditField = manager =>
				{
					if (manager != null)
					{
						// Only a ContactAdvancedManager yields a field here; anything else returns
						// null.
						var item = manager as ContactAdvancedManager;
						if (item != null)
						{
							return item.City;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Contact.street", Language.Translate("customer_basic_street_lbl"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							return item.street;
						}
						catch
						{
							return "";
						}
					}
					return "";
				}, true)
			{
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditFieldPrefix = "advanced",
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContactAdvancedManager;
						if (item != null)
						{
							return item.Street;
						}
					}
					return null;
				}
			});
			result.Columns.Add(new TextColumn("Contact.zip", Language.Translate("customer_basic_zip_lbl"), arg =>
				{
					var item = arg as Contact;
					if (item != null)
					{
						try
						{
							return item.zip;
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
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditFieldPrefix = "advanced",
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContactAdvancedManager;
						if (item != null)
						{
							return item.PostalCode;
						}
					}
					return null;
				}
			});

			// Custom properties are appended after the fixed columns, in the order
			// GetTypeProperties returns them. Each one is generated with the same "advanced"
			// string that CreateManagerAction recognizes.
			foreach (var prop in CustomPropertyColumns.GetTypeProperties(0, 17))
			{
				result.Columns.Add(ObjectProperties.GenerateColumn(prop, false, "Contact", "ContactProperties", "advanced", null));
			}

			return result;
		}
	}
}
