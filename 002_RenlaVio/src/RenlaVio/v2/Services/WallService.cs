/*
 * Supplies the wall-specific parts of the generic BaseService: creating local walls, deleting on
 * the server and then locally, fetching, listing unsent walls, reloading from the local database,
 * and sending. After a single successful save, SendToServer calls AfterSaveSync, which pulls the
 * last 30 seconds of wall and wall_u changes from the server into the local database.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class WallService : BaseService<Wall>, IWallService
    {
        public Task<Wall> Create()
        {
            return Task.Run(() =>
            {
                Wall Object;
                // As for tasks, the id is the highest local wall id plus a random 100000..999999.
                int rndNum = new Random().Next(100000, 1000000);

                Object = new Wall
                {
                    id = PrilatixRepository.MaxId<Wall>() + rndNum,
                    created_at_local = DateTime.Now,
                    mobile_sync = Enums.ObjectStatus.New
                };
                return Object;
            });
        }

        public Task Delete(Wall item)
        {
            return Task.Run(() =>
            {
                // The server delete runs first, and the local copy is removed only when the
                // response has no error text.
                var resp = ApiPortal.DeleteObject<bool>($"api/wall/{item.id}", item);
                var err = resp.Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    DeleteLocal(item);
                }
                else
                {
                    // On failure the wall stays local, and the error goes out through the
                    // ObjectSaved event with Success false. The returned Task completes normally
                    // in either case.
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs
                    {
                        Success = false,
                        OriginalId = item.id,
                        Object = item,
                        Message = err,
                        Silent = false
                    });
                }
            });
        }

        public override Task<Wall> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                var wall = GetItem<Wall>("api/wall/mdevice/", id, "read=true",
                    tokenSource);
                return wall;
            });
        }

        public override Task<List<Wall>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                return PrilatixRepository.Query<Wall>(
                    "SELECT " + MainWallManager.fields + " FROM Wall " + MainWallManager.join +
                    " WHERE Wall.mobile_sync = ? OR Wall.mobile_sync = ?",
                    Enums.ObjectStatus.New,
                    Enums.ObjectStatus.Edited);
            });
        }

        public override Task<Wall> ReloadFromLocalDB(Wall item)
        {
            return Task.Run(() =>
            {
                PrilatixRepository.SaveItem(item);
                item = PrilatixRepository.Query<Wall>(
                    "SELECT " + MainWallManager.fields + " FROM Wall " + MainWallManager.join
                    + " WHERE Wall.id = ?", item.id
                    ).FirstOrDefault();

                return item;
            });
        }

        protected override ApiResponse<int> SendToServer(Wall item, bool multiSave)
        {
            // The server answers with the saved Wall. Below, this is turned into an
            // ApiResponse<int> that holds the wall's id, or 0 when no object came back, and keeps
            // the message.
            var resp = SaveItem<Wall, Wall>("api/wall", item);

            // The follow-up sync is skipped when multiSave is true, and also when no object came
            // back.
            if (!multiSave
                && resp.Data != null)
            {
                AfterSaveSync();
            }

            return new ApiResponse<int>
            {
                Data = resp.Data != null ? resp.Data.id : 0,
                Msg = resp.Msg,
            };
        }

        protected virtual void AfterSaveSync()
        {
            DateTime t = DateTime.UtcNow;
            // The window starts 30 seconds before the current UTC time; for example, a call at
            // 12:00:30 asks for changes since 12:00:00. Only wall and wall_u objects are
            // requested.
            long from = DateTimeHelper.ConvertToTimestamp(t.AddSeconds(-30));
            var mdevice = ApiPortal.Get<ApiPortal.MdeviceSync>(
                "api/mdevice/pg:1/pp:all",
                from.ToString(), "objects=wall,wall_u");

            // Because of the null-conditional checks, a null response or a missing or empty list
            // saves nothing.
            if (mdevice?.wall?.Count > 0)
            {
                PrilatixRepository.SaveItems(mdevice.wall);
            }

            if (mdevice?.wall_u?.Count > 0)
            {
                PrilatixRepository.SaveItems(mdevice.wall_u);
            }
        }
    }
}
