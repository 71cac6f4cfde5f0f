/*
 * Holds static colours that are read by name, plus three lookup tables built once when the type
 * initializes. Each Color comes from Color.FromRgb with a packed 0xRRGGBB value. The fields are
 * static but not readonly, so assigning one changes it for every later reader. BackgroundColors
 * and ForegroundColors share the same twelve keys, so a class name gives a fill and a text colour
 * as a pair. FilterColors uses capitalised keys, and the default Dictionary comparer is
 * case-sensitive, so "Orange" and "orange" never find each other's entries. A name absent from a
 * table throws KeyNotFoundException on an indexer lookup.
 */
using Eto.Drawing;
using System.Collections.Generic;

namespace RenlaVio
{
    /// <summary>
    /// Named colours of the classic sections and dialogs, and the colour classes that the server
    /// names for catalog tiles, request types and filters.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// White and Black hold the same values as the "white" and "black" fills in
        /// BackgroundColors.
        /// </summary>
        public static Color White = Color.FromRgb(0xFFFFFF);
        public static Color Black = Color.FromRgb(0x000000);

        /// <summary>
        /// CdeskOrange, CdeskDark and PrilatixCyan equal the "orange", "dark" and "cyan" classes.
        /// The tables use their own FromRgb calls, so changing a field here leaves the tables as
        /// they are.
        /// </summary>
        public static Color CdeskOrange = Color.FromRgb(0xFF7E26);
        public static Color CdeskDark = Color.FromRgb(0x3A3A3A);
        public static Color CdeskInternalFillOrange = Color.FromRgb(0xFFAE48);
        public static Color PrilatixCyan = Color.FromRgb(0x0AA4D6);

        /// <summary>
        /// DiscussionBlue equals the "blue" class; DiscussionGreen has no entry in any table.
        /// </summary>
        public static Color DiscussionBlue = Color.FromRgb(0x428BD2);
        public static Color DiscussionGreen = Color.FromRgb(0x00C559);

        /// <summary>
        /// CellRed and CellGreen repeat the "red" and "green" classes. CellGray, CellFilter and
        /// CellFilterFocus appear in no table.
        /// </summary>
        public static Color CellGray = Color.FromRgb(0xA8A8A8);
        public static Color CellRed = Color.FromRgb(0xFF5B57);
        public static Color CellGreen = Color.FromRgb(0x59A500);
        public static Color CellFilter = Color.FromRgb(0xF7F7F7);
        public static Color CellFilterFocus = Color.FromRgb(0xFFD8BE);

        /// <summary>
        /// ValueBackground has the same value as CellFilter and the alternate colour of the group
        /// below.
        /// </summary>
        public static Color DetailTitleColor = Color.FromRgb(0x909090);
        public static Color DetailValueColor = Color.FromRgb(0x444444);
        public static Color HeaderBackgroud = Color.FromRgb(0xF0F2F2);
        public static Color ValueBackground = Color.FromRgb(0xF7F7F7);

        /// <summary>
        /// This group gives background, tab, alternate, border and hint colours.
        /// </summary>
        public static Color WelvaVik_BackgorundColor = Color.FromRgb(0xF2F2F2);
        public static Color WelvaVik_TabBackgorund = Color.FromRgb(0xEEEEEE);
        public static Color WelvaVik_AlternateColor = Color.FromRgb(0xF7F7F7);
        public static Color WelvaVik_BorderColor = Color.FromRgb(0xC6C6C6);
        public static Color WelvaVik_HintColor = Color.FromRgb(0x888888);

        /// <summary>
        /// This group fills the same roles as the one above, without an alternate colour. Its
        /// background equals the White field, and its tab background equals the "gray" class.
        /// </summary>
        public static Color AdamS_BackgorundColor = Color.FromRgb(0xFFFFFF);
        public static Color AdamS_TabBackgorund = Color.FromRgb(0x828487);
        public static Color AdamS_BorderColor = Color.FromRgb(0xE6E6E6);
        public static Color AdamS_HintColor = Color.FromRgb(0xAAAAAA);

        /// <summary>
        /// Background of a colour class, keyed by the class name that the server sends.
        /// </summary>
        public static Dictionary<string, Color> BackgroundColors = new Dictionary<string, Color>
        {
            { "white", Color.FromRgb(0xFFFFFF) },
            { "gray", Color.FromRgb(0x828487) },
            { "dark", Color.FromRgb(0x3A3A3A) },
            { "black", Color.FromRgb(0x000000) },
            { "red", Color.FromRgb(0xFF5B57) },
            { "orange", Color.FromRgb(0xFF7E26) },
            { "yellow", Color.FromRgb(0xFFBB33) },
            { "green", Color.FromRgb(0x59A500) },
            { "teal", Color.FromRgb(0x06AF72) },
            { "cyan", Color.FromRgb(0x0AA4D6) },
            { "blue", Color.FromRgb(0x428BD2) },
            { "purple", Color.FromRgb(0x8882E2) },
        };

        /// <summary>
        /// Text colour of a colour class, for the same keys as BackgroundColors.
        /// </summary>
        public static Dictionary<string, Color> ForegroundColors = new Dictionary<string, Color>
        {
            { "white", Color.FromRgb(0x000000) },
            { "gray", Color.FromRgb(0xFFFFFF) },
            { "dark", Color.FromRgb(0xFFFFFF) },
            { "black", Color.FromRgb(0xFFFFFF) },
            { "red", Color.FromRgb(0xFFFFFF) },
            { "orange", Color.FromRgb(0x000000) },
            { "yellow", Color.FromRgb(0x000000) },
            { "green", Color.FromRgb(0xFFFFFF) },
            { "teal", Color.FromRgb(0xFFFFFF) },
            { "cyan", Color.FromRgb(0xFFFFFF) },
            { "blue", Color.FromRgb(0xFFFFFF) },
            { "purple", Color.FromRgb(0xFFFFFF) },
        };

        /// <summary>
        /// The colours a user can give a saved filter, in the order the picker shows them.
        /// </summary>
        public static Dictionary<string, Color> FilterColors = new Dictionary<string, Color>
        {
            { "Orange", Color.FromRgb(0xFF7E26) },
            { "Red", Color.FromRgb(0xFF5B57) },
            { "Yellow", Color.FromRgb(0xFFBB33) },
            { "Green", Color.FromRgb(0x59A500) },
            { "Teal", Color.FromRgb(0x06AF72) },
            { "Cyan", Color.FromRgb(0x0AA4D6) },
            { "Blue", Color.FromRgb(0x428BD2) },
            { "Purple", Color.FromRgb(0x8882E2) },
            { "Gray", Color.FromRgb(0x828487) },
            { "Dark", Color.FromRgb(0x3A3A3A) },
        };
    }
}
