/*
 * Builds the column definitions used to list and filter companies, and caches them. The Columns
 * property builds a ColumnsConfig through Create on first read and keeps it until Dispose clears
 * it. Create first resolves three lookup lists (types, categories, groups) from the configured
 * main tags and the Tag table. It then adds text columns for company fields, three tag columns
 * that show the names of matching tags, and one generated column per custom property. The display
 * delegates capture the lookup lists, so they keep the tag names loaded when Create ran.
 */
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Prilatix
{
    public static class CompanyColumns
    {
        /// <summary>
        /// Cached configuration; null means it has not been built yet or was cleared by Dispose.
        /// </summary>
        static ColumnsConfig _columns;

		/// <summary>
		/// Clearing the cache makes the next read of Columns run Create again, so tag lists,
		/// translated headers and ACL flags are evaluated anew.
		/// </summary>
		public static void Dispose(){
			_columns = null;
		}
		/// <summary>
		/// Builds the configuration on the first read and returns the same instance afterwards
		/// until Dispose.
		/// </summary>
		public static ColumnsConfig Columns{
			get {
				if (_columns == null)
				{
					_columns = Create();

				}
				return _columns;
			}

		}
		/// <summary>
		/// Returns a new configuration on every call and does not store it; only the Columns getter
		/// fills the cache.
		/// </summary>
		public static ColumnsConfig Create()
		{
			List<InovaObject> types;
			List<InovaObject> categories;
			List<InovaObject> groups;

			// Each lookup sits in its own try block, so a failure in one leaves only that list
			// empty and the other columns still work.
			try
			{
				// ToList()[0] throws when no tag has slug "customer-type" with main_tag 1, and the
				// catch then turns types into an empty list.
				var types_str = PrilatixApp.Config.Tags.Where(arg=> arg.slug == "customer-type" && arg.main_tag == 1).ToList()[0].nodes;

				
				// Serializing nodes and reading the JSON back converts whatever object nodes holds
				// into a List<Tag>.
				var type_list = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(types_str));
				var type_list_id = Tag.GetAllNodes(type_list);

				// The ids are joined into the SQL text, e.g. ids 3, 7 and 12 give "... where id IN
				// (3,7,12)".
				var tag_unit = PrilatixRepository.Query<Tag>(@"Select * FROM Tag where id IN (" + string.Join(",", type_list_id) + ")");
				// If the query returns null, the ?. makes types null rather than empty; the types
				// display delegate then throws inside its try and shows an empty string.
				types = tag_unit?.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
 

			}
			catch
			{
				types = new List<InovaObject>();

			}


			try
			{
				// Same lookup as for types, keyed on the "customer-category" main tag, and it
				// fills categories.
				var categories_str = PrilatixApp.Config.Tags.Where(arg=> arg.slug == "customer-category" && arg.main_tag == 1).ToList()[0].nodes;

				
				var list = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(categories_str));
				var list_id = Tag.GetAllNodes(list);

				var tag_unit = PrilatixRepository.Query<Tag>(@"Select * FROM Tag where id IN (" + string.Join(",", list_id) + ")");
				categories = tag_unit?.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
 

			}
			catch
			{
				categories = new List<InovaObject>();

			}

			try
			{
				
				// Same lookup again, keyed on "customer-categorization", and it fills groups,
				// which is matched against categorization_id rather than tag_id.
				var groups_str = PrilatixApp.Config.Tags.Where(arg=> arg.slug == "customer-categorization" && arg.main_tag == 1).ToList()[0].nodes;

				
				var list = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(groups_str));
				var list_id = Tag.GetAllNodes(list);

				var tag_unit = PrilatixRepository.Query<Tag>(@"Select * FROM Tag where id IN (" + string.Join(",", list_id) + ")");
				groups = tag_unit?.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
 

			}
			catch
			{
				groups = new List<InovaObject>();

			}




			// A Company gets a CompanyAdvancedManager when the prefix is "advanced" and a
			// CompanyManager otherwise; any other object gets null. The custom property columns at
			// the end are generated with that same "advanced" string.
			ColumnsConfig columns = new ColumnsConfig
			{
				SortBy = 2001,
				SortOrder = 2000,
				ColsId = 2004,
				CreateManagerAction = (obj, prefix) =>
				{
					if (obj is Company company)
					{
						if (prefix == "advanced")
						{
							return new CompanyAdvancedManager(company);
						}
						return new CompanyManager(company);
					}
					return null;
				}

			};

			// Numeric, right-aligned id column. Records whose mobile_sync is New show the
			// translated label instead of their id.
			columns.Columns.Add(new TextColumn("Company.id", Language.Translate("prilatix_default_number"), delegate(object arg) // "IdentificationNumber"
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					//pokud se jedna o nove zazname, ktere nemamji priznak defaultOrderId pri zobrazeni sloupce
					//tak se uvede za sloupec identifikace text --Nove--
					if (obj.mobile_sync == Enums.ObjectStatus.New)
					{
						return Language.Translate("prilatix_new_lbl");
					}
					//jinak se vrati standardni identifikace dokumetnu
					try
					{
						int id = obj.id;
						return id.ToString();
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{
				IsRightAligned = true,
				Enabled = true,
				FilterType = FilterType.Number,
				DataType = DataType.Number,
				DefaultWidth = 75
			});

			// EditField returns the manager's Name only for a CompanyManager; a null manager or
			// any other manager type yields null. The later field columns follow the same pattern.
			columns.Columns.Add(new TextColumn("Company.name", Language.Translate("customer_basic_name_lbl"), delegate(object arg) // "CompanyName"
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.name;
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
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.Name;
						}
					}
					return null;
				}
			});

			// City of Company
			columns.Columns.Add(new TextColumn("Company.city", Language.Translate("customer_basic_city_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.city;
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
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.City;
						}
					}
					return null;
				}
			});


			// Street of Company
			columns.Columns.Add(new TextColumn("Company.street", Language.Translate("customer_basic_street_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.street;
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
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.Street;
						}
					}
					return null;
				}
			});



			// Postal code of Company
			columns.Columns.Add(new TextColumn("Company.zip", Language.Translate("customer_basic_zip_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.zip;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// Unlike the neighbouring text columns, the zip column sets no DefaultWidth.
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.PostalCode;
						}
					}
					return null;
				}
			});


			// General Phone 
			columns.Columns.Add(new TextColumn("Company.phone_general", Language.Translate("customer_basic_tel_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.phone_general;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// Phone, email, short name, alias and the three tag columns start with Enabled
				// false, while id, name, city, street and zip start enabled.
				Enabled = false,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.Phone;
						}
					}
					return null;
				}
			});



			// General Email
			columns.Columns.Add(new TextColumn("Company.email_general", Language.Translate("customer_basic_email_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.email_general;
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
				Enabled = false,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.Email;
						}
					}
					return null;
				}
			});

			// Short name 
			columns.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer_basic_customer_lbl"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.customer;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = false,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.ShortName;
						}
					}
					return null;
				}
			});

			// Alias 
			columns.Columns.Add(new TextColumn("Company.alias", Language.Translate("company_alias"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						return obj.alias;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				DefaultWidth = 75,
				Enabled = false,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						CompanyManager t = manager as CompanyManager;
						if (t != null)
						{
							return t.Alias;
						}
					}
					return null;
				}
			});

			// Data set of customer types //Typ zákazníka
			columns.Columns.Add(new TextColumn("Company.tags_db", Language.Translate("company_types"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						// Keeps the lookup entries whose id is an int present in tag_id and joins
						// their names. For example, types {1:"Retail", 2:"Wholesale"} with tag_id
						// [2, 5] gives "Wholesale". A null types list or tag_id throws, and the
						// catch returns "".
						var selected_types = types.Where(arg1 => arg1?.id is int id && obj.tag_id.Contains(id)).ToList();
						var types_str = string.Join(", ", selected_types.Select(t => t.value));

						return types_str;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// DisabledByAcl is computed once, when Create runs, from read access to the type
				// field. Sorting is off because the cell is a joined list of names.
				JsonObjectKey = "tags_db",
				DefaultWidth = 150,
				DisabledByAcl = !Acl.Access(Acl.Modules.directory_customer_fields_type, Acl.Action.Read, false),
				Enabled = false,
				DisableSort = true,
				DataSet = types,
				FilterType = FilterType.Tag,
				DataType = DataType.String,
				BasePropertyDataType = CustomProperty.PropertyDataType.Decimal
			});

			// Data set of customer categories //Kategorie zákazníka
			columns.Columns.Add(new TextColumn("Company.tags_db2", Language.Translate("company_category"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						// Reads the same tag_id as the types column, so each column shows only the
						// ids that fall in its own lookup list.
						var selected_types = categories.Where(arg1 => arg1?.id is int id && obj.tag_id.Contains(id)).ToList();
						var types_str = string.Join(", ", selected_types.Select(t => t.value));

						return types_str;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// Its own key "Company.tags_db2" differs from the types column, while altKey and
				// JsonObjectKey both point it at tags_db, the field the types column uses.
				altKey = "tags_db",
				JsonObjectKey = "tags_db",
				DefaultWidth = 150,
				DisabledByAcl = !Acl.Access(Acl.Modules.directory_customer_fields_category, Acl.Action.Read, false),
				Enabled = false,
				DisableSort = true,
				DataSet = categories,
				FilterType = FilterType.Tag,
				DataType = DataType.String,
				BasePropertyDataType = CustomProperty.PropertyDataType.Decimal
			});

			// Data set of customer groupings //Zákaznická skupina
			columns.Columns.Add(new TextColumn("Company.categorizations_db", Language.Translate("company_groups"), delegate(object arg)
			{
				Company obj = arg as Company;
				if (obj != null)
				{
					try
					{
						// Groups are matched against categorization_id, unlike types and
						// categories, which use tag_id.
						var selected_types = groups.Where(arg1 => arg1?.id is int id && obj.categorization_id.Contains(id)).ToList();
						var types_str = string.Join(", ", selected_types.Select(t => t.value));

						return types_str;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				JsonObjectKey = "categorizations_db",
				DefaultWidth = 150,
				DisabledByAcl = !Acl.Access(Acl.Modules.directory_customer_fields_categorization, Acl.Action.Read, false),
				Enabled = false,
				DisableSort = true,
				DataSet = groups,
				FilterType = FilterType.Tag,
				DataType = DataType.String,
				BasePropertyDataType = CustomProperty.PropertyDataType.Decimal
			});

			// Custome properties
			List<CustomPropertyColumns> col_props = CustomPropertyColumns.GetTypeProperties(0, 8);
			// Adds one generated column for each entry returned by GetTypeProperties(0, 8), in the
			// order returned.
			foreach (var col_prop in col_props)
			{
				// Passes the Company and CompanyProperties type names and the "advanced" prefix to
				// the column generator.
				columns.Columns.Add(ObjectProperties.GenerateColumn(col_prop, false, nameof(Company), nameof(CompanyProperties), "advanced"));
			}

			
			return columns;

		}
	}
}
