/*
 * A User whose JSON output always includes license_selected.
 */
namespace Prilatix
{
    public class ConfigUser : User
    {
        public override bool ShouldSerializelicense_selected()
        {
            return true;
        }
    }
}
