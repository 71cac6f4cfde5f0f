/*
 * Lazily builds and caches a three-column configuration for device lists, which Dispose discards.
 * The id and name columns accept both DeviceObject and CmdbCi rows and show an empty string for
 * anything else. The supplies column shows a count only for DeviceObject rows and can be hidden by
 * the supply settings.
 */
using ValroRo;
using Newtonsoft.Json;




namespace Prilatix
{
	public class DeviceColumns
	{

		/// <summary>
		/// Null until the first read of Columns, and again after Dispose.
		/// </summary>
		static ColumnsConfig _columns;
		public static ColumnsConfig Columns
		{
			get{

				if (_columns == null)
				{
					_columns = new ColumnsConfig();

					_columns.SortBy = 10001;
					_columns.SortOrder = 10000;
					_columns.ColsId = 10002;

					// Tries DeviceObject first, then CmdbCi. The "ID" header is a literal, not a
					// translated key.
					_columns.Columns.Add(new TextColumn("DeviceObject.id", "ID", delegate(object arg)

					{
						var obj = arg as DeviceObject;
						if (obj != null)
						{
							
							try{
							return obj.id;
							} catch{
								return "";	
							}

						}
						else
						{
							var objC = arg as CmdbCi;
							if (objC != null)
							{
								
								try{
									return objC.id;
								} catch{
									return "";	
								}


							}
						}
						return "";

					}, true) { Enabled = true });

					_columns.Columns.Add(new TextColumn("DeviceObject.name", Language.Translate("cdkes_default_title"), delegate(object arg) // "Name"
					    {
					        var obj = arg as DeviceObject;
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
					        else
					        {
					            var objC = arg as CmdbCi;
					            if (objC != null)
					            {
					                try
					                {
					                    return objC.name;
					                }
					                catch
					                {
					                    return "";
					                }
					            }
					        }
					        return "";
					    }, true)
					{
					    Enabled = true
					});

					_columns.Columns.Add(new TextColumn("DeviceObject.supplies", Language.Translate("request_supplies"), delegate(object arg)
					{
						DeviceObject obj = arg as DeviceObject;
						if (obj != null)
						{
							try{
								// The cast to object lets the count and "-" share one result type.
								// Category 11 shows "-", and a null supplies list throws into the
								// catch, giving "".
								return obj.category_id != 11 ? (object)obj.supplies.Count : "-";
							} catch{
								return "";	
							}

							
						}
						return "";

					}, true)
					{
						// Evaluated once when the cache is built: the column is disabled when the
						// request supply settings are missing or not enabled, and it stays so
						// until Dispose.
						Enabled = true, DisabledByAcl = (PrilatixApp.Config.GlobalSettings.request.supply == null || !PrilatixApp.Config.GlobalSettings.request.supply.enabled)
					});
				}
				return _columns;
			}
		 }
		 
		 /// <summary>
		 /// Forces the next read of Columns to build a new configuration.
		 /// </summary>
		 public static void Dispose(){
			_columns = null;
		 }

	}
}
