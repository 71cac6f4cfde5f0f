/*
 * Builds one shared column configuration for a history list; it is made on the first read of
 * Columns and reused until Dispose clears it. Each of its two text columns gets a row object,
 * casts it to History and turns it into display text: the operation's name, or a summary parsed
 * from the JSON detail. A row that is not a History, or any exception while formatting, gives an
 * empty cell. Labels come from Language.Translate when the configuration is built, so a rebuild
 * after Dispose picks up the current translations.
 */
using Newtonsoft.Json;

namespace Prilatix
{
    public class HistoryColumns
    {
        static ColumnsConfig _columns;
        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = new ColumnsConfig() { SortBy = 6001, SortOrder = 6000, ColsId = 6004 };
                    _columns.Columns.Add(new TextColumn("History.event", Prilatix.Language.Translate("history_event"), (arg) =>
                    {
                        var history = (arg as History);
                        if (history != null)
                        {
                            try
                            {
                                // A null operation throws here, and the catch turns that into an
                                // empty cell.
                                return history.operation.name;
                            }
                            catch
                            {
                                return "";
                            }
                        }
                        return "";
                    }, true) { Enabled = true });
                    _columns.Columns.Add(new TextColumn("History.detail", Prilatix.Language.Translate("history_detail"), (arg) =>
                    {
                        var history = (arg as History);
                        if (history != null)
                        {
                            try
                            {
                                string detail_str = "";
                                // If the detail text is not valid JSON, or parses to null so the
                                // next line throws, the catch below yields an empty cell.
                                var detail = JsonConvert.DeserializeObject<History.Detail>(history.detail);
                                detail_str += string.IsNullOrEmpty(detail.name) ? "" : detail.name + "\n";
                                detail_str += string.IsNullOrEmpty(detail.old_value) ? "" : "\"" + detail.old_value + "\" -> ";
                                // Example: name Status, old Open, new Closed gives Status, a
                                // newline, then "Open" -> "Closed"; any empty part is left out.
                                detail_str += string.IsNullOrEmpty(detail.new_value) ? "" : "\"" + detail.new_value + "\"";
                                if (detail.added != null && detail.added.Count > 0)
                                {
                                    // The separating newline is added only when text already
                                    // precedes it, so a detail with only added items starts
                                    // directly with the translated label and the comma-joined
                                    // items.
                                    if (!string.IsNullOrEmpty(detail_str))
                                    {
                                        detail_str += "\n";
                                    }
                                    detail_str += Language.Translate("added") + ": " + string.Join(",", detail.added) + "\n";
                                }
                                if (detail.deleted != null && detail.deleted.Count > 0)
                                {
                                    if (!string.IsNullOrEmpty(detail_str))
                                    {
                                        detail_str += "\n";
                                    }
                                    detail_str += Language.Translate("prilatix_notify_deleted") + ": " + string.Join(",", detail.deleted) + "\n";
                                }
                                return detail_str;
                            }
                            catch { return "";}
                        }
                        return "";
                    }, true) { Enabled = true });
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
