namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Tab of the main window's tab bar. It can be closed by its close button or with Ctrl+W.
    /// </summary>
    public class MainTabPage : PrilatixTabPage
    {
        /// <summary>
        /// Removes the tab through its platform handler and selects the tab to its left.
        /// </summary>
        public void Close()
        {
            (Handler as IMainTabPage)?.Close();
        }
    }
}
