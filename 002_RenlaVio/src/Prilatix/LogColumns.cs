/*
 * Lazily builds and caches the grid column set for PrilatixLog rows (message, text, http status,
 * time) inside the Columns getter, and Dispose clears the cache so the next read rebuilds it. Each
 * display delegate casts the row to PrilatixLog and returns an empty string when the row has
 * another type or reading the value throws. None of these columns defines an EditField or GetId.
 */
using System;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Prilatix
{
    public static class LogColumns
    {
        private static ColumnsConfig _columns;
        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    // The configuration and all four columns are created together the first time
                    // the cache is empty. Later reads return the same object until Dispose.
                    _columns = new ColumnsConfig
                    {
                        SortBy = 16001,
                        SortOrder = 16000,
                        ColsId = 16002
                    };
                    _columns.Columns.Add(new TextColumn("PrilatixLog.message", Language.Translate("prilatix_discussion_msg"), (arg) =>
                    {
                        var work = arg as PrilatixLog;
                        if (work != null)
                        {
                            try
                            {
                                return work.message;
                            }
                            catch
                            {
                                return "";
                            }
                        }

                        return "";
                    }, true)
                    {
                        DefaultWidth = 120,
                        Enabled = true,
                        FilterType = FilterType.String,
                        DataType = DataType.String
                    });
                    // This header is a fixed English string, while the other headers come from
                    // Language.Translate.
                    _columns.Columns.Add(new TextColumn("PrilatixLog.text", "Log text", (arg) =>
                    {
                        var work = arg as PrilatixLog;
                        if (work != null)
                        {
                            try
                            {
                                return work.text;
                            }
                            catch
                            {
                                return "";
                            }
                        }

                        return "";
                    }, true)
                    {
                        DefaultWidth = 180,
                        Enabled = true,
                        FilterType = FilterType.String,
                        DataType = DataType.String
                    });
                    // This column has FilterType and DataType None. Its value is rendered with
                    // ToString, and any exception from that call produces an empty cell.
                    _columns.Columns.Add(new TextColumn("PrilatixLog.http", "Http", (arg) =>
                    {
                        var work = arg as PrilatixLog;
                        if (work != null)
                        {
                            try
                            {
                                return work.http.ToString();
                            }
                            catch
                            {
                                return "";
                            }
                        }

                        return "";
                    }, true)
                    {
                        Enabled = true,
                        FilterType = FilterType.None,
                        DataType = DataType.None
                    });
                    _columns.Columns.Add(new TextColumn("PrilatixLog.time", Language.Translate("prilatix_default_date"), (arg) =>
                    {
                        var work = arg as PrilatixLog;
                        if (work != null)
                        {
                            try
                            {
                                // The time uses plain ToString, so its format follows the
                                // runtime's default formatting for that value rather than the
                                // DateTimeHelper formatting used in the fill columns.
                                return work.time.ToString();
                            }
                            catch
                            {
                                return "";
                            }
                        }

                        return "";
                    }, true)
                    {
                        Enabled = true,
                        FilterType = FilterType.Date,
                        DataType = DataType.Date
                    });

                }

                return _columns;
            }
        }

        /// <summary>
        /// Clearing the cache forces the next read of Columns to rebuild every column, which picks
        /// up current translations.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
    }
}
