
/*
 * Objects that carry a settable Notify value as NotifyData.
 */
namespace Prilatix
{
    public interface INotifyObject
    {
        Notify NotifyData { get; set; }
    }
}
