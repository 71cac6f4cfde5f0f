/*
 * Receiver kinds with explicit values; 1 is skipped, so Push is 2 and SMS is 4.
 */
namespace Prilatix
{
    public enum ReceiverType
    {
        Email = 0,
        Push = 2,
        Desktop = 3,
        SMS = 4
    }
}
