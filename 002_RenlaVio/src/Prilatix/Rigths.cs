/*
 * Stores a rights value per id as a SQLite row keyed by id.
 */
using Eto.Forms;
using Newtonsoft.Json;
using RestSharp;
using SQLite;

namespace Prilatix
{
    public class Rigths: IDatabaseObject
    {
        [PrimaryKey]
        public int id { get; set; }
        public int rights { get; set; }
    }
}
