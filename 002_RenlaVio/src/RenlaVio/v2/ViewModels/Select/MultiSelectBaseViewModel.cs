/*
 * Keeps a multi-select's selected keys and selected items in step. Both setters compare the old
 * and new lists by their JSON text, so a new list with the same content raises no change. Setting
 * SelectedValues derives the keys from the items and passes them to SelectedKeys when they differ.
 * Setting SelectedKeys always asks the subclass to reload the items.
 */
using Eto.Forms;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenlaVio.v2.ViewModels.Select
{
    public abstract class MultiSelectBaseViewModel : SelectBaseViewModel
    {

        #region Properties

        public abstract int Count { get; }

        private List<string> _selectedKeys;
        public List<string> SelectedKeys
        {
            get => _selectedKeys;

            set
            {
                if (JsonConvert.SerializeObject(_selectedKeys) != JsonConvert.SerializeObject(value))
                {
                    _selectedKeys = value;
                    OnPropertyChanged();
                }
                    // Runs even when the keys are equal, so assigning the same list still reloads
                    // the values.
                    LoadSelectedValue();
            }
        }
      
        private List<IListItem> _selectedValues;
        public List<IListItem> SelectedValues
        {
            get => _selectedValues;

            set
            {
                if (JsonConvert.SerializeObject(_selectedValues) != JsonConvert.SerializeObject(value))
                {
                    _selectedValues = value;
                    OnPropertyChanged();
                }

       
                List<string> temp = SelectedValues?.Select(arg => arg.Key).ToList();
                if (JsonConvert.SerializeObject(SelectedKeys) != JsonConvert.SerializeObject(temp))
                {
                    SelectedKeys = temp; // fires LoadSelectedValue
                }
            }
        }

        #endregion Properties
    }
}
