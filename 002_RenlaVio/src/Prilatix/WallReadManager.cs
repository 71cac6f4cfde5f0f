/*
 * Holds no state or behavior beyond a parameterless constructor.
 */
using RenlaVio;

namespace Prilatix
{
    public class WallReadManager
    {
        public WallReadManager() { }
    }
}
