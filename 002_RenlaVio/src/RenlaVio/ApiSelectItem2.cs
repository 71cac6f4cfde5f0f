/*
 * ApiSelectItem2 is a combo-box picker over an in-memory Items list whose selection is held as
 * Tokens. The Value setter looks up the given id or ids in Items and rebuilds Tokens, and the
 * getter reads the ids back from Tokens. PerformSearch filters Items by text, waits briefly, and
 * then refills the combo box with icon rows that have unique keys.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class ApiSelectItem2 : ApiSelectBase2
    {
        /// <summary>
        /// Only affects the getter when Tokens is null or empty: true yields null, while false
        /// yields an empty list in multiple mode or the default of the Id type in single mode.
        /// </summary>
        public bool AllowNullValue { get; set; }

        public List<InovaObject> Items { get; set; }

        /// <summary>
        /// Multiple decides the shape: a List of every token Id, or only the first token's Id.
        /// </summary>
        public override object Value
        {
            get
            {
                if (Multiple)
                {
                    if (AllowNullValue)
                    {
                        if (Tokens == null || Tokens.Count == 0)
                        {
                            return null;
                        }
                    }
                    return Tokens.Select(arg => { return arg.Id; }).ToList();
                }
                else
                {
                    if (AllowNullValue)
                    {
                        if (Tokens == null || Tokens.Count == 0)
                        {
                            return null;
                        }
                    }
                    return Tokens.Select(arg => { return arg.Id; }).FirstOrDefault();
                }
            }
            // Setting a value clears and rebuilds Tokens unless the value is null, in which case
            // the current tokens stay.
            set
            {
                if (Multiple)
                {
                    HandleMulti(value);
                }
                else
                {
                    HandleSingle(value);
                }
            }
        }

        public ApiSelectItem2()
        {
        }

        /// <summary>
        /// The method is async void, so callers do not wait for it. The 50 ms delay comes before
        /// the combo box is cleared, so the rows change after the call returns.
        /// </summary>
        protected override async void PerformSearch(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                VisibleItems = Items;
            }
            else
            {
                string searchFor = text.ToLower();
                searchFor = Prilatix.StringUtils.RemoveDiacritics(searchFor);
                VisibleItems = Items.Where(arg => { return Prilatix.StringUtils.RemoveDiacritics(arg.value.ToLower()).Contains(searchFor); }).ToList();
            }
            if (VisibleItems == null)
            {
                VisibleItems = new List<InovaObject>();
            }
            await Task.Delay(50);
            comboBox.Items.Clear();
            // Rows whose id strings match collapse into one, and the first occurrence is kept.
            comboBox.Items.AddRange(VisibleItems.Select(arg => new ImageListItem
            {
                Key = arg.id.ToString(),
                Text = arg.value,
                Image = CreateImage(arg)
            }).DistinctBy(arg => arg.Key).ToList());
        }

        /// <summary>
        /// A set ImagePath wins: the resource is loaded, scaled to 16×16, and stored back on the
        /// item, replacing any earlier Image. Without a path, the cached Image or null is returned.
        /// </summary>
        private Eto.Drawing.Image CreateImage(InovaObject item)
        {
            if (!string.IsNullOrEmpty(item.ImagePath))
            {
                item.Image = Bitmap.FromResource(item.ImagePath).WithSize(16, 16);
            }
            if (item.Image != null)
            {
                return item.Image;
            }
            return null;
        }

        /// <summary>
        /// Accepts a List&lt;int&gt; or a single int. Only items whose id is a boxed int can match,
        /// so value 5 selects every item whose id is the int 5. Any other value type, or a null
        /// Items, leaves Tokens cleared and empty.
        /// </summary>
        private void HandleMulti(object value)
        {
            if (value == null)
            {
                return;
            }
            List<InovaObject> selected = null;
            Tokens.Clear();
            if (Items != null)
            {
                if (value is List<int> iList)
                {
                    selected = Items.Where(arg => { if (arg.id is int id)return iList.Contains(id); return false; }).ToList();
                }
                if (value is int vint)
                {
                    selected = Items.Where(arg => { if (arg.id is int id)return id == vint; return false; }).ToList();
                }
            }
            if (selected != null && selected.Count > 0)
            {
                foreach (var item in selected)
                {
                    // Each token copies the control's three text colours so that it renders like
                    // the control.
                    Tokens.Add(new Token(item, 120) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor });
                }
            }
        }

        /// <summary>
        /// Ids are compared by their string form, so both 7 and "7" select an item whose id is 7.
        /// Only the first match becomes a token.
        /// </summary>
        private void HandleSingle(object value)
        {
            if (value == null)
            {
                return;
            }
            InovaObject selected = null;
            Tokens.Clear();
            if (Items != null)
            {
                selected = Items.Where(arg => { return arg.id.ToString().Equals(value?.ToString()); }).FirstOrDefault();
            }
            if (selected != null)
            {
                Tokens.Add(new Token(selected, 120) { EnabledTextColor = EnabledTextColor, TextColor = TextColor, DisabledTextColor = DisabledTextColor });
            }
        }
    }
}
