/*
 * Dispatches a FieldBase to the layout Add overload for its concrete type by testing the types in
 * a fixed order. It also provides helpers that pad a layout with empty cells and that check
 * whether a field's title label already sits in a given layout.
 */
using System;
using Eto.Forms;

namespace RenlaVio.v2.Views.FormField
{
    internal static class FormFieldExtenions
    {
        /// <summary>
        /// The first matching type test wins, so a subtype must be tested before its base type.
        /// FillDescriptionField derives from TextAreaField and is tested first; otherwise it would
        /// get TextAreaField's Add. The FillDescriptionField, HtmlField and TextAreaField overloads
        /// take no rowStart or rowEnd, so those arguments are dropped for them. The
        /// FillDescriptionField overload also raises the default numOfEmptyCols of 0 to 1. Any type
        /// not listed throws NotSupportedException.
        /// </summary>
        public static void Add(this FieldBase formField, DynamicLayout layout, bool rowStart = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            if (formField is ClaimStatusField)
                ((ClaimStatusField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is CustomerTestResultField)
                ((CustomerTestResultField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is VersionChannelField)
                ((VersionChannelField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is FillDescriptionField)
                ((FillDescriptionField)formField).Add(layout, numOfEmptyCols);
            else if (formField is JaltavoField)
                ((JaltavoField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is SolvetroField)
                ((SolvetroField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is TitleField)
                ((TitleField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is TextField)
                ((TextField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is SelectField)
                ((SelectField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is DbSelectField)
                ((DbSelectField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is MultiSelectField)
                ((MultiSelectField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is DbMultiSelectField)
                ((DbMultiSelectField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is HtmlField)
                ((HtmlField)formField).Add(layout, numOfEmptyCols);
            else if (formField is DateTimeField)
                ((DateTimeField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is CheckField)
                ((CheckField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is MultiEntryField)
                ((MultiEntryField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is EntryField)
                ((EntryField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is ButtonField)
                ((ButtonField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is TextAreaField)
                ((TextAreaField)formField).Add(layout, numOfEmptyCols);
            else if (formField is TagsField)
                ((TagsField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is AttachmentField)
                ((AttachmentField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is RequestCompletionField)
                ((RequestCompletionField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is ContactValuesField)
                ((ContactValuesField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else if (formField is ReqVisibilityField)
                ((ReqVisibilityField)formField).Add(layout, rowStart, rowEnd, numOfEmptyCols);
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Each empty column adds two space cells, so 3 columns add 6 cells; zero or a negative
        /// count adds none.
        /// </summary>
        public static void FillEmptyCols(this FieldBase formField, DynamicLayout layout, int numOfEmptyCols)
        {
            for (var i = 0; i < numOfEmptyCols; i++)
            {
                layout.AddSpace(false, false);
                layout.AddSpace(false, false);
            }
        }

        /// <summary>
        /// Returns false when the field, its title label or the label's parent is null; otherwise
        /// attachment is judged only by whether the title label's parent is this layout.
        /// </summary>
        public static bool IsAttached(this FieldBase formField, DynamicLayout layout)
        {
            if (formField?.TitleLbl?.Parent == null)
                return false;

            return formField.TitleLbl.Parent == layout;
        }
    }
}
