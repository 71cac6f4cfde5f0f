namespace Prilatix.EventArgs
{
    /// <summary>
    /// Event data that carries the id of a record, such as the row a context menu was opened on.
    /// </summary>
    public class ID : System.EventArgs
    {
        public int Id { get; private set; }

        public ID(int id)
        {
            Id = id;
        }
    }
}
