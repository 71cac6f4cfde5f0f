/*
 * A PrilatixColumn subtype that always passes true to base, storing title and getter.
 */
using System;

namespace Prilatix
{
    public class CheckboxColumn : PrilatixColumn
    {
        public CheckboxColumn(string key, string title, Func<object, object> action) : base(key, true)
        {
            this.Title = title;
            this.GetData = action;
        }
    }
}
