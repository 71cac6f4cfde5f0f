/*
 * Small holder pairing an int id with two string values.
 */
namespace Prilatix
{
	public class ObjectId
	{
		public int id { get; set; }

        public string value { get; set; }

        public string value2 { get; set; }
    }
}
