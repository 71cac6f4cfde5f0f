/*
 * Tab pages that can be closed through Close.
 */
namespace RenlaVio.v2.Controls.Listing
{
    public interface IMainTabPage
    {
        void Close();
    }
}
