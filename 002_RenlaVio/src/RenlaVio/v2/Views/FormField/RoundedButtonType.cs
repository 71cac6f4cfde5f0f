namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// Corner radii of the rounded buttons of the form fields, passed to RoundedImageButton.
    /// </summary>
    public static class RoundedButtonType
    {
        /// <summary>
        /// A button standing on its own.
        /// </summary>
        public const int Button = 4;

        /// <summary>
        /// A button at the right end of a field row.
        /// </summary>
        public const int Right = 4;
    }
}
