namespace RenlaVio.v2.Controls.Text
{
    /// <summary>
    /// Single-line box that reads like a label while it is read-only and becomes a text box when
    /// editing starts.
    /// </summary>
    public class EditableLabel : Eto.Forms.TextBox
    {
    }
}
