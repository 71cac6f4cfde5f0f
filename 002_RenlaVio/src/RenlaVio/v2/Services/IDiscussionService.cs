using System.Threading.Tasks;
using Prilatix;
using ValroRo;
using System.Collections.Generic;
using System.Threading;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Discussion lookup can be cancelled through the token source. Sending goes through the
        /// e-mail calls below.
        /// </summary>
        public interface IDiscussionService : IObjectService<Discussion>
        {
            /// <summary>
            /// Gets discussions related to the provided item
            /// </summary>
            /// <returns>List of related discussions</returns>
            Task<List<Discussion>> GetRelatedDiscussions(Discussion item, CancellationTokenSource tokenSource);

            Task<InovaMsg> SendEmail(Email email);

            /// <summary>
            /// Second send variant, separate from SendEmail. Both return an InovaMsg.
            /// </summary>
            Task<InovaMsg> SendEmailReq(Email email);

            Task<List<Discussion>> GetDrafts();
        }
}
