/*
 * A TextColumn that also keeps a table name and a property table name, both fixed at construction
 * because their setters are private.
 */
using Eto.Forms;
using System;

namespace Prilatix
{
    public class PropertyColumn : TextColumn
    {
        public string PropertyTableName { get; private set; }
        public string TableName { get; private set; }
        
        public PropertyColumn(string key, string title, Func<object, object> action, bool formatTitle, string tableName, string propertyTableName) : base(key, title, action, formatTitle)
        {
            this.PropertyTableName = propertyTableName;
            this.TableName = tableName;
        }
    }
}
