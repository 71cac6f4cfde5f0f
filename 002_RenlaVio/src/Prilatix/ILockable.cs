/*
 * Objects that hold a settable RecordLock through recordLock.
 */
namespace Prilatix
{
    public interface ILockable
    {
        public RecordLock recordLock { get; set; }
    }
}
