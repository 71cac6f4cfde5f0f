/*
 * Holds the app data path and database config; assigning Config also calls InternetAccess.SetUrl.
 */
using Eto;
using HtmlAgilityPack;
namespace Prilatix
{
	public static class PrilatixApp
	{
		static DbConfig _config;

		public static string AppDataPath
		{
			get;
			set;
		}

		public static DbConfig Config
		{
			get
			{
				return _config;
			}
			set
			{
				_config = value;
				InternetAccess.SetUrl();
			}
		}
	}
}
