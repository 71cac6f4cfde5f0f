/*
 * Holds one shared lookup that maps integer table ids to string aliases. Ids 12 and 13 both start
 * with "fills", and 13 adds a /internal segment.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite;
using System.Collections.Generic;

namespace Prilatix
{
    public static class DB
    {
        public static Dictionary<int, string> TableAliases = new Dictionary<int, string>() { { 7, "request" }, { 23, "tasks" }, { 8, "company" }, { 15, "contract" }, { 47, "workorder" }, { 57, "contact" }, { 12, "fills" }, { 13, "fills/internal" }, { 16, "wall" }, { 56, "announcement" } };
    }
}
