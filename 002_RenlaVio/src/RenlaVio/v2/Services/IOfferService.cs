using Prilatix;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Local and server handling for offers. Offers are created and edited on the web, so
        /// nothing is added to the shared object service.
        /// </summary>
        public interface IOfferService : IObjectService<Offer>
        {
        }
}
