/*
 * A contact cell that edits a ContactValue object in place: its value and note text boxes write
 * straight into the object held in Data. Every change, including a delete from the icon's menu,
 * raises ValueChanged with that same object rather than with text, so the listener sees the whole
 * updated record. Unlike the base cell, it has no title row.
 */
using Prilatix;
using Eto.Forms;

namespace RenlaVio
{

    /// <summary>
    /// ย่อยลงไปอีกนิดนึง สำหรับ Cell ที่แสดงให้ใช้งานแค่ Text 
    /// </summary>
    public class CellContactValue : CellContact
    {
        #region Data
        private TextBox _note;
        #endregion

        #region Property
        public TextBox Note
        {
            get
            {
                if (_note == null)
                {
                    _note = new TextBox();
                    _note.BackgroundColor = valueBackground;
                    _note.TextColor = valueColor;
                    _note.Font = FormHelper.CellValueFont;
                    _note.PlaceholderText = Language.Translate("contact_basic_note_lbl");
                    // The edit is written into the ContactValue before the event is raised, so
                    // listeners read the new note from Data. If Data is not a ContactValue, the
                    // event is still raised, with Data unchanged.
                    Note.TextChanged += (sender, e) =>
                    {
                        if (Data is ContactValue cv)
                        {
                            cv.note = _note.Text;
                        }
                        ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
                    };
                }
                return _note;
            }
        }
        #endregion

        #region Contructor
        public CellContactValue(Panel context, StackLayout parent, string type) : base(context, parent, type)
        {

        }
        #endregion

        #region Methods
        public override void InitView()
        {

            Layout.BeginHorizontal();
            Layout.Add(Icon, false, false);
            Layout.Add(ValueView, true, false);
            // The icon, the value box and the note box share one row, and both text boxes expand.
            Layout.Add(Note, true, false);
            Layout.EndHorizontal();
        }

        public override void LoadData()
        {
            if (bulkMode)
                return;

            Application.Instance.Invoke(() =>
            {
                // Anything other than a ContactValue clears both boxes.
                ValueView.Text = this.Data is ContactValue ? (Data as ContactValue).value : "";
                Note.Text = this.Data is ContactValue ? (Data as ContactValue).note : "";
            });

        }

        protected override void _icon_MouseUp(object sender, MouseEventArgs e)
        {
            // The menu's first entry is disabled and only shows the current value as a heading.
            // The second entry marks the contact as deleted.
            new ContextMenu(){
                Items = { { new Command((sender2, e2) => {

                }){ MenuText = ValueView.Text, Enabled = false }, 0}, { new Command((sender2, e2) => {
                    Delete();
                }){ MenuText = Language.Translate("server_conflict_deleteBtn_lbl"), Enabled = true }, 0} }
            }.Show(Icon);
        }

        protected override void ValueViewChanged()
        {
            if (Data is ContactValue cv)
            {
                // The value is written into the record before notifying, so the event carries the
                // updated object.
                cv.value = ValueView.Text;
            }
            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
        }

        private void Delete()
        {
            if (Data is ContactValue cv)
            {
                // Deleting only sets status to "D". The cell stays on screen, and it is up to the
                // ValueChanged listener to act on the flag.
                cv.status = "D";
            }
            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
        }
        #endregion
    }
}
