/*
 * Adds paired create and get calls for internal and invoice fills to the BaseFill object service,
 * plus a Delete beside the inherited DeleteLocal; company id and link value default to zero.
 */
using Prilatix;
using System.Threading.Tasks;
using ValroRo;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
        public interface IFillService : IObjectService<BaseFill>
        {
                /// <summary>
                /// Create new invoice fill
                /// </summary>
                /// <param name="companyId">Fill parent company id</param>
                /// <returns>Returns new invoice fill object</returns>
                Task<BaseFill> CreateInternal(FillLink link, int invoiceFillId, int companyId = 0, int linkValue = 0);
                Task<BaseFill> CreateInvoice(FillLink link, int companyId = 0, int linkValue = 0);
                /// <summary>
                /// Like the inherited Get, these calls take a CancellationTokenSource rather than a
                /// token.
                /// </summary>
                Task<BaseFill> GetInternal(int id, CancellationTokenSource tokenSource);
                Task<BaseFill> GetInvoice(int id, CancellationTokenSource tokenSource);
                Task Delete(BaseFill item);
        }
}
