/*
 * A PrilatixColumn subtype with formatTitle defaulting to true; the constructor stores title and
 * data getter.
 */
using Eto.Forms;
using System;

namespace Prilatix
{
    public class NavigationCell : PrilatixColumn
    {
        public NavigationCell(string key, string title, Func<object, object> action, bool formatTitle = true) : base(key, formatTitle)
        {
            this.Title = title;
            this.GetData = action;
        }
        
    }
}
