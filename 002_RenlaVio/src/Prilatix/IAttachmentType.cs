/*
 * Describes an attachment type by its extension, friendly name and MIME type, all read-only.
 */
namespace Prilatix
{    
    public interface IAttachmentType
    {
        public string Extension { get; }
        public string FriendlyName { get; }

        public string MimeType { get; }
    }
}
