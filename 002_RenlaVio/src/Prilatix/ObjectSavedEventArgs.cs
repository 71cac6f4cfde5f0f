namespace Prilatix
{
    /// <summary>
    /// Result of saving a record: the record, the id it had before the server assigned one, and
    /// the server's message.
    /// </summary>
    public class ObjectSavedEventArgs : System.EventArgs
    {
        public bool Success { get; set; }
        public int OriginalId { get; set; }
        public IDatabaseObject Object { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The views should reload the record.
        /// </summary>
        public bool Refresh { get; set; }
        /// <summary>
        /// Saved only in the local database, not yet on the server.
        /// </summary>
        public bool SavedLocal { get; set; }
        /// <summary>
        /// No message is shown to the user.
        /// </summary>
        public bool Silent { get; set; }
    }
}
