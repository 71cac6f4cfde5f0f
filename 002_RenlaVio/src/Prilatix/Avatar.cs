/*
 * Plain data holder for one avatar entry. fileHash is a read-only alias that returns file_hash.
 */
namespace Prilatix
{
    public class Avatar
    {
        public string api_link { get; set; }
        public string base64String { get; set; }
        public bool custom { get; set; }
        public string file_hash { get; set; }
        public string fileHash => file_hash;
        public string file_name { get; set; }
        public string file_path { get; set; }
        public bool selected { get; set; }
    }
}
