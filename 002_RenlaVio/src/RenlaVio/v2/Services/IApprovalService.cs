using Prilatix;
using System.Threading.Tasks;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// ProcessStep returns a save response, so callers check its result the same way as after
        /// Save.
        /// </summary>
        public interface IApprovalService : IObjectService<Approval>
        {
                /// <summary>
                /// Process approval step
                /// </summary>
                /// <param name="obj">Approval to process</param>
                /// <param name="message">Message for the step</param>
                /// <returns>Returns the save response of the approval</returns>
                Task<SaveReponse<Approval>> ProcessStep(Approval obj, string message);
        }
}
