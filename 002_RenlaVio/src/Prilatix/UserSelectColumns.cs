/*
 * Lazily builds and caches a two-column configuration, id and name, for `User` rows. `Dispose`
 * clears the cache, so the next `Columns` read builds it again.
 */
using System.Timers;
using Eto.Drawing;

namespace Prilatix
{
    public class UserSelectColumns
    {
        private static ColumnsConfig _columns;

        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = new ColumnsConfig
                    {
                        SortBy = 12001,
                        SortOrder = 12000,
                        ColsId = 12002
                    };
                    // The id is boxed as object so both conditional branches share a type; rows
                    // that are not `User` show an empty cell.
                    _columns.Columns.Add(new TextColumn("DeviceObject.id", "ID", (arg) => (arg as User) != null ? (object)(arg as User).id : "", true) { Enabled = true });
                    _columns.Columns.Add(new TextColumn("DeviceObject.name", Language.Translate("cdkes_default_title"), (arg) => (arg as User)?.name ?? "", true) { Enabled = true });
                }

                return _columns;
            }
        }

        public static void Dispose()
        {
            _columns = null;
        }
    }
}
