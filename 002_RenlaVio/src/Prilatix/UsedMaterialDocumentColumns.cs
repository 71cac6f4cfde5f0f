/*
 * Builds a shared column configuration for lists of UsedMaterialDocument rows the first time it is
 * read, and caches it in a static field. Later reads return that same instance until Dispose
 * clears it. Each column pairs a key of the form type.field with a translated title and a getter
 * that takes any object. The getter gives an empty string when the object is another type or when
 * reading it throws.
 */
using System;
using ValroRo;

namespace Prilatix
{
    public class UsedMaterialDocumentColumns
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
                _columns = new ColumnsConfig() { SortBy = 18001, SortOrder = 18000, ColsId = 18002 };

                _columns.Columns.Add(new TextColumn("UsedMaterialDocument.doc_seq", Language.Translate("prilatix_default_number"), arg => {
                    try
                    {
                        var v = arg as UsedMaterialDocument;
                        return v != null ? v.DocCode : "";
                    }
                    catch { return ""; }; }) 
                {
                    Enabled = true, FilterType = FilterType.String, DataType = DataType.String,
                });

                _columns.Columns.Add(new TextColumn("UsedMaterialDocument.doc_title", Language.Translate("cdkes_default_title"), arg => { try { var v =  arg as UsedMaterialDocument; return v != null ? v.doc_title : "";} catch { return ""; }; }) 
                {
                    Enabled = true, FilterType = FilterType.String, DataType = DataType.String,
                });

                // Casting the number to object gives the conditional a type in common with the
                // empty-string fallback, which a bare numeric value would not have.
                _columns.Columns.Add(new TextColumn("UsedMaterialDocument.price", Language.Translate("req_proposal_price_lbl"), arg => { try { var v = arg as UsedMaterialDocument; return v != null ? (object)v.price : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                _columns.Columns.Add(new TextColumn("UsedMaterialDocument.price_w_vat", Language.Translate("prilatix_price_w_vat"), arg => { try { var v = arg as UsedMaterialDocument; return v != null ? (object)v.price_w_vat : ""; } catch { return ""; }; })
                {
                    Enabled = true, FilterType = FilterType.Number, DataType = DataType.Number,
                });

                return _columns;
            }
        }

        /// <summary>
        /// Dropping the cache makes the next read of Columns rebuild every column, calling
        /// Language.Translate again for each title.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
    }
}
