/*
 * Builds, stores, syncs and deletes fill records of two kinds, internal (InteralFill) and invoice
 * (Fill), which share BaseFill and are told apart by the _internal flag that each method checks to
 * pick the local table and the API route. New records are built in memory with a provisional id
 * and New sync status. SaveLocal and SaveToLocalDb write them to the local repository. Save writes
 * locally and, when online, sends the record to the server, fetches the server copy by the
 * returned id, swaps it in for the provisional row and raises ObjectSaved. GetNotSynced collects
 * New and Edited rows of both kinds, and Resync refreshes one record from the server into the
 * local store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using static Prilatix.Enums;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class FillService : BaseService<BaseFill>, IFillService
    {
        /// <summary>
        /// Builds an unsaved internal fill tied to the entity chosen by link. When invoiceFillId is
        /// above zero, the link ids are copied from that local invoice fill instead, overriding
        /// companyId and linkValue, and assign_id is recomputed from them.
        /// </summary>
        public Task<BaseFill> CreateInternal(FillLink link, int invoiceFillId, int companyId = 0, int linkValue = 0)
        {
            return Task.Run<BaseFill>(() =>
            {
                // Provisional id is the local maximum plus a random value from 100000 to 999999,
                // since the upper bound of Next is exclusive; with MaxId 50 and a draw of 123456
                // the id is 123506, above every existing local id. Properties gets a new list, so
                // adding or removing entries on this fill leaves the configured list unchanged,
                // though the items themselves are shared.
                int idAdd = new System.Random().Next (100000, 1000000);
                var fill = new InteralFill()
                {
                    id = PrilatixRepository.MaxId<InteralFill>() + idAdd,
                    assign_id = (int)link,
                    fill_id = invoiceFillId,
                    _internal = true,
                    company_id = 0,
                    contract_id = 0,
                    request_id = 0,
                    created_at_local = System.DateTime.Now,
                    Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsFill),
                    solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                    travel = false,
                    mobile_sync = ObjectStatus.New
                };

                // Either simplified setting turns on simple_use and stamps valid_from with the
                // current time; the null-conditional checks make missing settings count as off.
                if (PrilatixApp.Config.GlobalSettings?.fill?.simplifiedEntering == true || PrilatixApp.Config.GlobalSettings?.fill?.simplifiedEnteringTime == true)
                {
                    fill.valid_from = System.DateTime.Now;
                    fill.simple_use = true;
                }

                // Company sets only company_id; the other links also store linkValue in their own
                // id field. Any other link value leaves every id at zero and keeps only assign_id
                // from the enum cast.
                switch (link)
                {
                    case FillLink.Company:
                        fill.company_id = companyId;
                        break;
                    case FillLink.Contract:
                        fill.contract_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.Request:
                        fill.request_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.WorkOrder:
                        fill.work_order_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.Task:
                        fill.task_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    default:
                        break;
                }
                // A company given for a non-company link locks the link fields; for a Company link
                // they stay editable.
                if(link != FillLink.Company && companyId > 0)
                {
                    fill.LinkReadonly = true;
                }

                // Copying from the source fill always locks the link and replaces every link id,
                // including ones set by the switch above.
                if (invoiceFillId > 0)
                {
                    fill.LinkReadonly = true;
                    var origFill = PrilatixRepository.GetItem<Fill>(invoiceFillId);
                    fill.company_id = origFill.company_id;
                    fill.contract_id = origFill.contract_id;
                    fill.request_id = origFill.request_id;
                    fill.work_order_id = origFill.work_order_id;
                    fill.task_id = origFill.task_id;
                    // Later checks overwrite earlier ones, so the last nonzero id in the order
                    // company, contract, request, work order, task decides assign_id; company 7
                    // with contract 12 gives 2, and any nonzero task_id gives 5.
                    if (origFill.company_id > 0)
                    {
                        fill.assign_id = 1;
                    }
                    if (origFill.contract_id > 0)
                    {
                        fill.assign_id = 2;
                    }
                    if (origFill.request_id > 0)
                    {
                        fill.assign_id = 3;
                    }
                    if (origFill.work_order_id > 0)
                    {
                        fill.assign_id = 4;
                    }
                    if (origFill.task_id > 0)
                    {
                        fill.assign_id = 5;
                    }
                    origFill = null;
                }
                return fill;
            });
        }

        /// <summary>
        /// Same construction as CreateInternal, but without a source fill to copy, with the id
        /// based on the Fill table maximum, and with _internal not set here.
        /// </summary>
        public Task<BaseFill> CreateInvoice(FillLink link, int companyId = 0, int linkValue = 0)
        {
            return Task.Run<BaseFill>(() =>
            {
                int idAdd = new System.Random().Next(100000, 1000000);
                var fill = new Fill()
                {
                    id = PrilatixRepository.MaxId<Fill>() + idAdd,
                    assign_id = (int)link,
                    company_id = 0,
                    contract_id = 0,
                    request_id = 0,
                    created_at_local = System.DateTime.Now,
                    Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsFill),
                    solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                    travel = false,
                    mobile_sync = ObjectStatus.New
                };

                if (PrilatixApp.Config.GlobalSettings?.fill?.simplifiedEntering == true || PrilatixApp.Config.GlobalSettings?.fill?.simplifiedEnteringTime == true)
                {
                    fill.valid_from = System.DateTime.Now;
                    fill.simple_use = true;
                }

                switch (link)
                {
                    case FillLink.Company:
                        fill.company_id = companyId;
                        break;
                    case FillLink.Contract:
                        fill.contract_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.Request:
                        fill.request_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.WorkOrder:
                        fill.work_order_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    case FillLink.Task:
                        fill.task_id = linkValue;
                        fill.company_id = companyId;
                        break;
                    default:
                        break;
                }
                if (link != FillLink.Company && companyId > 0)
                {
                    fill.LinkReadonly = true;
                }
                return fill;
            });
        }

        /// <summary>
        /// The Deleted mark is set only on the passed object, which the ObjectDeletedLocal event
        /// then receives, while its row is removed from the table chosen by _internal.
        /// </summary>
        public override Task DeleteLocal(BaseFill obj)
        {
            return Task.Run(() =>
            {
                obj.mobile_sync = ObjectStatus.Deleted;
                if (obj._internal)
                {
                    PrilatixRepository.DeleteItem<InteralFill>(obj.id);
                }
                else
                {
                    PrilatixRepository.DeleteItem<Fill>(obj.id);
                }

                NotificationManager.ObjectDeletedLocal.Invoke(this, obj);
            });
        }

        /// <summary>
        /// The server copy gets _internal set to true because later saves, deletes and reloads pick
        /// their table and route from that flag; a null result is returned as null.
        /// </summary>
        public Task<BaseFill> GetInternal(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() => {
                var inF = GetItem<InteralFill>("api/fill/internal/mdevice/", id, "", tokenSource);
                if(inF != null)
                {
                    inF._internal = true;
                }
                return (BaseFill)inF;
            });
        }

        /// <summary>
        /// An id on its own names an invoice entry; internal entries are fetched with GetInternal.
        /// </summary>
        public override Task<BaseFill> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return GetInvoice(id, tokenSource);
        }

        /// <summary>
        /// Fetches from the invoice route; the result is cast to BaseFill without touching
        /// _internal.
        /// </summary>
        public Task<BaseFill> GetInvoice(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                var f = GetItem<Fill>("api/fill/mdevice/", id, "", tokenSource);
                return (BaseFill)f;
            });
        }

        /// <summary>
        /// The two queries run one after the other, and the result lists internal fills before
        /// invoice fills.
        /// </summary>
        public override Task<List<BaseFill>> GetNotSynced()
        {
            return Task.Run(async () =>
           {
               var fillsRes = new List<BaseFill>();
               var fillsIn = await GetNotSyncedInternal();
               var fills = await GetNotSyncedInvoice();
               fillsRes.AddRange(fillsIn.OfType<BaseFill>());
               fillsRes.AddRange(fills.OfType<BaseFill>());
               return fillsRes;
           });
        }


        public Task<List<InteralFill>> GetNotSyncedInternal()
        {
            return Task.Run(() =>
            {
                // The internal table is aliased as Fill so the shared join text and the
                // Fill.mobile_sync condition apply to it; unlike the invoice query, no id or
                // duplicate filtering is done.
                return PrilatixRepository.Query<InteralFill>("SELECT "+MainFillManager.internalSelectFields+" FROM InteralFill as Fill "+ MainFillManager.internalJoinStatement+ " WHERE Fill.mobile_sync = ? OR Fill.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited);
            });
        }

        public Task<List<Fill>> GetNotSyncedInvoice()
        {
            return Task.Run(() =>
            {
                // Rows with an id of zero or less are dropped, and DistinctBy keeps the first row
                // for each id, so a fill appearing in several rows is returned once.
                return PrilatixRepository.Query<Fill>("SELECT "+MainFillManager.selectFields2+" FROM Fill "+MainFillManager.joinStatement+" WHERE Fill.mobile_sync = ? OR Fill.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited)
                       .Where(arg => arg.id > 0)
                       .DistinctBy(arg => arg.id)
                       .ToList();
            });
        }

        /// <summary>
        /// Writes the item first and then reads it back with the joined fields, so the returned
        /// object reflects the stored row. FirstOrDefault yields null if no row has that id.
        /// </summary>
        public override Task<BaseFill> ReloadFromLocalDB(BaseFill item)
        {
            return Task.Run(() =>
            {
                SaveToLocalDb(item);
                if (item._internal)
                {
                    item = PrilatixRepository.Query<InteralFill>("SELECT " + MainFillManager.internalSelectFields + " FROM InteralFill as Fill " + MainFillManager.internalJoinStatement + " WHERE Fill.id = ?", item.id)
                                    .FirstOrDefault();
                }
                else
                {
                    item = PrilatixRepository.Query<Fill>("SELECT " + MainFillManager.selectFields + " FROM Fill " + MainFillManager.joinStatement + " WHERE Fill.id = ?", item.id)
                                    .FirstOrDefault();
                }

                return item;
            });
        }

        public override Task Resync(BaseFill obj, CancellationTokenSource tokenSource)
        {
            // Null and New records are skipped with an already completed task, so only records
            // that carry a server id are fetched.
            if (obj == null || obj.mobile_sync == ObjectStatus.New)
            {
                return Task.CompletedTask;
            }
            return Task.Run(async () =>
            {
                // The server copy is written to the local store through ReloadFromLocalDB and
                // announced with Refresh set; a null fetch changes nothing and raises no event.
                var item = obj._internal ? (await GetInternal(obj.id, tokenSource)) : (await GetInvoice(obj.id, tokenSource));
                if (item != null)
                {
                    item = await ReloadFromLocalDB(item);
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs() { Success = true, OriginalId = obj.id, Object = item, Refresh = true });
                    return item;
                }
                return item;
            });
        }

        protected override Task<SaveReponse<BaseFill>> Save(BaseFill obj, bool multi, bool silent = false)
        {
            return Task.Run(async () =>
            {
                // The local write comes first, so the data stays on the device even if sending
                // fails or there is no connection.
                if (obj._internal)
                {
                    obj.ToInternal().Save();
                }
                else
                {
                    obj.ToInvoice().Save();
                }
                string msg = "";
                bool success = true;
                if (InternetAccess.HasInternetAccess)
                {
                    ApiPortal.ApiResponse<int> response;
                    // The lock lets only one save at a time send to the server.
                    lock (saveToServerLock)
                    {
                        response = SendToServer(obj, multi);
                    }
                    // An empty error text counts as success; response.Data then holds the server
                    // id.
                    msg = response.Msg.GetErr();

                    if (string.IsNullOrEmpty(msg))
                    {                    
                        // The server copy is fetched by the id the server returned, which can
                        // differ from the provisional local id.
                        var item = obj._internal ? (await GetInternal(response.Data)) : (await GetInvoice(response.Data));
                        if (item != null)
                        {
                            msg = response.Msg.GetMsg();
                            // In multi mode the provisional row, the local reload and the event
                            // are skipped, and only the response carries the fetched item.
                            if (!multi)
                            {
                                // The provisional New row is removed before the server copy is
                                // written under the server id, so the record is not stored twice.
                                DeleteItemIfNew(obj);
                                item = await ReloadFromLocalDB(item);
                                // An assign_id of 2 is the contract link value, so the linked
                                // contract's update date is refreshed after the fill is saved.
                                if (item.assign_id == 2)
                                {
                                    await ReSyncContract(item.contract_id);
                                }
                                NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs() {Refresh = true, Success = success, Message = msg, OriginalId = obj.id, Object = item, Silent = silent });
                            }
                            return new SaveReponse<BaseFill>(success, msg, item, true);
                        }
                        else
                        {
                            // Success on the server whose copy cannot be fetched back is reported
                            // as an unknown error and falls into the failure path below.
                            msg = Language.Translate("default_unknown_error");
                        }
                    }
                    // Failure marks the object with auto_sync_failed and the message so it can be
                    // shown and retried.
                    success = false;
                    obj.auto_sync_failed = true;
                    obj.post_error = msg;
                }
                else
                {
                    msg = Language.Translate("saved_to_local_db");
                }
                // Reached on failure or when offline; the object is saved locally without
                // notifying, and a single ObjectSaved event with SavedLocal set is raised. The
                // final false marks that no server copy was obtained.
                if (!multi)
                {
                    await SaveLocal(obj, false, false);
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs() { Success = success, OriginalId = obj.id, Object = obj, Message = msg, Silent = silent, SavedLocal = true });
                }
                return new SaveReponse<BaseFill>(success, msg, obj, false);
            });
        }

        /// <summary>
        /// Copies only update_date from the server contract onto the local row and saves it with
        /// notification; if either copy is missing, nothing is written.
        /// </summary>
        private async Task ReSyncContract(int id)
        {
            IContractService service = new ContractService();
            var con = await service.Get(id, null);
            var conLoc = PrilatixRepository.GetItem<Contract>(id);
            if(con != null && conLoc != null)
            {
                conLoc.update_date = con.update_date;
                await ((IObjectService<Contract>)service).SaveLocal(conLoc, true, false);
            }
        }
        /// <summary>
        /// Only rows still in New status are removed, so records already known to the server keep
        /// their local row.
        /// </summary>
        protected override void DeleteItemIfNew(BaseFill obj)
        {
            if (obj.mobile_sync == ObjectStatus.New)
            {
                //remove from local database
                if (obj._internal)
                {
                    PrilatixRepository.DeleteItem<InteralFill>(obj.id);
                }
                else
                {
                    PrilatixRepository.DeleteItem<Fill>(obj.id );
                }           
            }
        }

        /// <summary>
        /// Non-New records become Edited. New records stay New and have created_at_local reset when
        /// no local row exists yet or resetTimestamps is set. updated_at_local is always set to the
        /// current time.
        /// </summary>
        public override Task SaveLocal(BaseFill obj, bool notify = true, bool resetTimestamps = false)
        {
            return Task.Run(() =>
            {
                BaseFill local = null;
                System.DateTime now = System.DateTime.Now;
                if (obj._internal)
                {
                    local = PrilatixRepository.GetItem<InteralFill>(obj.id);
                }
                else
                {
                    local = PrilatixRepository.GetItem<Fill>(obj.id);
                }
                //ak je zaznam nastaveny ako novy necham to tak inak sa zmeni na edited
                if (obj.mobile_sync != ObjectStatus.New)
                {
                    obj.mobile_sync = ObjectStatus.Edited;
                }
                else if(local == null || resetTimestamps)
                {
                    obj.created_at_local = now;
                }

                if(obj is ICustomProperties cObj)
                {
                    cObj.Properties = cObj.Properties;
                }

                obj.updated_at_local = now;

                SaveToLocalDb(obj);
                if (notify)
                {
                    NotificationManager.ObjectSavedLocal.Invoke(this, obj);
                }
            });
        }

        /// <summary>
        /// Both kinds go through SaveItem typed as Fill; only the route depends on _internal.
        /// </summary>
        protected override ApiPortal.ApiResponse<int> SendToServer(BaseFill item, bool multiSave)
        {
            var route = item._internal ? "api/fill/internal" : "api/fill";
            var response = SaveItem<Fill, BaseFill>(route, item, null);

            // For an invoice fill linked to a request, the request's local udatetime is set to the
            // server's UPDATED_AT for the saved fill.
            if (!item._internal && response.Data != null && item.request_id > 0)
            {
                var req = PrilatixRepository.GetItem<Request>(item.request_id);
                if (req != null)
                {
                    req.udatetime = response.Data.UPDATED_AT;
                    PrilatixRepository.SaveItem(req, false, true);
                }
            }

            // The id is 0 when the server returned no data, alongside whatever message came back.
            return new ApiPortal.ApiResponse<int>()
            {
                Data = response.Data?.id??0,
                Msg = response.Msg
            };
        }

        /// <summary>
        /// Converts to the concrete type chosen by _internal so the row goes to the matching table.
        /// </summary>
        void SaveToLocalDb(BaseFill obj)
        {
            if (obj._internal)
            {
                PrilatixRepository.SaveItem(obj.ToInternal(), false, true);
            }
            else
            {
                PrilatixRepository.SaveItem(obj.ToInvoice(), false, true);
            }
        }

        /// <summary>
        /// The server delete comes first; the local row is removed only when no error text comes
        /// back. Otherwise the local row is kept and ObjectSaved reports the failure with the error
        /// message, shown rather than silent.
        /// </summary>
        public Task Delete(BaseFill item)
        {
            return Task.Run(async () =>
            {
                string err = ApiPortal.DeleteObject<bool>(item._internal ? ("api/fill/internal/" + item.id.ToString()) : ("api/fill/" + item.id.ToString()), item, null).Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    await DeleteLocal(item);
                }
                else
                {
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs() { Success = false, OriginalId = item.id, Object = item, Message = err, Silent = false });
                }

            });
        }
    }
}
