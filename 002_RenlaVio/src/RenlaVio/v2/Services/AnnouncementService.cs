/*
 * Creates, fetches, lists and saves announcements. Server reads and writes go through the base
 * service's GetItem and SaveItem helpers, and local reads go through PrilatixRepository using the
 * shared field list and join from MainAnnouncementManager. New items start in the New sync state,
 * and GetNotSynced picks them up later together with Edited ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using static Prilatix.Enums;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class AnnouncementService : BaseService<Announcement>, IAnnouncementService
    {
        /// <summary>
        /// Builds an unsaved announcement whose id is the largest local id plus a random offset
        /// from 100000 to 999999, since the upper bound of Next is exclusive; with a max id of 500
        /// and an offset of 123456, the id is 123956.
        /// </summary>
        public Task<Announcement> Create()
        {
            return Task.Run(() =>
            {
                var random = new Random();
                var randomInt = random.Next(100000, 1000000);
                return new Announcement
                {                                      
                    id = PrilatixRepository.MaxId<Announcement>() + randomInt,
                    mobile_sync = ObjectStatus.New,
                    created_at_local = DateTime.Now
                };
            });
        }
        public override Task<Announcement> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Announcement>("api/announcement/mdevice/", id, "", tokenSource);
            });
        }

        public override Task<List<Announcement>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // Only rows in the New or Edited sync state are returned, which are the ones still
                // waiting to be sent.
                return PrilatixRepository.Query<Announcement>(
                    $"SELECT {MainAnnouncementManager.fields} FROM Announcement " +
                    $"{MainAnnouncementManager.join} " +
                    $"WHERE Announcement.mobile_sync = ? OR Announcement.mobile_sync = ?"
                    , ObjectStatus.New, ObjectStatus.Edited);
            });
        }

        public override Task<Announcement> ReloadFromLocalDB(Announcement item)
        {
            return Task.Run(() =>
            {
                // The item is written first, so the joined query below reads back the saved values
                // with its related columns filled in; the result is null if no row matches the id.
                PrilatixRepository.SaveItem(item);
                var query =
                    $"SELECT {MainAnnouncementManager.fields} FROM Announcement " +
                    $"{MainAnnouncementManager.join} " +
                    $"WHERE Announcement.id = ?";
                item = PrilatixRepository.Query<Announcement>(query, item.id)?.FirstOrDefault();

                return item;
            });
        }

        protected override ApiPortal.ApiResponse<int> SendToServer(Announcement item, bool multiSave)
        {
            var response = SaveItem<Announcement, Announcement>("api/announcement", item);

            // The server's object is reduced to its id, and 0 stands in when the response carried
            // no object.
            return new ApiPortal.ApiResponse<int>
            {
                Msg = response.Msg,
                Data = response.Data != null ? response.Data.id : 0
            };

        }
    }
}
