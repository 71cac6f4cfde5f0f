/*
 * A database multi-select whose NOT IN list can be built by a caller-supplied function from the
 * selected keys. It does not reload selected values from the database when the keys change.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio.v2.ViewModels.Select
{
    public class DbMultiEntryBoxViewModel : DbMultiSelectBoxViewModel
    {
        private Func<List<string>, string> _notInFunc;
        public Func<List<string>, string> NotInFunc
        {
            get => _notInFunc;

            set
            {
                if (_notInFunc != value)
                {
                    _notInFunc = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// With NotInFunc null, falls back to the comma-joined keys.
        /// </summary>
        protected override string GetNotIn()
        {
            if (NotInFunc != null)
            {
                return NotInFunc(SelectedKeys);
            }
            return base.GetNotIn();
        }

        /// <summary>
        /// Left empty, so setting SelectedKeys leaves SelectedValues as they are.
        /// </summary>
        protected override void LoadSelectedValue()
        {
        }
    }
}
