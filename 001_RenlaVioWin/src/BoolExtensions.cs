namespace RenlaVio.Win
{
    public static class BoolExtensions
    {
        /// <summary>
        /// The negation of the value, for reading left to right: user.Is_admin.Not().
        /// </summary>
        public static bool Not(this bool value)
        {
            return !value;
        }
    }
}
