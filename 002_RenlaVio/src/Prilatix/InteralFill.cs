/*
 * Keeps internal fills in SQLite and pushes locally new or edited ones to the server. UploadSync
 * posts each pending row, then on success deletes or resets it and passes the server id to
 * Fill.UpdateChildIds; on any failure it flags the row so later runs skip it. RemoveChilds deletes
 * a new fill together with its documents and entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Eto.Forms;
namespace Prilatix
{
    [SQLite.Table("InteralFill")]
    public class InteralFill : BaseFill , IListItem
    {
        [JsonIgnore, SQLite.Ignore]
        public string Text { get { return num+": " + description; } set { } }

        [JsonIgnore, SQLite.Ignore]
        public string Key { get { return id.ToString(); } }

        public static  void UploadSync()
        {
            // Only New or Edited rows not already flagged as failed are picked up.
            List<InteralFill> items = PrilatixRepository.Query<InteralFill>("SELECT * FROM InteralFill WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", new object[] { Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false });
            ApiPortal.ApiResponse<InteralFill> result = null;

            foreach (InteralFill item in items)
            {
                result = null;
                item.Save();
                // New rows post to the collection path; edited rows post to the path ending in
                // their id.
                if (item.mobile_sync == Enums.ObjectStatus.New)
                {
                    result = ApiPortal.PostObject<InteralFill>("api/fill/internal", item);
                }
                else
                    result = ApiPortal.PostObject<InteralFill>("api/fill/internal/" + item.id, item);

                if (result != null && result.Msg != null)
                {
                    // Success needs a message with no errors; a null result or message falls
                    // through to the failure flag below.
                    if (result.Msg.error == null || result.Msg.error.Count == 0)
                    {
                        // A new row is deleted because the server copy replaces it; an edited row
                        // stays and is marked Unmodified.
                        if (item.mobile_sync == Enums.ObjectStatus.New)
                            PrilatixRepository.DeleteItem<InteralFill>(item.id);
                        else
                        {
                            item.mobile_sync = Enums.ObjectStatus.Unmodified;
                            PrilatixRepository.SaveItem<InteralFill>(item, false, true);
                        }
                        if (result.Data != null && result.Data.id > 0)
                            Fill.UpdateChildIds(item.id, result.Data.id);
                        continue;
                    }
                }
                // if error mark the itme to not retry it on next sync
                item.auto_sync_failed = true;
                PrilatixRepository.SaveItem<InteralFill>(item, false, true);
            }
        }
        public static void UpdateChildIds(int oldId, int newId)
        {
            // When ids differ, e.g. 7 to 42, documents with fill_id 7 move to 42 and row 7 is
            // removed; documents for the new id are uploaded in either case.
            if (oldId != newId)
            {
                PrilatixRepository.Execute("UPDATE UsedMaterialDocument SET fill_id = ? WHERE fill_id = ? ", new object[] { newId, oldId});
                PrilatixRepository.DeleteItem<InteralFill>(oldId);
            }
            
            UsedMaterialDocument.UploadSync(newId);
        }
        public override void RemoveChilds()
        {
            // Only rows never sent to the server are removed, entries first, then their document,
            // then the fill.
            if (mobile_sync == Enums.ObjectStatus.New)
            {
                this.MatDocuments = null;
                foreach (var umd in this.MatDocuments)
                {
                    umd.Entries = null;
                    foreach (var i in umd.Entries)
                    {
                        PrilatixRepository.DeleteItem<UsedMaterialDocumentEntry>(i.id);
                    }
                    PrilatixRepository.DeleteItem<UsedMaterialDocument>(umd.id);
                }
                PrilatixRepository.DeleteItem<InteralFill>(id);
            }
        }
    }
}
