/*
 * Keeps a pool of Eto control dictionaries per view model runtime type: Store appends an entry
 * under the type's full name, and TryGet removes and returns the oldest entry.
 */
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.Utils
{
    static class CacheHelper
    {
        private static Dictionary<string, List<Dictionary<string, Control[]>>> Cache { get; set; }

        public static Dictionary<string, Control[]> TryGet(v2.ViewModels.Detail.DetailViewModel detailViewModel)
        {
            // A null model, an absent cache or an empty list all yield a fresh empty dictionary,
            // never null.
            if (detailViewModel != null && Cache != null && Cache.TryGetValue(detailViewModel.GetType().FullName, out List<Dictionary<string, Control[]>> r) && r != null && r.Count > 0)
            {
                var fr = r[0];
                // Taking index 0 makes retrieval first-in first-out.
                r.RemoveAt(0);
                return fr;
            }
            else return new Dictionary<string, Control[]>();
        }

        public static void Store(v2.ViewModels.Detail.DetailViewModel detailViewModel, Dictionary<string, Control[]> item)
        {
            // The cache is created lazily; detailViewModel must not be null, as GetType is called
            // on it.
            if (Cache == null) Cache = new Dictionary<string, List<Dictionary<string, Control[]>>>();

            if (Cache.TryGetValue(detailViewModel.GetType().FullName, out List<Dictionary<string, Control[]>> r))
            {
                r.Add(item);
            }
            else
            {
                Cache.Add(detailViewModel.GetType().FullName, new List<Dictionary<string, Control[]>> { item });
            }
        }

    }
}
