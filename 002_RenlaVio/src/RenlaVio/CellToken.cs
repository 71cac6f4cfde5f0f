/*
 * Offers the records in DataSet in an ApiSelectItem and keeps Data as the ids picked there.
 * DataSet is read as a List of InovaObject, and anything else counts as an empty list. The base
 * LoadData runs LoadApiSelect, then LoadValues, on the UI thread. A change in the select flows
 * back through ValueView's handler to Data and ValueChanged.
 */
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    /// <summary>
    /// Token cell that picks from the records given in DataSet.
    /// </summary>
    public class CellToken : CellTokenBase
    {
        public CellToken(Panel context, StackLayout parent, bool allowMultipleTokens = true) : base(context, parent, allowMultipleTokens)
        {
        }

        public CellToken(bool allowMultipleTokens = true) : base(allowMultipleTokens)
        {
        }

        public override object Data { get; set; }

        public override ApiSelectBase ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new ApiSelectItem(false)
                    {
                        AllowMultipleTokens = AllowMultipleTokens
                    };
                    _value.ValueChanged += (sender, e) =>
                    {
                        // Data is rewritten as ids: an int list when several tokens are allowed,
                        // else one int or null. This lets LoadValues pick the same records again.
                        // ReturnFullObject changes only what listeners receive.
                        Data = GetValues(true);
                        if (ReturnFullObject)
                            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(_value.SelectedItems));
                        else
                            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
                    };
                }
                return _value;
            }
        }

        protected override void LoadApiSelect()
        {
            if (bulkMode) return;
            (ValueView as ApiSelectItem).Items = DataSet as List<InovaObject> ?? new List<InovaObject>();
            ValueView.Init();
        }

        protected override void LoadValues()
        {
            if (bulkMode) return;
            var items = DataSet as List<InovaObject> ?? new List<InovaObject>();
            if (Data is IEnumerable<int> ids)
            {
                // Every record whose id is in the set is picked, in DataSet's order. For Data [7,
                // 3], the records with ids 3 and 7 both show, and ids missing from DataSet are
                // dropped.
                ValueView.SelectedItems = items.Where(arg => ids.Contains(Convert.ToInt32(arg.id))).ToList();
            }
            else if (Data != null)
            {
                // A single value is compared as text, so Data 5 matches an id of 5 or "5". Take(1)
                // keeps only the first match.
                ValueView.SelectedItems = items.Where(arg => Equals(Convert.ToString(arg.id), Convert.ToString(Data))).Take(1).ToList();
            }
            else
            {
                ValueView.SelectedItems = new List<InovaObject>();
            }
        }
    }
}
