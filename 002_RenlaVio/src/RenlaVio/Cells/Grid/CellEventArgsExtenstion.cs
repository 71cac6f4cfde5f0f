/*
 * Unwraps grid event items: when the row item is an ObjectReference its Value is returned,
 * otherwise the item itself, for both cell events and grid mouse events.
 */
using RenlaVio.v2.Models;
using System;

namespace RenlaVio.Cells.Grid
{
    public static class CellEventArgsExtenstion
    {
        public static object Object(this Eto.Forms.CellEventArgs args)
        {
            if (args.Item is ObjectReference reference)
            {
               return reference.Value;
            }
            else
                return args.Item;
        }
        public static object Object(this Eto.Forms.GridCellMouseEventArgs args)
        {
            if (args.Item is ObjectReference reference)
            {
                return reference.Value;
            }
            else
                return args.Item;
        }
    }
}
