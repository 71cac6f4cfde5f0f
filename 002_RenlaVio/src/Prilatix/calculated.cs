namespace Prilatix
{
    /// <summary>
    /// Fixed values of the server's data model that the client compares against.
    /// </summary>
    public static class calculated
    {
        public static class formCell
        {
            /// <summary>
            /// Status of an optional field in the global settings; required makes it mandatory.
            /// </summary>
            public enum requiredType
            {
                required = 2
            }
        }

        /// <summary>
        /// Request states with a fixed meaning.
        /// </summary>
        public enum requestStatusEnum
        {
            /// <summary>
            /// Solved and waiting for the customer to confirm the closing.
            /// </summary>
            close_confirm = 80
        }
    }
}
