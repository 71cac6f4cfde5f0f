using System;
using System.Threading.Tasks;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Starts asynchronous work on the UI thread without waiting for it.
    /// </summary>
    public static class UI
    {
        public static void Async(Func<Task> action)
        {
            Application.Instance.AsyncInvoke(async () => await action());
        }
    }
}
