/*
 * One filter condition: operator, operand and value, all freely settable.
 */
using System;

namespace Prilatix
{
    public class GridColumnFilterRecord
    {
        public OperatorItem Operator { get; set; }
        public OperandItem Operand { get; set; }
        public Object Value { get; set; }
    }
}
