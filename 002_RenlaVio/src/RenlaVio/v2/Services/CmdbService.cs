/*
 * Creates, loads and syncs CMDB configuration items (CIs) between the local repository and the
 * server API. New items get a provisional local id and New status. GetNotSynced collects New and
 * Edited rows for upload, and SendToServer posts each row to an endpoint chosen by its category.
 * ResolveConflicts can send a merged copy again when the server reports an error on an item that
 * already exists there. The configured device version is compared with deviceVersionFrom to choose
 * how properties are loaded, whether a delta pull runs after a single save, and the value of
 * MultSaveSerial.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using RenlaVio.v2.Services.Conflict;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    /// <summary>
    /// Result of saving one item: the outcome, a message, the item and whether it reached the
    /// server. NewId is the only property with a public setter, so a caller can record an id after
    /// construction.
    /// </summary>
    public class SaveReponse<T> where T : IDatabaseObject, IOfflineObject
    {
        public T Item { get; private set; }
        public string Message { get; private set; }
        public bool Success { get; private set; }
        public bool SavedToServer { get; private set; }
        public int NewId { get; set; }

        public SaveReponse(bool success,
                           string message,
                           T item = default,
                           bool saveToServer = false)
        {
            Success = success;
            Message = message;
            Item = item;
            SavedToServer = saveToServer;
        }
    }
    public class CmdbService : BaseService<CmdbCi>, ICmdbService
    {
        /// <summary>
        /// Every version check in this class compares the configured device version against this
        /// value. At or above it, properties load through ObjectProperties, the post-save delta
        /// pull is skipped, and MultSaveSerial is true.
        /// </summary>
        private System.Version deviceVersionFrom = new System.Version("3.1.360");
        protected override bool MultSaveSerial => PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom;
        public Task<CmdbCi> Create(int typeId)
        {
            return Task.Run(() =>
            {
                // A type id with no stored type is tolerated; the item then gets maingroup_id 0.
                var type = PrilatixRepository.GetItem<CmdbType>(typeId);


                // The id is the largest local CmdbCi id plus a random offset from 10000 to 99999.
                // For example, a max id of 500 and a draw of 12345 gives 12845, so a new item's id
                // is always above every existing local id.
                var random = new Random();
                var randomNumber = random.Next(10000, 100000);

                var item = new CmdbCi
                {
                    id = PrilatixRepository.MaxId<CmdbCi>() + randomNumber,
                    maingroup_id = type != null ? type.maingroup_id : 0,
                    type_id = typeId,
                    mobile_sync = Enums.ObjectStatus.New,
                    created_at_local = DateTime.Now
                };
                CmdbCi.LoadProperties(item);
                return item;
            });
        }

        public override Task<CmdbCi> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                // The token source is passed through so the caller can cancel the server request.
                return GetItem<CmdbCi>("api/cmdb/mdevice/ci/", id, "", tokenSource);
            });
        }

        public override Task<List<CmdbCi>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // Both New and Edited rows count as not synced, and GROUP BY keeps one row per CI
                // id despite the join. Sorting by created_at_local ascending returns the oldest
                // local changes first, and ties are broken by the higher id.
                var items = PrilatixRepository.Query<CmdbCi>($@"
SELECT {MainCmdbCiManager.selectFields} 
FROM CmdbCi
{MainCmdbCiManager.defaultJoin()}
WHERE CmdbCi.mobile_sync = ? OR CmdbCi.mobile_sync = ?
GROUP BY CmdbCi.id
ORDER BY created_at_local asc, id desc", Enums.ObjectStatus.New, Enums.ObjectStatus.Edited);

                // Properties and request relations are loaded in bulk over the whole list, not per
                // item.
                if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom) ObjectProperties.LoadPrependItems(items);
                else CmdbCi.LoadProperties(items);
                CmdbCi.MassLoadRequestRelations(items);
                return items;
            });
        }

        public override Task<CmdbCi> ReloadFromLocalDB(CmdbCi item)
        {
            return Task.Run(() =>
            {
                // The passed item is written locally first so the query below reads it back with
                // the joined fields.
                PrilatixRepository.SaveItem(item, false, true);
                var newItem = PrilatixRepository.Query<CmdbCi>($@"SELECT {MainCmdbCiManager.selectFields} 
FROM CmdbCi
{MainCmdbCiManager.defaultJoin()}
WHERE CmdbCi.id = ? GROUP BY CmdbCi.id ", item.id).FirstOrDefault();
                if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom) ObjectProperties.LoadPrependItems(newItem);
                else CmdbCi.LoadProperties(newItem);
                CmdbCi.MassLoadRequestRelations(newItem);
                return newItem;
            });
        }

        protected override void AfterSaveSync()
        {
            // On newer device versions the delta pull is skipped entirely.
            if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom) return;
            // The pull window starts 90 seconds before now (UTC), so rows the server changed
            // during the save just made are included.
            var ts = DateTimeHelper.ConvertToTimestamp(DateTime.UtcNow.AddSeconds(-90));

            // Only these four object kinds are requested, on page 1 with all entries per page.
            // Each non-empty list is saved locally; a null response saves nothing.
            var objects = "ci,ci_base_prop,ci_prop,cmdb_prop_rel";
            var sync = ApiPortal.Get<MdeviceSync>("api/mdevice/pg:" + "1" + "/pp:all", ts.ToString(), "objects=" + objects);
            if (sync?.ci?.Count > 0)
                PrilatixRepository.SaveItems(sync.ci, true);
            if (sync?.ci_base_prop?.Count > 0)
                PrilatixRepository.SaveItems(sync.ci_base_prop, true);
            if (sync?.ci_prop?.Count > 0)
                PrilatixRepository.SaveItems(sync.ci_prop, true);
            if (sync?.cmdb_prop_rel?.Count > 0)
                PrilatixRepository.SaveItems(sync.cmdb_prop_rel, true);
        }

        protected override ApiResponse<int> SendToServer(CmdbCi item, bool multiSave)
        {
            // Without a category there is no endpoint to post to. A failed response with code -1
            // and a translated message is returned, and the server is not called.
            var category = item.CmdbCategory;
            if (category == null)
                return new ApiResponse<int>
                {
                    Data = 0,
                    Msg = new ValroRo.InovaMsg
                    {
                        error = new List<ValroRo.InovaMsg.Data>
                        {
                                new ValroRo.InovaMsg.Data
                                {
                                    code = -1,
                                    message = Language.Translate("cmdb_wrong_category"),
                                }
                        }
                    }
                };
            // Dates are serialized with their UTC offset, and null values are sent explicitly
            // rather than omitted.
            var settings = new JsonSerializerSettings()
            {
                Converters = { new PostDateTimeConvertor() },
                DateFormatString = "yyyy-MM-ddTHH:mm:sszzz",
                NullValueHandling = NullValueHandling.Include
            };
            // The category's API code completes the endpoint path.
            var response = SaveItem<CmdbCi, CmdbCi>($"api/cmdb/ci{category.GetApiCode()}", item, settings);
            // The delta pull runs only for single saves that returned an item.
            if (!multiSave && response.Data != null)
                AfterSaveSync();
            // Only the server item's id is passed on, or 0 when no item came back, together with
            // the server message.
            return new ApiResponse<int>
            {
                Data = response.Data != null ? response.Data.id : 0,
                Msg = response.Msg
            };
        }

        /// <summary>
        /// Conflict handling applies only to items other than New. It runs when the response
        /// carries an error and auto-resolution toward the server is enabled for the checked key;
        /// the resolved CI is then saved locally and sent again as a single save. In every other
        /// case the original response is returned unchanged.
        /// </summary>
        public async override Task<ApiResponse<int>> ResolveConflicts(CmdbCi item, ApiResponse<int> response)
        {
            if (item.mobile_sync != Enums.ObjectStatus.New)
            {
                if (!string.IsNullOrEmpty(response.Msg?.GetErr()) && KeyValueDb.AutoResolveConflictToServer(15002))
                {
                    var resolver = new CmdbCiResolver();
                    
                    var resolvedItem = await resolver.ResolveCmdbCi(item);
                    if (resolvedItem)
                    {
                        resolver.ResolvedCI.Save();

                        return SendToServer(resolver.ResolvedCI, false);
                        
                    }
                }
            }

            return response;
        }
        /// <summary>
        /// Merges local edits into the server copy. Each server base property takes the local value
        /// found under the same property, value and base-property ids, and the server property list
        /// then replaces local.Properties.
        /// </summary>
        private void CopyCustomProperties(CmdbCi local, CmdbCi server)
        {
            foreach (var prop in server.Properties)
            {
                foreach (var value in prop.values)
                {
                    foreach (var baseProperty in value.baseproperties)
                    {
                        // If a lookup fails, for example when the local item lacks the property,
                        // only this base property is skipped.
                        try
                        {
                            var newValue = local.Properties?.Where(arg => arg.id == prop.id).Select(arg => arg.values).FirstOrDefault()
                                 .Where(arg => arg.id == value.id).SelectMany(arg => arg.baseproperties).FirstOrDefault(arg => arg.id == baseProperty.id);
                            if (newValue != null)
                                baseProperty.value = newValue.value;
                        }
                        catch { }

                    }
                }
                try
                {
                    // Values without an id exist only locally and are appended to the server
                    // property. The exception is when both sides hold exactly one id-less value;
                    // then the server value is kept.
                    var newValues = local.Properties?.Where(arg => arg.id == prop.id)?.FirstOrDefault()?.values.Where(arg => arg.id == null).ToList();

                    if (newValues != null)
                    {
                        if (prop.values?.Where(arg => arg.id == null).ToList().Count == 1 && newValues.Count == 1)
                        {
                            continue;
                        }
                        else
                        {
                            foreach (var newValue in newValues)
                            {
                                prop.values.Add(newValue);
                            }
                        }
                    }
                }
                catch { }

            }
            local.Properties = server.Properties.ToList();
        }

        public async override Task<List<SaveReponse<CmdbCi>>> MultiSave(List<CmdbCi> objs, bool silent = false)
        {

            // Adds nothing to the base batch save; it awaits and returns the base results.
            var items = await base.MultiSave(objs, silent);
            return items;
        }
    }
}
