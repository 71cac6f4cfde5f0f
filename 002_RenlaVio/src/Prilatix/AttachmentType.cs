/*
 * Describes attachment kinds as a MIME type, a display name and an extension, and exposes five
 * shared instances. It also guesses the kind of base64-encoded content. GetMimeType takes the
 * first five characters of the base64 text and looks them up case-insensitively in mimeMap. The
 * map points back at the shared instances, so callers can compare a result by reference against
 * Photo, Video, Document, Unknown and UnknownMime.
 */
using System;
using System.Collections.Generic;

namespace Prilatix
{
    public sealed class AttachmentType : IAttachmentType
    {
        #region Predefined Attachment Types

        private static readonly IAttachmentType document = new AttachmentType("application/pdf", "Document", ".pdf");

        private static readonly IAttachmentType photo = new AttachmentType("image/png", "Photo", ".png");

        private static readonly IAttachmentType unknown = new AttachmentType(string.Empty, "Unknown", string.Empty);

        private static readonly IAttachmentType unknownMime = new AttachmentType("application/octet-stream", "Unknown", string.Empty);

        /// <summary>
        /// mimeMap must stay declared below these fields. Static initializers run in textual order,
        /// so moving it above them would fill the map with null values.
        /// </summary>
        private static readonly IAttachmentType video = new AttachmentType("video/mp4", "Video", ".mp4");

        // https://en.wikipedia.org/wiki/List_of_file_signatures
        private static readonly IDictionary<string, IAttachmentType> mimeMap = new Dictionary<string, IAttachmentType>(StringComparer.OrdinalIgnoreCase)
        {
            { "IVBOR", Photo },
            { "/9J/4", Photo },
            { "AAAAF", Video },
            { "JVBER", Document }
        };

        #endregion Predefined Attachment Types

        #region Private Fields

        private readonly string extension;

        private readonly string friendlyName;
        private readonly string mimeType;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Stores the three values as given, with no validation. Empty strings are allowed, as
        /// Unknown uses them.
        /// </summary>
        public AttachmentType(string mimeType, string friendlyName, string extension)
        {
            this.mimeType = mimeType;
            this.friendlyName = friendlyName;
            this.extension = extension;
        }

        #endregion Public Constructors

        #region Public Properties

        public static IAttachmentType Document => document;

        public static IAttachmentType Photo => photo;

        public static IAttachmentType Unknown => unknown;

        public static IAttachmentType UnknownMime => unknownMime;

        public static IAttachmentType Video => video;

        public string Extension => this.extension;

        public string FriendlyName => this.friendlyName;
        public string MimeType => this.mimeType;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// A non-empty value needs at least five characters, because Substring(0, 5) is taken
        /// unconditionally. Example: text starting "JVBER" returns Document, "ivbor" matches Photo
        /// despite the case, "abcde" returns Unknown, and null or "" returns UnknownMime.
        /// </summary>
        public static IAttachmentType GetMimeType(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
               
                var prefix = value.Substring(0, 5);
                IAttachmentType attachmentType;
                if (!mimeMap.TryGetValue(prefix, out attachmentType))
                {
                    return Unknown;
                }
             
                return attachmentType;
            }
            else
            {
                return UnknownMime;
            }
        }

        #endregion Public Methods
    }
}
