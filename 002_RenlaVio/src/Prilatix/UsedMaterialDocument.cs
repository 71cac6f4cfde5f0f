/*
 * Holds a used-material warehouse document that lives in the local SQLite store, is synchronised
 * with the server, and owns a set of entry rows. Local changes are tracked in mobile_sync.
 * UploadObject POSTs New documents and PUTs all others. After a successful upload, entry rows are
 * moved from the local id to the server id, the superseded local row is deleted, changed entries
 * are pushed through AfterSave, and the document is marked Unmodified. UnassignFill runs this path
 * on a background task for one document, while UploadSync runs it for every pending document and
 * flags rejected ones with auto_sync_failed. The ShouldSerialize methods decide which fields
 * Json.NET writes into request bodies.
 */
using Newtonsoft.Json;
using ValroRo;
using RestSharp;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    /// <summary>
    /// Text and Key fulfil Eto's IListItem, so a document can be shown directly in Eto list
    /// controls.
    /// </summary>
    public class UsedMaterialDocument : IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
    {
        /// <summary>
        /// Cache behind Entries; null means the next read of Entries queries the database again.
        /// </summary>
        private List<UsedMaterialDocumentEntry> _entries;

        /// <summary>
        /// List label built from DocCode and doc_title, e.g. "V-7-000042 (title)"; the setter
        /// discards any value.
        /// </summary>
        [JsonIgnore]
        [SQLite.Ignore]
        public string Text { get { return DocCode + " (" + doc_title + ")"; } set { } }
        [JsonIgnore]
        [SQLite.Ignore]
        public string Key { get { return id.ToString(); } }

        public void RemoveChilds()
        {

        }

        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }
        public void Save()
        {
        }
        [JsonIgnore]
        public DateTime created_at_local { get; set; }



        /// <summary>
        /// Clears fill_id on a background task and returns at once. The finally block always writes
        /// the document to the local store, so when offline or when the upload fails it keeps its
        /// Edited or New status and stays a candidate for UploadSync. Any exception message is kept
        /// in post_error. completionHandler runs on the worker thread after that save, whether or
        /// not the upload succeeded.
        /// </summary>
        public void UnassignFill(Action completionHandler = null)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    fill_id = 0;
                    // A New document keeps New so that UploadObject still POSTs it rather than
                    // PUTting to a local id.
                    if (mobile_sync != Enums.ObjectStatus.New)
                    {
                        mobile_sync = Enums.ObjectStatus.Edited;
                    }

                    if (InternetAccess.HasInternetAccess)
                    {
                        var response = UploadObject();

                        // Success is judged by an empty error text in response.Msg, not by
                        // response.Data.
                        if (response.Msg != null && string.IsNullOrWhiteSpace(response.Msg.GetErr()))
                        {
                            // Entry rows still point at the local id, so they are moved to the
                            // server id before the old local document row is removed; the document
                            // is stored again under the new id in finally.
                            if (mobile_sync == Enums.ObjectStatus.New)
                            {
                                UpdateEntriesID(id, response.Data.id);
                                PrilatixRepository.DeleteItem<UsedMaterialDocument>(id);
                            }
                            id = response.Data.id;
                            fill_id = response.Data.fill_id;
                            mobile_sync = Enums.ObjectStatus.Edited;
                            // AfterSave builds its URL and entry query from id, so it must run
                            // after the server id has been taken over.
                            AfterSave();
                            mobile_sync = Enums.ObjectStatus.Unmodified;
                        }
                    }
                }
                catch (Exception ex)
                {
                    post_error = ex.Message;
                }
                finally
                {
                    PrilatixRepository.SaveItem(this, false, true);
                    completionHandler?.Invoke();
                }
            });
            
        }

        /// <summary>
        /// Sends every entry of this document whose mobile_sync is not Unmodified in one PUT, saves
        /// the entries the server returns, then deletes this document's local rows still marked
        /// New. The cache is cleared first so Entries re-reads rows that UpdateEntriesID may just
        /// have moved to this id, and cleared again at the end so later reads see the saved rows.
        /// An empty list is still sent; nothing is stored when the reply is null or empty.
        /// </summary>
        public void AfterSave()
        {
            _entries = null;

            List<UsedMaterialDocumentEntry> createdEntries = Entries.Where(arg => arg.mobile_sync != Enums.ObjectStatus.Unmodified).ToList();
            var response = ApiPortal.PutObject<List<UsedMaterialDocumentEntry>>("api/warehouse/" + id.ToString() + "/usedMaterialDocEntries", createdEntries, null);
            if (response.Data != null && response.Data.Count > 0)
            {
                PrilatixRepository.SaveItems(response.Data, false);
                PrilatixRepository.Execute("DELETE FROM UsedMaterialDocumentEntry WHERE usedmaterial_doc_id = ? AND mobile_sync = ? ", id, Enums.ObjectStatus.New);
            }

            _entries = null;
        }

        /// <summary>
        /// Re-parents every stored entry row from oldId to newId, e.g. from a local id to the id
        /// the server assigned; equal ids return without touching the database.
        /// </summary>
        public static void UpdateEntriesID(int oldId, int newId)
        {
            if (oldId == newId)
                return;

            PrilatixRepository.Execute("UPDATE UsedMaterialDocumentEntry " +
                " SET usedmaterial_doc_id = ? " +
                " WHERE usedmaterial_doc_id = ? ", newId, oldId);
        }

        /// <summary>
        /// Re-queries Entries and sets both totals to the sums of the entries' own price and
        /// price_w_vat; with no entries both become 0. Entry totals come from
        /// UsedMaterialDocumentEntry.CalculatePrice, so they must already be current.
        /// </summary>
        public void CalculatePrice()
        {
            _entries = null;
            price = 0;
            price_w_vat = 0;
            foreach (var entry in Entries)
            {
                price += entry.price;
                price_w_vat += entry.price_w_vat;
            }
        }

        /// <summary>
        /// Loaded lazily and cached in _entries. Rows marked Deleted locally, or whose deleted_at
        /// differs from the default DateTime value, are left out. Assigning only replaces the cache
        /// and writes nothing to the database.
        /// </summary>
        [JsonIgnore]
        [SQLite.Ignore]
        public List<UsedMaterialDocumentEntry> Entries
        {
            get
            {
                if (_entries == null)
                    _entries = PrilatixRepository.Query<UsedMaterialDocumentEntry>("SELECT DISTINCT * FROM UsedMaterialDocumentEntry WHERE (usedmaterial_doc_id = ?) and datetime(deleted_at) = datetime('0001-01-01 00:00:00') and mobile_sync != ?", id, Enums.ObjectStatus.Deleted);

                return _entries;
            }
            set { _entries = value; }
        }

        /// <summary>
        /// Formats as "V-", the fiscal year, "-", and doc_seq left-padded with zeros to six digits:
        /// fiscal_year 7 and doc_seq 42 give V-7-000042. PadLeft never truncates, so a seven-digit
        /// sequence stays seven digits.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]
        public string DocCode
        {
            get
            {
                return "V-" + fiscal_year.ToString() + "-" + doc_seq.ToString().PadLeft(6, '0');
            }
        }

        [SQLite.PrimaryKey]
        public int id { get; set; }
        public int company_id { get; set; }
        public int enum_currency_id { get; set; }
        public int cd_real_contract_id { get; set; }
        [JsonConverter(typeof(NullIntConverter))]
        public int fill_id { get; set; }
        public int invoice_id { get; set; }
        public int billing_unit_id { get; set; }
        public int invoicing { get; set; }
        public int invoicing_day { get; set; }
        public int doc_seq { get; set; }
        public int doc_type { get; set; }
        public int fiscal_year { get; set; }
        public double price { get; set; }
        public double price_w_vat { get; set; }
        public double total_margin { get; set; }
        public string doc_title { get; set; }
        public string doc_hash { get; set; }
        public string note { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        public DateTime issued_at { get; set; }

        [JsonIgnore]
        [SQLite.Ignore]
        public InovaMsg api_msg { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public int draft_id { get; set; }
        public int rights { get; set; }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public DateTime UPDATED_AT { get { return updated_at; } }
        [JsonIgnore]
        [SQLite.Ignore]
        public int UPDATED_BY { get { return updated_by; } }
        /// <summary>
        /// Mirrors updated_at; it is only serialised when it holds a real value, since Year 1 is
        /// the DateTime default.
        /// </summary>
        [SQLite.Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }
        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }

        /// <summary>
        /// Zero foreign keys are left out of the JSON instead of being sent as 0.
        /// </summary>
        public bool ShouldSerializecompany_id()
        {
            return company_id != 0;
        }

        public bool ShouldSerializeenum_currency_id()
        {
            return enum_currency_id != 0;
        }

        public bool ShouldSerializecd_real_contract_id()
        {
            return cd_real_contract_id != 0;
        }

        public bool ShouldSerializeinvoice_id()
        {
            return invoice_id != 0;
        }

        public bool ShouldSerializebilling_unit_id()
        {
            return billing_unit_id != 0;
        }

        /// <summary>
        /// A New document is sent without id so the server assigns one.
        /// </summary>
        public bool ShouldSerializeid()
        {
            return mobile_sync != Enums.ObjectStatus.New;
        }

        /// <summary>
        /// Audit fields and rights are never written into request JSON.
        /// </summary>
        public bool ShouldSerializecreated_at()
        {
            return false;
        }

        public bool ShouldSerializecreated_by()
        {
            return false;
        }

        public bool ShouldSerializeupdated_at()
        {
            return false;
        }

        public bool ShouldSerializeupdated_by()
        {
            return false;
        }

        public bool ShouldSerializedeleted_at()
        {
            return false;
        }

        public bool ShouldSerializedeleted_by()
        {
            return false;
        }

        public bool ShouldSerializerights()
        {
            return false;
        }

        /// <summary>
        /// Uploads each locally New or Edited document not already flagged auto_sync_failed. A
        /// positive fill_id limits the run to that fill; 0 or less means all. When the response has
        /// Data, entries are re-pointed to the server id and pushed through AfterSave on the
        /// returned object. The local row of a New document is then replaced by one under the
        /// server id, and the document is stored as Unmodified. A null Data sets auto_sync_failed,
        /// which excludes the document from every later run of this query.
        /// </summary>
        public static void UploadSync(int fill_id = 0)
        {
            var list = PrilatixRepository.Query<UsedMaterialDocument>("SELECT DISTINCT * FROM UsedMaterialDocument WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? " + ((fill_id <= 0) ? "" : " AND fill_id = " + fill_id.ToString()), Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false);
            foreach (var doc in list)
            {
                ApiPortal.ApiResponse<UsedMaterialDocument> response = doc.UploadObject();
                if (response.Data != null)
                {
                    UpdateEntriesID(doc.id, response.Data.id);
                    response.Data.AfterSave();

                    if (doc.mobile_sync == Enums.ObjectStatus.New)
                    {
                        PrilatixRepository.DeleteItem<UsedMaterialDocument>(doc.id);
                        doc.id = response.Data.id;
                    }

                    doc.mobile_sync = Enums.ObjectStatus.Unmodified;
                    PrilatixRepository.SaveItem(doc, false, true);
                }
                else
                {
                    doc.auto_sync_failed = true;
                    PrilatixRepository.SaveItem(doc, false, true);
                }
            }
        }

        /// <summary>
        /// The request body is shaped by the ShouldSerialize methods, so a POSTed New document
        /// carries no id, and a PUT addresses the document by the id in its URL.
        /// </summary>
        public ApiPortal.ApiResponse<UsedMaterialDocument> UploadObject()
        {
            if (mobile_sync == Enums.ObjectStatus.New)
            {
                return ApiPortal.PostObject("api/warehouse/warehouseDocument", this);
            }

            return ApiPortal.PutObject("api/warehouse/warehouseDocument/" + id.ToString(), this);
        }
    }
}
