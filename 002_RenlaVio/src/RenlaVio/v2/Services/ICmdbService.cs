using Prilatix;
using System.Threading.Tasks;
using ValroRo;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Items are created per type, so Create needs a type id.
        /// </summary>
        public interface ICmdbService : IObjectService<CmdbCi>
        {
                /// <summary>
                /// Create new cmdb
                /// </summary>
                /// <param name="typeId">Type id to create an cmdb for</param>
                /// <returns>Returns new cmdb object</returns>
                Task<CmdbCi> Create(int typeId);
        }
}
