using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Strip of the tab buttons of a tab layout: each page of the layout shows its tab view here,
    /// in the order of the pages.
    /// </summary>
    public class DesktoStackTab : StackLayout
    {
        public void InsertTabView(int index, Control tabView)
        {
            Items.Insert(System.Math.Min(index, Items.Count), new StackLayoutItem(tabView));
        }

        public void RemoveTabView(Control tabView)
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Control == tabView)
                    Items.RemoveAt(i);
            }
        }
    }
}
