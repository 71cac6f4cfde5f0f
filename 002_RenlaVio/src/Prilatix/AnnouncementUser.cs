/*
 * Data record with an int primary key, a creation time and a creator id.
 */
using System;
using SQLite;

namespace Prilatix
{
	public class AnnouncementUser : IDatabaseObject
	{
		public DateTime created_at { get; set; }
		public int created_by { get; set; }
		[PrimaryKey]
		public int id { get; set; }
	}
}
