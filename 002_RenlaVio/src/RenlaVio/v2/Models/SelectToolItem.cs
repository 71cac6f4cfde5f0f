using System.Collections.Generic;
using Eto.Forms;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// A select box in the tool panel that offers a fixed list of items.
    /// </summary>
    public class SelectToolItem : SelectBaseItem
    {
        private List<IListItem> _items;

        public List<IListItem> Items
        {
            get => _items;
            set
            {
                if (_items != value)
                {
                    _items = value;
                    OnPropertyChanged(nameof(Items));
                }
            }
        }
    }
}
