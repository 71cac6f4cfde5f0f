using System;

namespace Prilatix
{
    /// <summary>
    /// Application-wide notices between the data layer and the views: saved and deleted records,
    /// sync progress, configuration changes. The local-change handlers start out empty, so they
    /// can be called directly even when no view listens.
    /// </summary>
    public static class NotificationManager
    {
        /// <summary>
        /// A record was written to the local database.
        /// </summary>
        public static EventHandler<IDatabaseObject> ItemSavedToDB;

        /// <summary>
        /// A record was saved locally by a form or service (not by the sync).
        /// </summary>
        public static EventHandler<IDatabaseObject> ObjectSavedLocal = delegate { };

        /// <summary>
        /// A record was deleted locally.
        /// </summary>
        public static EventHandler<IDatabaseObject> ObjectDeletedLocal = delegate { };

        /// <summary>
        /// A save to the server finished, successfully or not.
        /// </summary>
        public static EventHandler<ObjectSavedEventArgs> ObjectSaved;

        /// <summary>
        /// The attachments of a record changed.
        /// </summary>
        public static EventHandler<IDatabaseObject> ObjectAttachmentsChanged;

        public static EventHandler<Attachment> OnDeleteAttachment = delegate { };

        public static EventHandler<RequestBasicManager.RequestCompletionArgs> RequestCompletionInvoked;

        /// <summary>
        /// The visibility rules of the user changed on the server.
        /// </summary>
        public static EventHandler GlobalVisibilityChanged;

        /// <summary>
        /// The user's configuration (settings, user, code lists, rights) was downloaded again.
        /// </summary>
        public static EventHandler GlobalSettingsChanged;

        public static EventHandler SyncStarted;
        public static EventHandler SyncFailed;
        public static EventHandler SyncAborted;

        /// <summary>
        /// The sync finished; the text lists the kinds of records it brought ("req", "disc", ...).
        /// </summary>
        public static EventHandler<string> SyncCompleted;

        public static EventHandler<string> SyncCheckCompleted;
    }
}
