/*
 * Standalone service, not built on IObjectService, for shipment operations keyed by a ci id.
 */
using System.Threading.Tasks;

namespace RenlaVio.v2.Services
{
        public interface IVeltanorService
        {
                /// <summary>
                /// Recalcuate shipment
                /// </summary>
                /// <param name="ciId">Shipment id</param>
                /// <returns></returns>
                Task<(bool success, string message)> RecalcShipment(int ciId);

                /// <summary>
                /// Unlike RecalcShipment, this call is synchronous and returns nothing.
                /// </summary>
                void ChangeCustomer(int ciId);
        }
}
