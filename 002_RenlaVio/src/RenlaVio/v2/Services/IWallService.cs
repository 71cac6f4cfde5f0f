using Prilatix;
using ValroRo;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
        /// <summary>
        /// Wall data service with creation and deletion added.
        /// </summary>
        public interface IWallService : IObjectService<Wall>
        {
                /// <summary>
                /// Create new wall
                /// </summary>
                /// <returns>Returns new wall object</returns>
                Task<Wall> Create();

                /// <summary>
                /// Delete is separate from the inherited DeleteLocal.
                /// </summary>
                Task Delete(Wall item);
        }
}
