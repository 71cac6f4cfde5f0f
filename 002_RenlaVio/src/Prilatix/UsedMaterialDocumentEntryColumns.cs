/*
 * Lazily builds and caches the shared column configuration for lists of UsedMaterialDocumentEntry
 * rows. Each column has a type.field key, a translated title and a getter that returns an empty
 * string for objects of another type or when an exception is thrown. Dispose clears the cache so
 * the next read builds a new instance.
 */
using System;
using ValroRo;

namespace Prilatix
{
    public class UsedMaterialDocumentEntryColumns
    {
        private static ColumnsConfig _columns;
        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns != null)
                {
                    return _columns;
                }
                // The config is built once per cache lifetime, so reading Columns twice returns
                // the same object and changes callers make to it last until Dispose.
                _columns = new ColumnsConfig() { SortBy = 19001, SortOrder = 19000, ColsId = 19002 };

                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.name", Language.Translate("cdkes_default_title"), arg => { try { var v = arg as UsedMaterialDocumentEntry; return v != null ? v.name : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.String, DataType = DataType.String,
                });

                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.unit_price", Language.Translate("req_proposal_unitPrice_lbl"), arg => { try { var v = arg as UsedMaterialDocumentEntry; return v != null ? (object)v.unit_price : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.quantity", Language.Translate("req_proposal_quantity_lbl"), arg => { try { var v = arg as UsedMaterialDocumentEntry; return v != null ? (object)v.quantity : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                // Instead of the raw vat_id, the cell shows the matching rate: the entry's vat_id
                // is looked up among the configured VAT enum entries, and that entry's value is
                // rendered with a percent sign.
                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.vat_id", Language.Translate("vat"), arg =>
                {
                    try
                    {
                        var v = arg as UsedMaterialDocumentEntry;
                        if (v != null)
                        {
                            foreach (VatId vat in PrilatixApp.Config.Enums.vat_id)
                            {
                                // A matching entry whose value is 20 gives "20%"; the first match
                                // wins, and an id with no match falls through to an empty string.
                                if (v.vat_id == vat.id)
                                    return ((double)vat.value).ToString() + "%";
                            }
                        }
                        return "";
                    }
                    catch { return ""; }
                })
                {
                    Enabled = true, FilterType = FilterType.Object, DataType = DataType.Number,
                });

                // Numeric fields are boxed to object so the conditional shares a type with the
                // empty-string fallback.
                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.price", Language.Translate("req_proposal_price_lbl"), arg => { try { var v = arg as UsedMaterialDocumentEntry; return v != null ? (object)v.price : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                _columns.Columns.Add(new TextColumn("UsedMaterialDocumentEntry.price_w_vat", Language.Translate("prilatix_price_w_vat"), arg => { try { var v = arg as UsedMaterialDocumentEntry; return v != null ? (object)v.price_w_vat : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                return _columns;
            }
        }

        public static void Dispose()
        {
            _columns = null;
        }
    }
}
