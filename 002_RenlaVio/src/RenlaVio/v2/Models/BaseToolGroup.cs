/*
 * Models for the tool panel of a listing. Groups carry a title and a TableClickAction, and items
 * carry a title, a command and a hidden flag. Item setters raise a property change only when the
 * value actually differs, so repeated assignments of the same value do not notify bound views.
 * Checkbox groups hold check items with a selected state, segment groups hold any base items, and
 * Divider adds nothing to the base item.
 */
namespace RenlaVio.v2.Models
{
    using System.Collections.Generic;
    using System.Windows.Input;
    using Eto.Drawing;
    using Eto.Forms;

    public abstract class BaseToolGroup : BaseModel
    {
        /// <summary>
        /// Three possible reactions of the table when a group is clicked: none, refresh or rebuild.
        /// </summary>
        public enum TableClickAction
        {
            None,
            Refresh,
            Rebuild
        }

        public string Title { get; set; }

        public TableClickAction TableAction { get; set; }
    }

    public class BaseToolItem : BaseModel
    {
        private bool _disabled;
        private string _title;

        public ICommand Command { get; set; }

        /// <summary>
        /// Hidden is backed by the field _disabled, so setting Hidden to true is what that field
        /// records.
        /// </summary>
        public bool Hidden
        {
            get => _disabled;
            set
            {
                if (_disabled != value)
                {
                    _disabled = value;
                    OnPropertyChanged(nameof(Hidden));
                }
            }
        }
        public string Title
        {
            get => _title;
            set
            {
                // Strings compare by value here, so assigning an equal string raises no
                // notification.
                if (value != _title)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }
    }

    public class DbSelectToolItem : SelectBaseItem
    {
        private string[] _dbParams;
        public string[] DbParams
        {
            get => _dbParams;
            set
            {
                // Arrays compare by reference, so assigning a new array with the same contents
                // still raises a change.
                if (_dbParams != value)
                {
                    _dbParams = value;
                    OnPropertyChanged(nameof(DbParams));
                }
            }
        }
    }

    public class Divider : BaseToolItem
    {
    }

    public class CheckboxToolGroup : BaseToolGroup
    {
        public List<CheckToolItem> Items { get; set; }
    }
     
    public class CheckToolItem : BaseToolItem
    {
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }
    }

    public class SegmentToolGroup : BaseToolGroup
    {
        public List<BaseToolItem> Items { get; set; }
    }
}
