using Prilatix;
using System.Threading.Tasks;
using ValroRo;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Contract data service with creation added to the shared operations.
        /// </summary>
        public interface IContractService : IObjectService<Contract>
        {
                /// <summary>
                /// Create new contract
                /// </summary>
                /// <returns>Returns new contract object</returns>
                Task<Contract> Create();
        }
}
