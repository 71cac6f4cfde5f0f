namespace Prilatix.EventArgs
{
    /// <summary>
    /// Event data that carries one value of any type, such as a changed field value or the
    /// record a list row stands for.
    /// </summary>
    public class Object : System.EventArgs
    {
        public object Data { get; private set; }

        public Object(object data)
        {
            Data = data;
        }
    }
}
