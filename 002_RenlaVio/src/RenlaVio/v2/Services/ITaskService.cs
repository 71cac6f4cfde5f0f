/*
 * Task service that writes Prilatix.Task in full, because System.Threading.Tasks.Task is also in
 * scope.
 */
using System.Threading.Tasks;
using Prilatix;
using ValroRo;

namespace RenlaVio.v2.Services
{
        public interface ITaskService : IObjectService<Prilatix.Task>
        {
                Task<Prilatix.Task> Create(TaskLink link = TaskLink.Undefined, int linkValue = 0);
        }
}
