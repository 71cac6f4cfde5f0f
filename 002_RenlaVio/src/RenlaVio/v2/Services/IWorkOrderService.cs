using Prilatix;
using System.Threading.Tasks;
using  ValroRo;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Work order data service with creation added.
        /// </summary>
        public interface IWorkOrderService : IObjectService<WorkOrder>
        {
                /// <summary>
                /// Create new work order
                /// </summary>
                /// <param name="requestId">Request id to create a work order for</param>
                /// <returns>Returns new work order object</returns>
                Task<WorkOrder> Create(int requestId=0);
        }
}
