using System;
using System.Collections.Generic;

namespace Prilatix
{
    /// <summary>
    /// One saved filter condition, or a group of nested conditions when IsGroup is set and Filters
    /// holds the children.
    /// </summary>
    public class SerializedFilter
    {
        public int Section { get; set; }  // Section to filter
        public int FilterType { get; set; }  // Type of filter
        public int DataType { get; set; } // value type of filter
        public string ColumnName { get; set; }  // Property by which to filter
        public string Column { get; set; }  // Property by which to filter
        public string Operand { get; set; } // equals/like/gt/etc    operand type
        public string Join { get; set; } // And / Or
        public string Value { get; set; } // Value type string (date,string,numeric)
        public ValroRo.InovaObject ObjectValue { get; set; } // Value of type Object
        public List<ValroRo.InovaObject> Dataset { get; set; } // full dataset of type object
        public string[] DataQuery { get; set; } // value query to get full dataset of type object
        /// <summary>
        /// Filters is a plain field, not a property, so serializers that only look at properties
        /// may skip it.
        /// </summary>
        public List<SerializedFilter> Filters; // Filters for nesting
        public bool IsGroup { get; set; }
        public string LogOperator { get;  set; }
    }
}
