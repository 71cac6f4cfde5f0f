/*
 * Keeps objects of one type in step between a local repository and a server. Save checks the
 * object with its own Save method first. If the device is online, it sends the object through the
 * subclass's SendToServer under a shared lock and lets ResolveConflicts adjust the reply. It then
 * fetches the server copy by the returned id and refreshes it with ReloadFromLocalDB. If the
 * device is offline or the upload fails, it keeps the edit locally with SaveLocal. Results go back
 * as SaveReponse values and NotificationManager.ObjectSaved events; in multi mode Save skips both
 * local storing and events, and MultiSave does them for each item.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using static Prilatix.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    /// <summary>
    /// Subclasses supply server fetch (Get), local reload, the list of pending objects and the
    /// actual upload; the base class orders those calls.
    /// </summary>
    public abstract class BaseService<T> : IObjectService<T> where T : class, IDatabaseObject, IOfflineObject, new()
    {
        public virtual Task DeleteLocal(T obj)
        {
            return Task.Run(() =>
            {
                // The status is set to Deleted before the row is removed, so listeners receive the
                // object already marked Deleted.
                obj.mobile_sync = ObjectStatus.Deleted;
                PrilatixRepository.DeleteItem<T>(obj.id);
                NotificationManager.ObjectDeletedLocal(this, obj);
            });
        }

        /// <summary>
        /// The id is appended to path with no separator, so "items/" and 5 give "items/5". Any
        /// exception is swallowed and yields default, which is null for reference types.
        /// </summary>
        public T2 GetItem<T2>(string path, int id, string queryParams, CancellationTokenSource tokenSource)
        {
            try
            {
                return ApiPortal.Get<T2>(path + id, "", queryParams, null, true, tokenSource);
            }
            catch
            {
                return default;
            }
        }

        public abstract Task<T> Get(int id, CancellationTokenSource tokenSource);

        public virtual Task Resync(T obj, CancellationTokenSource tokenSource)
        {
            // Returns a completed Task, so a caller can await this directly.
            if (obj == null) return Task.CompletedTask;
            // A New object has never reached the server, so there is nothing to fetch; success is
            // reported with the local object and no refresh.
            if (obj.mobile_sync == ObjectStatus.New)
            {
                NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Success = true, OriginalId = obj.id, Object = obj, Refresh = false });
                return Task.CompletedTask;
            }
            return Task.Run(async () =>
            {
                // A null result from Get counts as failure, and the event then carries the
                // original object instead of a server copy.
                var item = await Get(obj.id, tokenSource);
                if (item != null)
                {
                    item = await ReloadFromLocalDB(item);
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Success = true, OriginalId = obj.id, Object = item, Refresh = true });
                }
                else
                {
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Success = false, OriginalId = obj.id, Object = obj, Refresh = false });
                }
            });
        }

        public virtual Task<SaveReponse<T>> Save(T obj, bool silent = false)
        {
            // Single-object mode: Save both stores the object locally and raises the event itself.
            return Save(obj, false, silent); ;
        }

        /// <summary>
        /// Used after a New object was created on the server. The local row stored under obj.id is
        /// removed because the server copy is fetched under the id the server returned.
        /// </summary>
        protected virtual void DeleteItemIfNew(T obj)
        {
            if (obj.mobile_sync == ObjectStatus.New)
                PrilatixRepository.DeleteItem<T>(obj.id);
        }

        protected virtual Task<SaveReponse<T>> Save(T obj, bool multi, bool silent = false)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // If the object's own Save throws, nothing is sent. In multi mode no flags are
                    // set and no event is raised; the failed result is returned for MultiSave to
                    // handle.
                    obj.Save();
                }
                catch (Exception e)
                {
                    if (!multi)
                    {
                        obj.auto_sync_failed = true;
                        obj.post_error = e.Message;
                        NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Success = false, OriginalId = obj.id, Object = obj, Message = e.Message, Silent = silent, SavedLocal = false });
                    }
                    return new SaveReponse<T>(false, e.Message, obj, false);
                }
                ApiResponse<int> response;
                var message = "";
                var saveSucc = true;
                var savedLocal = false;
                if (InternetAccess.HasInternetAccess)
                {
                    // MultiSave starts every Save at once, so this lock makes the uploads of one
                    // service instance go one at a time. ResolveConflicts and Get run outside the
                    // lock.
                    lock (saveToServerLock)
                    {
                        response = SendToServer(obj, multi);
                    }
                    response = await ResolveConflicts(obj, response);
                    message = response.Msg.GetErr();
                    // An empty error text means the server accepted the object; response.Data is
                    // treated as its id.
                    if (string.IsNullOrEmpty(message))
                    {
                        var s_obj = await Get(response.Data, null);
                        if (s_obj != null)
                        {
                            message = response.Msg.GetMsg();
                            if (!multi)
                            {
                                DeleteItemIfNew(obj);
                                s_obj = await ReloadFromLocalDB(s_obj);
                                NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Refresh = true, Success = saveSucc, Message = message, OriginalId = obj.id, Object = s_obj, Silent = silent });
                            }
                            return new SaveReponse<T>(saveSucc, message, s_obj, true);
                        }
                        // The upload succeeded but the server copy could not be loaded, so it is
                        // reported as an unknown error and takes the failure path below.
                        message = Language.Translate("default_unknown_error");
                    }
                    // On failure the object is flagged and, in single mode, still stored locally,
                    // so the edit is kept for a later retry.
                    saveSucc = false;
                    obj.auto_sync_failed = true;
                    obj.post_error = message;
                    response = null;
                }
                else
                {
                    // Offline is not a failure: saveSucc stays true and the result only says it
                    // was stored locally.
                    savedLocal = true;
                    message = Language.Translate("saved_to_local_db");
                }
                if (!multi)
                {
                    await SaveLocal(obj, false);
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Success = saveSucc, OriginalId = obj.id, Object = obj, Message = message, Silent = silent, SavedLocal = savedLocal });
                }
                // SavedToServer is false here both after a server error and when offline; Success
                // tells them apart.
                return new SaveReponse<T>(saveSucc, message, obj, false);
            });
        }

        public virtual Task<ApiResponse<int>> ResolveConflicts(T item, ApiResponse<int> response)
        {            
            // The default passes the reply through unchanged; an override may replace it before
            // its error text is checked.
            return Task.FromResult(response);
        }

        public ApiResponse<OUT> SaveItem<OUT, IN>(string path, IN obj, JsonSerializerSettings settings = null) where IN : IDatabaseObject, IOfflineObject
        {
            ApiResponse<OUT> response;
            // New objects are posted to path, and existing ones to path plus "/" plus id, so
            // "orders" and 7 give "orders/7".
            if (obj.mobile_sync == ObjectStatus.New)//create new
                response = ApiPortal.PostObject<OUT>(path, obj, settings);
            else //save old
                response = ApiPortal.PostObject<OUT>(path + "/" + obj.id, obj, settings);

            return response;
        }

        public virtual Task SaveLocal(T obj, bool notify = true, bool resetTimestamps = false)
        {
            return Task.Run(() =>
            {
                // The stored copy is read before it is overwritten, so it can serve as the
                // original_json baseline.
                var item = PrilatixRepository.GetItem<T>(obj.id);
                var time = DateTime.Now;
                if (obj is ICustomProperties oc)
                {
                    // Assigning the property to itself runs its setter with the current value.
                    oc.Properties = oc.Properties;
                }

                // Any status other than New becomes Edited. A New object keeps its status, and
                // created_at_local is set only on its first local store or when resetTimestamps is
                // true.
                if (obj.mobile_sync != ObjectStatus.New)
                    obj.mobile_sync = ObjectStatus.Edited;
                else if (item == null || resetTimestamps)
                    obj.created_at_local = time;

                // original_json is filled only while empty, so later saves keep the oldest stored
                // snapshot.
                if (string.IsNullOrEmpty(obj.original_json) && item != null)
                {
                    obj.original_json = JsonConvert.SerializeObject(item);
                }
                obj.updated_at_local = time;
                //called again to refresh. because this method might have changed it.
                obj.Save();
                PrilatixRepository.SaveItem<T>(obj, false, true);
                if (notify)
                    NotificationManager.ObjectSavedLocal(this, obj);
            });
        }

        public abstract Task<T> ReloadFromLocalDB(T item);

        /// <summary>
        /// Save all objects that are marked as New or Edited to the Server.
        /// </summary>
        public virtual async Task<List<SaveReponse<T>>> SaveAllNotSynced(bool silent = false)
        {
            var nsa = await GetNotSynced();
            // A null or empty pending list gives an empty result list without calling MultiSave.
            if (nsa != null && nsa.Count > 0)//has items to be saved
            {
                return await MultiSave(nsa, silent);
            }
            return new List<SaveReponse<T>>();
        }

        public abstract Task<List<T>> GetNotSynced();

        /// <summary>
        /// One lock per service instance; it guards SendToServer calls from both Save and Save2.
        /// </summary>
        protected object saveToServerLock = new object();

        /// <summary>
        /// The Save tasks start together in both modes. When this is false, all of them are awaited
        /// and AfterSaveSync runs before the per-item processing; when true, AfterSaveSync runs
        /// after the loop.
        /// </summary>
        protected virtual bool MultSaveSerial => false;

        /// <summary>
        /// Saves all items to the Server at once
        /// </summary>
        public virtual async Task<List<SaveReponse<T>>> MultiSave(List<T> objs, bool silent = false)
        {
            try
            {
                // The finally block turns this back on even if a save or a duplicate key throws.
                DbSetting.DisableWSSync(true);
                // Keyed by object, so passing the same object twice makes Add throw, while the
                // saves already started keep running.
                var d = new Dictionary<T, Task<SaveReponse<T>>>();
                var res = new List<SaveReponse<T>>();
                foreach (var obj in objs)
                    d.Add(obj, Save(obj, true, silent));
                if (!MultSaveSerial)
                {
                    await Task.WhenAll(d.Values);
                    if (InternetAccess.HasInternetAccess)
                        await Task.Run(AfterSaveSync);
                }
                foreach (var t in d)
                {
                    // Results are awaited in input order, so the returned list matches the order
                    // of objs.
                    SaveReponse<T> g = await t.Value;
                    res.Add(g);
                    T item = g.Item;
                    // Only objects the server accepted lose their New local row and are reloaded
                    // for the event.
                    if (g.Success && g.SavedToServer)
                    {
                        DeleteItemIfNew(t.Key);
                        item = await ReloadFromLocalDB(g.Item);
                    }
                    if (!g.SavedToServer)
                    {
                        // Failed or offline objects are stored locally. The filter swallows an
                        // exception only when the save had already failed; for an offline save
                        // that reported success, it ends the batch.
                        try
                        {
                            await SaveLocal(t.Key, false, false);
                        }
                        catch (Exception) when (!g.Success)
                        {
                            // The object's own Save rejected it; the result already carries that
                            // message, so the batch goes on with the remaining objects.
                        }
                    }
                    // One event per object; Refresh is set only when the server holds the object.
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs
                    {
                        Refresh = g.SavedToServer,
                        Success = g.Success,
                        OriginalId = t.Key.id,
                        Object = item,
                        Message = g.Message,
                        Silent = silent
                    });
                }
                if (MultSaveSerial && InternetAccess.HasInternetAccess)
                    await Task.Run(AfterSaveSync);
                return res;
            }
            finally
            {
                DbSetting.DisableWSSync(false);
            }
        }

        /// <summary>
        /// Hook for subclasses; MultiSave calls it once per batch and only while online.
        /// </summary>
        protected virtual void AfterSaveSync()
        {

        }

        /// <summary>
        /// Variant with no validation catch, conflict step or server refetch. On success it returns
        /// the unchanged object with NewId set to the server id. On failure it flags the object but
        /// neither stores it locally nor raises an event.
        /// </summary>
        protected virtual Task<SaveReponse<T>> Save2(T obj)
        {
            return Task.Run(() =>
            {
                obj.Save();
                string message = "";
                var saveSucc = true;
                if (InternetAccess.HasInternetAccess)
                {
                    ApiResponse<int> response;
                    lock (saveToServerLock)
                    {
                        response = SendToServer(obj, true);
                    }
                    message = response.Msg.GetErr();
                    if (string.IsNullOrEmpty(message))
                    {
                        NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs { Refresh = false, Success = true, OriginalId = obj.id, Object = obj, Message = "", Silent = true });
                        return new SaveReponse<T>(saveSucc, message, obj, true) { NewId = response.Data };
                    }
                    else
                    {
                        saveSucc = false;
                        obj.auto_sync_failed = true;
                        obj.post_error = message;
                    }
                }
                else
                {
                    message = Language.Translate("saved_to_local_db");
                }
                return new SaveReponse<T>(saveSucc, message, obj, false);
            });
        }

        /// <summary>
        /// Runs inside saveToServerLock; multiSave tells the subclass whether the call is part of a
        /// batch.
        /// </summary>
        protected abstract ApiResponse<int> SendToServer(T item, bool multiSave);
    }
}
