/*
 * Wraps an Operator value as a list item. Text and Key both report the enum name, while Icon and
 * GetTextIcon map the same value to an image from PrilatixForm.Main or to a short symbol.
 */
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System;

namespace Prilatix
{
    public class OperatorItem : IListItem
    {
        private Operator operand;
        private string key;
        public string Text
        {
            get
            {
                return operand.ToString();
            }
            // Any value other than "or" in any letter case, including null, sets AND; for example
            // "Or" gives OR and "xor" gives AND.
            set
            {
                if (value?.ToLower() == "or")
                {
                    operand = Operator.OR;
                }
                else
                {
                    operand = Operator.AND;
                }
            }
        }

        public string Key
        {
            get
            {
                return operand.ToString();
            }
        }

        [JsonIgnore]
        public Image Icon
        {
            get
            {
                return GetIcon(operand);
            }
        }

        public OperatorItem( Operator operand, string key)
        {
            this.operand = operand;
            this.key = key;

        }
        /// <summary>
        /// AND gives "&amp;&amp;", OR gives "|", and any other value gives null.
        /// </summary>
        public string GetTextIcon()
        {
            string icon;
            switch (operand) 
            {
                case Operator.AND:
                {
                    icon = "&&";
                    break;
                }
                case Operator.OR:
                {
                    icon = "|";
                    break;
                }
                default:
                    return null;
            }
            return icon;
        }
        /// <summary>
        /// Null for any operator other than AND and OR.
        /// </summary>
        private Image GetIcon(Operator op)
        {
            switch (op)
            {
                case Operator.AND:
                    return PrilatixForm.Main.FilterAND;
                case Operator.OR:
                    return PrilatixForm.Main.FilterOR;
            }
            return null;
        }
    }
    
  
}
