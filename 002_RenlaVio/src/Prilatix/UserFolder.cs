namespace Prilatix
{
    /// <summary>
    /// A folder the user sorts notice-board posts into (WallUser.user_folder).
    /// </summary>
    public class UserFolder
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
