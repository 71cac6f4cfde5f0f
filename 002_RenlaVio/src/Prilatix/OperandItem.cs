/*
 * Wraps an Operand value as a list item for filter pickers. GetOperands builds the allowed operand
 * list for a FilterType, and each item carries its own key string. Text, Icon and GetTextIcon
 * derive a translated label, an image and a short symbol from the wrapped operand on every access.
 * Because the label goes through Language.Translate and the images come from PrilatixForm.Main,
 * both reflect what those hold at the time of the call, not at construction. Icon is marked
 * JsonIgnore, so Newtonsoft.Json serialization writes operand, Text and Key but skips the image.
 */
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class OperandItem : IListItem
    {
        /// <summary>
        /// Public get, private set: only the constructor assigns it, so an item's operand is fixed
        /// once built.
        /// </summary>
        public Operand operand { get; private set; }


        /// <summary>
        /// Key string chosen by GetOperands. The same Operand can carry different keys per filter
        /// type: Equal is "=" for numbers but "LIKE" for tags.
        /// </summary>
        private string key;
        public string Text
        {
            get
            {
                // Translated afresh on every read through GetTranslation; operands without a case
                // there fall back to the enum name.
                return GetTranslation(operand);
            }
            set
            {

            }
        }

        public string Key
        {
            get
            {
                return key;
            }
        }

        [JsonIgnore]
        public Image Icon
        {
            get
            {
                // Null for IsNull, IsNotNull and any operand GetIcon has no case for.
                return GetIcon(operand);
            }
        }


        public OperandItem(Operand operand, string key)
        {
            this.operand = operand;
            this.key = key;

        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it freely. Each FilterType case
        /// fills and returns its own list. A type with no case falls through to the final return
        /// and yields an empty list. Example: Date and NavigationDate share one case and get five
        /// items (From, To, Equal, IsNull, IsNotNull), while Time gets only the first three, with
        /// no null checks.
        /// </summary>
        public static List<OperandItem> GetOperands(FilterType type) 
        {
            List<OperandItem> operands = new List<OperandItem>();
            
            switch (type)
            {
                case FilterType.Time:
                    operands.Add(new OperandItem(Operand.From, ">"));
                    operands.Add(new OperandItem(Operand.To, "<"));
                    operands.Add(new OperandItem(Operand.Equal, "="));
                    return operands;

                case FilterType.Date:
                case FilterType.NavigationDate:
                    operands.Add(new OperandItem(Operand.From, ">"));
                    operands.Add(new OperandItem(Operand.To, "<"));
                    operands.Add(new OperandItem(Operand.Equal, "="));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;

                // String and ObjectJson share the MATCH and NOT MATCH keys, but only String also
                // offers Equal.
                case FilterType.String:
                    operands.Add(new OperandItem(Operand.Contains, "MATCH"));
                    operands.Add(new OperandItem(Operand.Equal, "="));
                    operands.Add(new OperandItem(Operand.NotContains, "NOT MATCH"));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;
                // Number is the only type offering Greater and Less; Date and Time express
                // ordering through From and To with the same > and < keys.
                case FilterType.Number:
                    operands.Add(new OperandItem(Operand.Equal, "="));
                    operands.Add(new OperandItem(Operand.NotEqual, "!="));
                    operands.Add(new OperandItem(Operand.Greater, ">"));
                    operands.Add(new OperandItem(Operand.Less, "<"));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;
                case FilterType.Object:
                case FilterType.ObjectQuery:
                case FilterType.Navigation:
                    operands.Add(new OperandItem(Operand.Equal, "="));
                    operands.Add(new OperandItem(Operand.NotEqual, "!="));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;
                case FilterType.ObjectJson:
                    operands.Add(new OperandItem(Operand.Contains, "MATCH"));
                    operands.Add(new OperandItem(Operand.NotContains, "NOT MATCH"));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;
                // Tag reuses Equal and NotEqual but keys them as LIKE and NOT LIKE instead of =
                // and !=.
                case FilterType.Tag:
                    operands.Add(new OperandItem(Operand.Equal, "LIKE"));
                    operands.Add(new OperandItem(Operand.NotEqual, "NOT LIKE"));
                    operands.Add(new OperandItem(Operand.IsNull, "is null"));
                    operands.Add(new OperandItem(Operand.IsNotNull, "is not null"));
                    return operands;
            }
            return operands;
        }

        /// <summary>
        /// Maps each operand to a translation key and asks Language.Translate for the text;
        /// unmatched operands return their enum name untranslated.
        /// </summary>
        private string GetTranslation(Operand op) 
        {
            switch(op) 
            {
                case Operand.Contains:
                    return Language.Translate("filter_contains");
                case Operand.Equal:
                    return Language.Translate("filter_equals");
                case Operand.From:
                    return Language.Translate("filter_from");
                case Operand.Greater:
                    return Language.Translate("filter_greater");
                case Operand.Less:
                    return Language.Translate("filter_less");
                case Operand.NotContains:
                    return Language.Translate("filter_not_contains");
                case Operand.NotEqual:
                    return Language.Translate("filter_not_eqauls");
                case Operand.To:
                    return Language.Translate("filter_to");
                case Operand.IsNull:
                    return Language.Translate("is_null");
                case Operand.IsNotNull:
                    return Language.Translate("is_not_null");
                default:
                    return op.ToString();
            }
        }

        /// <summary>
        /// Returns a short symbol for compact display, chosen from the operand alone. From and
        /// Greater both give "&gt;", and To and Less both give "&lt;", so the symbol cannot tell
        /// them apart. IsNull and IsNotNull each give a single character built from a code point,
        /// and anything else gives the enum name.
        /// </summary>
        public string GetTextIcon()
        {
            switch (operand) 
            {
                case Operand.Contains:
                {
                    return "%";
                }
                case Operand.Equal:
                {
                    return "=";
                }
                case Operand.From:
                {
                    return ">";
                }
                case Operand.Greater:
                {
                    return ">";
                }
                case Operand.Less:
                {
                    return "<";
                }
                case Operand.NotContains:
                {
                    return "!%";
                }
                case Operand.NotEqual:
                {
                    return "!=";
                }
                case Operand.To:
                {
                    return "<";
                }
                case Operand.IsNull:
                {
                    return Char.ConvertFromUtf32(0x2717);
                }
                case Operand.IsNotNull:
                {
                    return Char.ConvertFromUtf32(0x2713);
                }
                default:
                 return operand.ToString();
            }
        }

        /// <summary>
        /// Reads the image from PrilatixForm.Main on each call, so that instance must exist before
        /// Icon is read; IsNull, IsNotNull and unmatched operands return null.
        /// </summary>
        private Image GetIcon(Operand op)
        {
            switch(op)
            {
                case Operand.Contains:
                    return PrilatixForm.Main.FilterContains;
                case Operand.Equal:
                    return PrilatixForm.Main.FilterEqual;
                case Operand.From:
                    return PrilatixForm.Main.FilterFrom;
                case Operand.Greater:
                    return PrilatixForm.Main.FilterGreater;
                case Operand.Less:
                    return PrilatixForm.Main.FilterLess;
                case Operand.NotContains:
                    return PrilatixForm.Main.FilterNotContains;
                case Operand.NotEqual:
                    return PrilatixForm.Main.FilterNotEqual;
                case Operand.To:
                    return PrilatixForm.Main.FilterTo;
            }
            return null; 
        }
    }
}
