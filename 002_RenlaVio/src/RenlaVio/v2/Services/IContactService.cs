using Prilatix;
using System.Threading.Tasks;
using ValroRo;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Create takes an optional company id; 0 is passed when none is given.
        /// </summary>
        public interface IContactService : IObjectService<Contact>
        {
                /// <summary>
                /// Create new contact
                /// </summary>
                /// <param name="companyId">Company id to create an contact for</param>
                /// <returns>Returns new contact object</returns>
                Task<Contact> Create(int companyId = 0);
        }
}
