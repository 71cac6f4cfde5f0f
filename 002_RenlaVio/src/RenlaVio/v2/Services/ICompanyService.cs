using Prilatix;
using System.Threading.Tasks;
using ValroRo;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Company data service with creation added to the shared operations.
        /// </summary>
        public interface ICompanyService : IObjectService<Company>
        {
                /// <summary>
                /// Create new company
                /// </summary>
                /// <returns>Returns new company object</returns>
                Task<Company> Create();
        }
}
