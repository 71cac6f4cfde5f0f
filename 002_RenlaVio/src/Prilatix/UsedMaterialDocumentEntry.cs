/*
 * Holds one line of a used-material document. Each line is stored in the local SQLite table
 * UsedMaterialDocumentEntry and tied to its document by usedmaterial_doc_id. Save recomputes the
 * line's VAT-inclusive unit price and totals from the configured VAT rates. Delete and UploadSync
 * push local changes to the server's per-document entries endpoint. They use mobile_sync to tell
 * New, Edited and Deleted rows apart, and auto_sync_failed to stop retrying rows the server
 * rejected.
 */
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class UsedMaterialDocumentEntry : IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
    {
        /// <summary>
        /// The list label is the item name; the setter ignores input.
        /// </summary>
        [JsonIgnore]
        [SQLite.Ignore]
        public string Text
        {
            get
            {
                return name;
            }
            set
            {
            }
        }

        [JsonIgnore]
        [SQLite.Ignore]
        public string Key
        {
            get
            {
                return id.ToString();
            }
        }

        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public System.DateTime updated_at_local { get; set; }
        public void Save()
        {
            CalculatePrice();
        }
        [JsonIgnore]
        public System.DateTime created_at_local { get; set; }
        public void RemoveChilds()
        {

        }
        /// <summary>
        /// Runs on a background task. A New entry exists only locally, so it is just removed. Any
        /// other entry is first saved as Deleted, which hides it from UsedMaterialDocument.Entries
        /// and keeps the deletion when offline. When online it is sent as a DELETE, and the row is
        /// removed only if the response carries no error. Exceptions are swallowed, and
        /// completionHandler is always invoked on the worker thread.
        /// </summary>
        public void Delete(System.Action completionHandler = null)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    if (mobile_sync == Enums.ObjectStatus.New)
                        PrilatixRepository.DeleteItem<UsedMaterialDocumentEntry>(id);
                    else
                    {
                        mobile_sync = Enums.ObjectStatus.Deleted;
                        PrilatixRepository.SaveItem(this, false, true);

                        if (InternetAccess.HasInternetAccess)
                        {
                            ApiPortal.ApiResponse<int> response = ApiPortal.DeleteObject<int>("api/warehouse/" + usedmaterial_doc_id.ToString() + "/usedMaterialDocEntries/" + id.ToString(), this);

                            if (response.Msg != null && string.IsNullOrWhiteSpace(response.Msg.GetErr()))
                            {
                                PrilatixRepository.DeleteItem<UsedMaterialDocumentEntry>(id);
                            }
                        }
                    }

                }
                catch { }
                finally
                {
                    completionHandler?.Invoke();
                }
            });
        }

        /// <summary>
        /// Takes the VAT percentage of the configured rate matching vat_id, or 20 when none
        /// matches. Example: unit_price 10 at 20 gives unit_price_w_vat 12; quantity 3 then gives
        /// price 30 and price_w_vat 36.
        /// </summary>
        public void CalculatePrice()
        {
            VatId vat = GetVat();
            double vatValue = (vat != null) ? vat.value : 20;
            unit_price_w_vat = unit_price + unit_price * vatValue / 100;

            price = quantity * unit_price;
            price_w_vat = quantity * unit_price_w_vat;
        }

        /// <summary>
        /// Linear search of the configured VAT list; returns the first rate with the same id, or
        /// null.
        /// </summary>
        private VatId GetVat()
        {
            foreach (var vat in PrilatixApp.Config.Enums.vat_id)
            {
                if (vat.id == vat_id)
                    return vat;
            }
            return null;
        }

        [PrimaryKey]
        public int id { get; set; }
        public int warehouse_card_id { get; set; }
        public int usedmaterial_doc_id { get; set; }
        public int invoice_id { get; set; }
        public int vat_id { get; set; }
        public double quantity { get; set; }
        public int warranty { get; set; }
        public string name { get; set; }
        public string serial_number { get; set; }
        public string unit { get; set; }
        public string code { get; set; }
        public string pn { get; set; }
        public double price { get; set; }
        public double price_w_vat { get; set; }
        public double unit_price { get; set; }
        public double unit_price_w_vat { get; set; }
        public System.DateTime created_at { get; set; }
        public int created_by { get; set; }
        public System.DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public System.DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public ValroRo.InovaMsg api_msg { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public int draft_id { get; set; }
        /// <summary>
        /// Always reports the same fixed sum of 1365. Values assigned from the database or JSON are
        /// discarded, and ShouldSerializerights keeps it out of request bodies.
        /// </summary>
        public int rights {
            get { return 1 + 4 + 16 + 64 + 256 + 1024; }
            set { }
        }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public System.DateTime UPDATED_AT { get { return updated_at; } }
        [JsonIgnore]
        [SQLite.Ignore]
        public int UPDATED_BY { get { return updated_by; } }
        [SQLite.Ignore]
        public System.DateTime timestamp_check { get { return UPDATED_AT; } }
        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }

        /// <summary>
        /// Zero ids are omitted from the JSON instead of being sent as 0.
        /// </summary>
        public bool ShouldSerializewarehouse_card_id()
        {
            return warehouse_card_id != 0;
        }

        public bool ShouldSerializeusedmaterial_doc_id()
        {
            return usedmaterial_doc_id != 0;
        }

        public bool ShouldSerializeinvoice_id()
        {
            return invoice_id != 0;
        }

        public bool ShouldSerializevat_id()
        {
            return vat_id != 0;
        }

        /// <summary>
        /// A New entry is sent without id so the server assigns one.
        /// </summary>
        public bool ShouldSerializeid()
        {
            return mobile_sync != Enums.ObjectStatus.New;
        }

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
        /// The first pass PUTs each New or Edited entry not flagged auto_sync_failed on its own, as
        /// a one-item list to its document's entries endpoint. The first returned entry is saved,
        /// and for a New entry the local row with the old id is deleted. An empty or null reply
        /// flags the entry auto_sync_failed. The try covers only response handling and ignores its
        /// exceptions. The second pass calls Delete on each pending Deleted entry. Each Delete
        /// starts its own task, so this method can return before those deletions finish.
        /// </summary>
        public static void UploadSync()
        {
            var list = PrilatixRepository.Query<UsedMaterialDocumentEntry>("SELECT DISTINCT * FROM UsedMaterialDocumentEntry WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ?", Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false);
            foreach (var entry in list)
            {
                var response = ApiPortal.PutObject<List<UsedMaterialDocumentEntry>>("api/warehouse/" + entry.usedmaterial_doc_id.ToString() + "/usedMaterialDocEntries", new List<UsedMaterialDocumentEntry> { entry }, null);

                try
                {
                    if (response.Data != null && response.Data.Count > 0)
                    {
                        PrilatixRepository.SaveItem(response.Data.First(), false, true);

                        if (entry.mobile_sync == Enums.ObjectStatus.New)
                            PrilatixRepository.DeleteItem<UsedMaterialDocumentEntry>(entry.id);

                    }
                    else
                    {
                        entry.auto_sync_failed = true;
                        PrilatixRepository.SaveItem(entry, false, true);
                    }
                }
                catch
                {
                }
            }

            list = PrilatixRepository.Query<UsedMaterialDocumentEntry>("SELECT DISTINCT * FROM UsedMaterialDocumentEntry WHERE mobile_sync = ? AND auto_sync_failed = ?", Enums.ObjectStatus.Deleted, false);
            foreach (var entry in list)
            {
                entry.Delete();
            }
        }
    }
}
