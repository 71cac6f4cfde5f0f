/*
 * Data record for a travel price set on a contract, keyed by an int id, with distance, fixed,
 * parking and period prices.
 */
namespace Prilatix
{
	public class BillingTravel : IDatabaseObject
	{
		public int contract_id { get; set; }
		[SQLite.PrimaryKey]
		public int id { get; set; }
		public double price_distance { get; set; }
		public double price_fixed { get; set; }
		public double price_parking { get; set; }
		public double price_period { get; set; }
		public int rights { get; set; }
		public string title { get; set; }
	}
}
