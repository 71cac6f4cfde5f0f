/*
 * Objects identified by a readable and writable integer id.
 */
namespace Prilatix
{
    public interface IDatabaseObject
    {
        int id { get; set; }
    }
}
