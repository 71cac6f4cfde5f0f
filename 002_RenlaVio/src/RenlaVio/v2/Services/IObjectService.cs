using System.Threading.Tasks;
using System.Threading;
using Prilatix;
using ValroRo;
using System.Collections.Generic;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Shared data operations for every object type that exists both locally and on the server.
        /// </summary>
        public interface IObjectService<T>
    where T : IDatabaseObject, IOfflineObject
        {
                /// <summary>
                /// Soft delete item by marking it as deleted (using E.Entity.DeletionTypes.Soft).
                /// </summary>
                Task DeleteLocal(T obj);

                /// <summary>
                /// Get object of type T by id
                /// </summary>
                /// <param name="id"></param>
                /// <param name="tokenSource"></param>
                /// <returns></returns>
                Task<T> Get(int id, CancellationTokenSource tokenSource);

                /// <summary>
                /// Get all of objects that are not synced but have server id set (are not new)
                /// </summary>
                /// <returns></returns>
                Task<List<T>> GetNotSynced();

                /// <summary>
                /// Reloads provided object from the local database and updates all references in UI if object is opened
                /// </summary>
                /// <param name="item"></param>
                /// <returns></returns>
                Task<T> ReloadFromLocalDB(T item);

                /// <summary>
                /// Resync item. Uses item's local database ID to fetch it clean from the server.
                /// </summary>
                /// <param name="obj"></param>
                /// <returns></returns>
                Task Resync(T obj, CancellationTokenSource tokenSource = null);

                /// <summary>
                /// Save item
                /// </summary>
                /// <param name="obj">Object to save</param>
                /// <param name="silent">Should we show any user interface</param>
                Task<SaveReponse<T>> Save(T obj, bool silent = false);

                /// <summary>
                /// Save locally without contacting the server. Should throw exceptions when needed since it may lead to data corruption.
                /// </summary>
                /// <param name="obj">Object to save</param>
                Task SaveLocal(T obj, bool notify = true, bool resetTimestamps = false);

                /// <summary>
                /// Transactional multi save. Puts all items in a single request. Not recommended for user generated requests.
                /// Use only for mass updates like when installing tools.
                /// </summary>
                /// <param name="objs"></param>
                /// <param name="silent"></param>
                /// <returns></returns>
                Task<List<SaveReponse<T>>> MultiSave(List<T> objs, bool silent = false);

                /// <summary>
                /// Save all obejcts that are not synced
                /// </summary>
                /// <returns></returns>
                Task<List<SaveReponse<T>>> SaveAllNotSynced(bool silent = false);
        }
}
