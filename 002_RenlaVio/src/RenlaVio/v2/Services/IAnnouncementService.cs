using Prilatix;
using System.Threading.Tasks;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Announcement data service. It adds creation to the shared object operations.
        /// </summary>
        public interface IAnnouncementService : IObjectService<Announcement>
        {
                /// <summary>
                /// Create new announcement
                /// </summary>
                /// <returns>Returns new announcement object</returns>
                Task<Announcement> Create();
        }
}
