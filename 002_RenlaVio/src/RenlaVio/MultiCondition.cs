/*
 * Builds a nested group of filter conditions as a vertical, bordered layout. Child conditions are
 * kept in List, and Refresh rebuilds the visible items from them: each child, the child's operator
 * selector between neighbours, then a button row. The add button opens a menu that appends either
 * a single condition or another group. The new child is initialised and refreshed before this
 * group refreshes. The remove button asks the filter panel to drop this group, and SetBackground
 * shades the group by its nesting depth.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenlaVio
{
    public class MultiCondition : BaseCondition
    {
        #region Private Fields

        private ImageView _addGroup;

        private StackLayout _buttons;

        /// <summary>
        /// Holds the child conditions in display order and is created on first read, so List never
        /// returns null.
        /// </summary>
        private List<BaseCondition> _list;

        [JsonIgnore]
        private ImageView _removeGroup;

        /// <summary>
        /// When true, SetBackground paints plain white instead of a depth-based gray.
        /// </summary>
        private bool ignoreDepth;

        #endregion Private Fields

        #region Public Constructors

        public MultiCondition(MainListPanel listPanel, FilterPanel dialog, bool ignoreDepth = false) : base(listPanel, dialog)
        {
            this.ignoreDepth = ignoreDepth;
            VerticalContentAlignment = VerticalAlignment.Top;
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Orientation = Orientation.Vertical;
            Padding = new Padding(20, 5);
            Spacing = 5;
            Style = "border";
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Created once on first read and reused, so every Refresh re-adds the same remove-then-add
        /// button row at the end of the group.
        /// </summary>
        public StackLayout Buttons
        {
            get
            {
                if (_buttons == null)
                {
                    _buttons = new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 3,
                        Items =
                    {
                        RemoveGroup,
                    AddGroup
                    }
                    };
                }
                return _buttons;
            }
        }

        public List<BaseCondition> List
        {
            get
            {
                if (_list == null)
                {
                    _list = new List<BaseCondition>();
                }
                return _list;
            }
        }

        #endregion Public Properties

        #region Private Properties

        private ImageView AddGroup
        {
            get
            {
                if (_addGroup == null)
                {
                    _addGroup = new ImageView()
                    {
                        BackgroundColor = ColorHelper.PrilatixCyan,
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.plus.png"),
                    };
                    // Each release of the mouse builds a new context menu with two entries.
                    _addGroup.MouseUp += delegate (object s, MouseEventArgs e)
                    {
                        var cMenu = new ContextMenu
                        {
                            Items =
                            {
                                    new Command(delegate(object senderx, System.EventArgs ex){
                                    // Appending to List alone shows nothing until Refresh rebuilds
                                    // the items. The child is initialised and refreshed first so
                                    // its own controls exist when this group re-adds it.
                                    var singleCondtion = new SingleCondtion(listPanel, panel);
                                    List.Add(singleCondtion);
                                    singleCondtion.InitNew();
                                    singleCondtion.Refresh();
                                    Refresh();
                                }){MenuText= Language.Translate("filter_single_condition")},
                                    new Command(delegate(object senderx, System.EventArgs ex){
                                    // Nested groups are created with ignoreDepth left false.
                                    // SetBackground runs after the group is in List, so its depth
                                    // can be found by the panel.
                                    var bm = new MultiCondition(listPanel, panel);
                                    List.Add(bm);

                                    bm.InitNew();
                                    bm.Refresh();
                                    bm.SetBackground();
                                    Refresh();
                                }){MenuText = Language.Translate("filter_group_condition")},
                            }
                        };

                        cMenu.Show();
                    };
                    _addGroup.Style = "rounded";
                }
                return _addGroup;
            }
        }

        [JsonIgnore]
        private ImageView RemoveGroup
        {
            get
            {
                if (_removeGroup == null)
                {
                    _removeGroup = new ImageView()
                    {
                        BackgroundColor = ColorHelper.White,
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.close.png"),
                    };
                    _removeGroup.MouseUp += delegate (object s, MouseEventArgs e)
                    {
                        // Removal is handed to the owning panel, which receives this group itself.
                        panel.Remove(this);
                    };
                    _removeGroup.Style = "rounded";
                    _removeGroup.Style = "grayBorder";
                }
                return _removeGroup;
            }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Selects the first operator key for a new group. If reading that first item fails, for
        /// example when there are none, the error is swallowed and the selection stays as it was.
        /// </summary>
        public override void InitNew()
        {
            try
            {
                OperatorField.SelectedKey = OperatorField.Items[0].Key;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds from scratch, so calling it again never duplicates controls.
        /// </summary>
        public override void Refresh()
        {
            Items.Clear();
            var i = 1;
            var lenth = List.Count;
            foreach (var item in List)
            {
                Items.Add(item);
                // Puts an operator only between neighbours. With three children the order is A,
                // A's operator, B, B's operator, C, then the buttons.
                if (i != lenth)
                {
                    Items.Add(item.OperatorField);
                }
                i++;
            }
            Items.Add(Buttons);
            // Brings the selector back in line with the stored LogOperator after the rebuild.
            OperatorField.SelectedKey = LogOperator;
        }

        public void SetBackground()
        {
            if (ignoreDepth)
            {
                BackgroundColor = Color.FromRgb(0xffffff);
                return;
            }
            // Each nesting level darkens all three channels by 10 at full alpha. A group at depth
            // 2 gives j = 20, so its color is (235, 235, 235).
            var j = panel.GetDepth(this) * 10;
            var k = Color.FromArgb(255 - j, 255 - j, 255 - j, 255);
            BackgroundColor = k;
        }

        #endregion Public Methods
    }
}
