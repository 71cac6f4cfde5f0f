/*
 * Stores one superior/inferior link between two user ids and offers lookups that turn related
 * users into InovaObject id and name pairs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using ValroRo;
using SQLite;

namespace Prilatix
{
    public class UserRelation : IDatabaseObject
    {
		[PrimaryKey]
		public int id { get; set; }
		public int id_user_inferior { get; set; }
		public int id_user_superior { get; set; }
		public int rights { get; set; }

		/// <summary>
		/// Only User.id and User.name are selected, so other User fields stay default; the WHERE on
		/// a UserRelation column drops unmatched rows, and a duplicated link yields the user twice.
		/// </summary>
		public static List<InovaObject> GetInferiors(int user_id)
		{

			return PrilatixRepository
				.Query<User>(@"SELECT User.id, User.name FROM User LEFT JOIN UserRelation on UserRelation.id_user_inferior = User.id WHERE UserRelation.id_user_superior = ? ", user_id)
				.Select(arg => new InovaObject
				{
					id = arg.id,
					value = arg.name
				})
				.ToList();
		}
		/// <summary>
		/// Mirror of GetInferiors with the join and filter columns swapped.
		/// </summary>
		public static List<InovaObject> GetSuperiors(int user_id)
		{

			return PrilatixRepository
				.Query<User>(@"SELECT User.id, User.name FROM User LEFT JOIN UserRelation on UserRelation.id_user_superior = User.id WHERE UserRelation.id_user_inferior = ? ", user_id)
				.Select(arg => new InovaObject
				{
					id = arg.id,
					value = arg.name
				})
				.ToList();
		}
    }
}
