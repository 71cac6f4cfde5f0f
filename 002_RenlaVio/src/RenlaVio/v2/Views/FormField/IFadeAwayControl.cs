/*
 * Controls implementing this expose an awaitable FadeAway that returns a Task.
 */
using System.Threading.Tasks;

namespace RenlaVio.v2.Views.FormField
{
        public interface IFadeAwayControl
        {
                Task FadeAway();
        }
}
