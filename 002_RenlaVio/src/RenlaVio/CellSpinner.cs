/*
 * A CellToken set up for a single token whose token cannot be removed. It stores the key type
 * passed in at construction, which defaults to Int.
 */
using Eto.Forms;

namespace RenlaVio
{
    public class CellSpinner : CellToken
    {
        private KeyType Type;

        public CellSpinner(Panel context, StackLayout parent, KeyType key = KeyType.Int) : base(context, parent, false)
        {
            Type = key;
            RemoveTokenDisabled = true;
        }

        public CellSpinner(KeyType key = KeyType.Int) : base(false)
        {
            Type = key;
            RemoveTokenDisabled = true;
        }

        public enum KeyType
        {
            Int,
            String
        }
    }
}
