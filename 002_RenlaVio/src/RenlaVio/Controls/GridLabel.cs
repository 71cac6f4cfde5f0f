/*
 * Text label that keeps two renderings of its text and shows the one chosen by SingleLine. Setting
 * Text stores both: null or whitespace becomes an empty string, and the single-line copy turns
 * each \n into a space and drops each \r, so "a\r\nb" shows as "a b". Toggling SingleLine
 * re-applies the stored text.
 */
using Eto.Forms;
using System;

namespace RenlaVio.Controls
{
    [Eto.Handler(typeof(GridLabel.IHandler))]
    public partial class GridLabel : TextControl
    {
        public int DefaultHeight { get; set; }

        private string multiLineText;
        private string singleLineText;
        private bool singleLine;
        public bool SingleLine
        {
            get { return singleLine; }
            set { singleLine = value; SetText(); }
        }

        public override string Text
        {
            get
            {
                 return multiLineText;
            }

            set
            {
                multiLineText = string.IsNullOrWhiteSpace(value) ? "" : value;
                singleLineText = string.IsNullOrWhiteSpace(value) ? "" : value.Replace("\n", " ").Replace("\r", "");

                SetText();
            }
        }

        new IHandler Handler { get { return (IHandler)base.Handler; } }

        public GridLabel(int defHeight = 30)
        {
            DefaultHeight = defHeight;
        }

        private void SetText()
        {
            if (SingleLine)
            {
                base.Text = singleLineText;
                return;
            }

            base.Text = multiLineText;
        }
    }
}
