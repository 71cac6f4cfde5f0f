/*
 * Holds one localized text row with a column per language, and offers GetStaticRes, a hard-coded
 * lookup that needs no database for a handful of strings.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Principal;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
	public class Locales : IDatabaseObject
	{
		public string cz_text { get; set; }
		public string de_text { get; set; }
		public string en_text { get; set; }
		public string hu_text { get; set; }
		[PrimaryKey]
		public int id { get; set; }
		public string idatetime { get; set; }
		public string insertedby { get; set; }
		public string pl_text { get; set; }
		public string ru_text { get; set; }
		public string sk_text { get; set; }
		public string string_ref { get; set; }
		public string string_text { get; set; }
		public string udatetime { get; set; }
		public string updatedby { get; set; }

		/// <summary>
		/// Switches on ref_id, then on lang; only the exact lowercase codes sk, cz, hu, pl and de
		/// get a translation, and any other lang, including en, ru or null, falls back to English.
		/// An unknown ref_id comes back unchanged, e.g. GetStaticRes("logout", "de") returns
		/// "logout", and a null ref_id returns null.
		/// </summary>
		public static string GetStaticRes(string ref_id, string lang)
		{
			switch(ref_id)
			{
				case "login":
					switch(lang)
					{
						case "sk":
							return "Prihlásiť sa";
						case "cz":
							return "Přihlásit se";
						case "hu":
							return "Bejelentkezés";
						case "pl":
							return "Zaloguj sie";
						case "de":
							return "Anmeldung";
						default:
							return "Login";
					}
				case "username":
					switch(lang)
					{
						case "sk":
							return "Meno";
						case "cz":
							return "Jméno";
						case "hu":
							return "Felhasználónév";
						case "pl":
							return "Nazwa użytkownika";
						case "de":
							return "Nutzername";
						default:
							return "Username";
					}
				case "password":
					switch(lang)
					{
						case "sk":
							return "Heslo";
						case "cz":
							return "Heslo";
						case "hu":
							return "Jelszó";
						case "pl":
							return "Hasło";
						case "de":
							return "Passwort";
						default:
							return "Password";
					}
				case "language":
					switch(lang)
					{
						case "sk":
							return "Jazyk";
						case "cz":
							return "Jazyk";
						case "hu":
							return "Nyelv";
						case "pl":
							return "Język";
						case "de":
							return "Sprache";
						default:
							return "Language";
					}
				case "cancel":
					switch(lang)
					{
						case "sk":
							return "Zrušiť";
						case "cz":
							return "Zrušit";
						case "hu":
							return "Kilép";
						case "pl":
							return "Anulować";
						case "de":
							return "Stornieren";
						default:
							return "Cancel";
					}
				default:
					return ref_id;
			}
		}
	}
}
