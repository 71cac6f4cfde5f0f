/*
 * General column type; formatTitle defaults to true, and title and getter are stored as given.
 */
using System;

namespace Prilatix
{
    public class TextColumn : PrilatixColumn
    {
        
        public TextColumn(string key, string title, Func<object, object> action, bool formatTitle = true) : base(key, formatTitle)
        {
            this.Title = title;
            this.GetData = action;
        }
    }
}
