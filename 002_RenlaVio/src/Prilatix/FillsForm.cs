/*
 * Defines the fill record that syncs between the local SQLite Fill table and the api/fill
 * endpoint. Save rebuilds the linked device list from the original and current device ids when the
 * configured device version allows it, then defers to the base save. UploadSync posts every new or
 * edited fill not already marked as failed, and on success moves child material documents to the
 * id returned by the server and uploads them. Extension methods turn any BaseFill into a Fill or
 * an InteralFill, copying local sync state alongside the JSON copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp.Deserializers;
using RestSharp;
using ValroRo;
using System.Timers;
using SQLite;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Eto.Forms;


namespace Prilatix
{
    [Table("Fill")]
    public class Fill : BaseFill, IListItem
    {
        [JsonIgnore]
        [Ignore]
        public string Text
        {
            // Display text is the number then the description, e.g. num 12 with "Repair" gives
            // "12: Repair".
            get { return num.ToString() + ": " + description; }
            set { }
        }

        [JsonIgnore]
        [Ignore]
        public string Key
        {
            get { return id.ToString(); }
        }

        /// <summary>
        /// Device-link rebuilding in Save runs only when PrilatixApp.Config.MdeviceVersion is at
        /// least this version.
        /// </summary>
        private System.Version deviceVersionFrom = new System.Version("3.1.309");

        public override void Save()
        {
            if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom)
            {
                // The stored row only decides which branch runs; the original ids come from
                // devices_id_blob_original, and a parse failure leaves oldDev null so every
                // current device is sent.
                Fill old = PrilatixRepository.GetItem<Fill>(id);
                List<int> oldDev = null;
                try
                {
                    oldDev = JsonConvert.DeserializeObject<List<int>>(this.devices_id_blob_original);
                }
                catch
                {

                }

                List<DeviceObject> listDevices = new List<DeviceObject>();

                // Example: original [1,2] and current [2,3] give 1 marked deleted, 2 kept and 3
                // added, so the list holds three devices; ids without a CmdbCi row are dropped.
                if (old != null && oldDev != null && oldDev.Count > 0)
                {
                    foreach (int dev in oldDev)
                    {
                        DeviceObject item = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", dev).FirstOrDefault();
                        if (item != null)
                        {
                            if (!devices_id.Contains(dev))
                            {
                                item.deleted = true;
                            }

                            listDevices.Add(item);
                        }
                    }

                    foreach (int dev in devices_id)
                    {
                        DeviceObject item = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", dev).FirstOrDefault();
                        // Only ids not present in the original list are added, so unchanged links
                        // are not sent twice.
                        if (item != null && !oldDev.Contains(dev))
                        {
                            listDevices.Add(item);
                        }
                    }
                }
                else
                {
                    foreach (int dev in devices_id)
                    {
                        DeviceObject item = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", dev).FirstOrDefault();
                        if (item != null)
                        {
                            listDevices.Add(item);
                        }
                    }
                }
                // The rebuilt list replaces devices before the base save runs.
                this.devices = listDevices;
            }
            base.Save();
        }

        public static void UploadSync()
        {
            object[] parameters = new object[] { Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false };
            // Fills already marked as failed are left out of the query, so a failed fill is not
            // posted again until that flag is cleared.
            List<Fill> fills = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", parameters);
            ApiPortal.ApiResponse<Fill> sendFill = null;

            foreach (Fill fill in fills)
            {
                sendFill = null;
                // Save runs first so the device list is rebuilt before the fill is posted.
                fill.Save();
                // New fills go to the collection endpoint, edited ones to their own id path.
                if (fill.mobile_sync == Enums.ObjectStatus.New)
                {
                    sendFill = ApiPortal.PostObject<Fill>("api/fill", fill);
                }
                else
                {
                    sendFill = ApiPortal.PostObject<Fill>("api/fill/" + fill.id.ToString(), fill);
                }
                // Success means a response with a message and no errors; a null response or
                // message counts as failure.
                if (sendFill != null && sendFill.Msg != null && (sendFill.Msg.error == null || sendFill.Msg.error.Count == 0))
                {
                    if (fill.mobile_sync == Enums.ObjectStatus.New)
                    {
                        // A new fill's local row is deleted; the server id, if one is returned, is
                        // handled by UpdateChildIds below.
                        PrilatixRepository.DeleteItem<Fill>(fill.id);
                    }
                    else
                    {
                        fill.mobile_sync = Enums.ObjectStatus.Unmodified;
                        PrilatixRepository.SaveItem<Fill>(fill);
                    }

                    if (sendFill.Data != null && sendFill.Data.id > 0)
                    {
                        UpdateChildIds(fill.id, sendFill.Data.id);
                    }
                }
                else
                {
                    // The failure flag is saved so the next run's query skips this fill.
                    fill.auto_sync_failed = true;
                    PrilatixRepository.SaveItem<Fill>(fill);
                }
            }
        }

        public static void UpdateChildIds(int oldId, int newId)
        {
            // When the server assigned a different id, child material documents move to it and the
            // old local row is removed; either way their upload then runs under the server id.
            if (oldId != newId)
            {
                PrilatixRepository.Execute("UPDATE UsedMaterialDocument SET fill_id = ? WHERE fill_id = ? ", newId, oldId);
                PrilatixRepository.DeleteItem<Fill>(oldId);
            }

            UsedMaterialDocument.UploadSync(newId);
        }

        public override void RemoveChilds()
        {
            // Only fills never sent to the server are removed together with their material
            // documents and entries; synced fills stay in place.
            if (mobile_sync == Enums.ObjectStatus.New)
            {
                //Delete child from sqlite if object was new
                PrilatixRepository.Execute("DELETE FROM UsedMaterialDocument WHERE fill_id = ? ", id);
                MatDocuments = null;
                foreach (UsedMaterialDocument used in MatDocuments)
                {
                    used.Entries = null;
                    foreach (UsedMaterialDocumentEntry entry in used.Entries)
                    {
                        PrilatixRepository.DeleteItem<UsedMaterialDocumentEntry>(entry.id);
                    }
                    PrilatixRepository.DeleteItem<UsedMaterialDocument>(used.id);
                }
                PrilatixRepository.DeleteItem<Fill>(this.id);
            }
        }
    }

    public static class BaseFillExtenstions
    {
        public static Fill ToInvoice(this BaseFill obj)
        {
            // Returns the object unchanged when it already is a Fill; otherwise copies it through
            // JSON and then sets the local sync fields by hand.
            Fill i = obj as Fill;
            if (i == null)
            {
                i = JsonConvert.DeserializeObject<Fill>(JsonConvert.SerializeObject(obj));
                i.mobile_sync = obj.mobile_sync;
                i.original_json = obj.original_json;
                i.post_error = obj.post_error;
                i.auto_sync_failed = obj.auto_sync_failed;
                i.api_msg = obj.api_msg;
                i.updated_at_local = obj.updated_at_local;
            }
            return i;
        }

        public static InteralFill ToInternal(this BaseFill obj)
        {
            // Same conversion as ToInvoice, producing an InteralFill.
            InteralFill i = obj as InteralFill;
            if (i == null)
            {
                i = JsonConvert.DeserializeObject<InteralFill>(JsonConvert.SerializeObject(obj));
                i.mobile_sync = obj.mobile_sync;
                i.original_json = obj.original_json;
                i.post_error = obj.post_error;
                i.auto_sync_failed = obj.auto_sync_failed;
                i.api_msg = obj.api_msg;
                i.updated_at_local = obj.updated_at_local;
            }
            return i;
        }
    }
}
