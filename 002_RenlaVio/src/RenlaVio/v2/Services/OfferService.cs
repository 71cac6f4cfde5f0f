using Prilatix;
using static Prilatix.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    /// <summary>
    /// Service class for offers
    /// </summary>
    class OfferService : BaseService<Offer>, IOfferService
    {
        /// <summary>
        /// Get Object
        /// </summary>
        public override Task<Offer> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                // The request runs on a thread-pool thread. The empty string and the optional
                // token source are passed through unchanged.
                var o = this.GetItem<Offer>("api/offer/mdevice/", id, "", tokenSource);
                return o;
            });
        }

        /// <summary>
        /// Get not synced objects
        /// </summary>
        public override Task<List<Offer>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // Rows count as not synced when the offer is New or Edited.
                var objects = PrilatixRepository.Query<Offer>("SELECT " + MainOfferManager.fields + " FROM Offer " + MainOfferManager.join + " WHERE Offer.mobile_sync = ? OR Offer.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited);
                return objects;
            });
        }

        /// <summary>
        /// Reload an object from database with all included childs
        /// </summary>
        public override Task<Offer> ReloadFromLocalDB(Offer obj)
        {
            // Save and reload run in this order, because the joined query must see the row that
            // was just saved.
            return Task.Run(() =>
            {
                // Save the Object to Database
                PrilatixRepository.SaveItem(obj, false, true);

                // Reload the Object from Database to get a combined Object
                obj = PrilatixRepository.Query<Offer>("SELECT " + MainOfferManager.fields + " FROM Offer " + MainOfferManager.join + " WHERE Offer.id = ?", obj.id).FirstOrDefault();

                // The reload returns null when no row has the id, so callers must not assume the
                // object that was passed in comes back.
                return obj;
            });
        }

        protected override ApiPortal.ApiResponse<int> SendToServer(Offer item, bool multiSave)
        {
            var response = SaveItem<Offer, Offer>("api/offer", item);

            // Data is 0 when the server returned no object.
            return new ApiPortal.ApiResponse<int>
            {
                Msg = response.Msg,
                Data = response.Data != null ? response.Data.id : 0
            };
        }
    }
}
