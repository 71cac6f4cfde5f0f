/*
 * Holds the application's shared palette as public static Color fields and picks black or white
 * text for a given background. Each field is built once from a 0xRRGGBB literal when the class is
 * first used. None of the fields is readonly, so any code may reassign one at run time, and
 * readers see whatever value was last assigned. GetForeground does not use the fields and works
 * for any color.
 */
using Eto.Drawing;

namespace RenlaVio
{
    public static class PrilatixColors
    {
        /// <summary>
        /// Weighs the red, green and blue bytes (0–255 each) by 0.299, 0.587 and 0.114. These
        /// weights sum to 1, so luminance runs from 0 to 1, and alpha is ignored. A background at
        /// or below 0.5 gets white text and a brighter one gets black. Example: gray 127,127,127
        /// gives 0.498 and white text, 128,128,128 gives 0.502 and black text, and 255,255,255
        /// gives 1.0 and black text.
        /// </summary>
        public static Color GetForeground(Color background)
        {
            double luminance = (background.Rb * 0.299 + background.Gb * 0.587 + background.Bb * 0.114) / 255;

            if (luminance <= 0.5)
                return Colors.White;
            else
                return Colors.Black;
        }

        /// <summary>
        /// AccentColor must stay declared above SegmentedButtonAccent. Static fields initialize in
        /// textual order, and that later field reads AccentColor during initialization.
        /// </summary>
        public static Color AccentColor = Color.FromRgb(0xFF7E26);
        public static Color AltPlaceholderTextColor = Color.FromRgb(0x40ADD0);
        public static Color AttachmentBorderColor = Color.FromRgb(0xF0F2F2);
        /// <summary>
        /// VeltanorIn, CellRequired and NotificationCountError hold the same literal but are
        /// separate fields, so reassigning one leaves the others unchanged.
        /// </summary>
        public static Color VeltanorIn = Color.FromRgb(0xFF5B57);
        public static Color VeltanorOut = Color.FromRgb(0x59A500);
        public static Color ButtonBackground1 = Color.FromRgb(0xDDDDDD);
        public static Color CellRequired = Color.FromRgb(0xFF5B57);
        /// <summary>
        /// CellSelected equals AccentColor's starting value only by literal. Unlike
        /// SegmentedButtonAccent, it is not initialized from AccentColor.
        /// </summary>
        public static Color CellSelected = Color.FromRgb(0xFF7E26);
        public static Color CellSelectedNoEditMode = Color.FromRgb(0x828487);
        public static Color CellSelectedNoFocus = Color.FromRgb(0xFFAE48);
        public static Color CellSelectedReadonly = Color.FromRgb(0x7E6937);
        public static Color CellSelectedReadonlyNoFocus = Color.FromRgb(0xAE8B59);
        public static Color CellSelectedRowReadonly = Color.FromRgb(0xA89F8A);
        public static Color CellUnselectedReadonly = Color.FromRgb(0xCECECE);
        public static Color CompletionGreen = Color.FromRgb(0x3E8C44);
        public static Color DefaultBackground = Color.FromRgb(0xFFFFFF);
        public static Color DefaultForeground = Color.FromRgb(0x444444);
        public static Color DiscussionBlue = Color.FromRgb(0x428BD2);
        public static Color DiscussionGreen = Color.FromRgb(0x00C559);
        public static Color DiscussionGreenLight = Color.FromRgb(0xC7F3DB);
        public static Color DiscussionPreviewBodyForeground = Color.FromRgb(0xB7B7B7);
        public static Color DiscussionPreviewHeaderBackground = Color.FromRgb(0xF0F2F2);
        public static Color DiscussionPreviewHeaderForeground = Color.FromRgb(0x575757);
        public static Color FieldBackground = Color.FromRgb(0xF7F7F7);
        public static Color HighlightColor = Color.FromRgb(0xFFD8BE);
        public static Color LinkButton = Color.FromRgb(0x8882E2);
        public static Color ListingBackground = Color.FromRgb(0xF2F2F2);
        public static Color ListingAltBackground = Color.FromRgb(0xEEEEEE);
        public static Color DefaultBorder = Color.FromRgb(0xE6E6E6);
        public static Color ListingBorder = Color.FromRgb(0xC6C6C6);
        public static Color NotificationBoxError = Color.FromRgb(0xFC4242);
        public static Color NotificationBoxWarning = Color.FromRgb(0xFFBB33);
        public static Color NotificationBoxSuccess = Color.FromRgb(0x06AF72);
        public static Color NotificationCountError = Color.FromRgb(0xFF5B57);
        public static Color NotificationCountNotSynced = Color.FromRgb(0xFFBB33);
        public static Color PlaceholderForeground = Color.FromRgb(0xAAAAAA);
        public static Color PreviewTabControlBackground = Color.FromRgb(0xFFFFFF);
        public static Color PreviewTabItemdBackground = Color.FromRgb(0xF0F2F2);
        public static Color PreviewTabItemdForeground = Color.FromRgb(0x575757);
        public static Color PreviewTabItemSelectedForeground = Color.FromRgb(0xFFFFFF);
        public static Color PushBorder = Color.FromRgb(0xF0F0F0);
        public static Color PushText1 = Color.FromRgb(0x202020);
        public static Color PushText2 = Color.FromRgb(0xAFAFAF);
        /// <summary>
        /// Unlike the FromRgb fields, which are all opaque, this uses the library's transparent
        /// color. GetForeground would judge it by its RGB channels alone.
        /// </summary>
        public static Color ReadOnlyFieldBackground = Colors.Transparent;
        public static Color RequestInternal = Color.FromRgb(0xD6F0F8);
        public static Color RequestInternalCellReadonly = Color.FromRgb(0x96AEB6);
        public static Color RequestInternalCellSelected = Color.FromRgb(0x617D86);
        public static Color RequestInternalText = Color.FromRgb(0x8BCDF0);
        public static Color RequriedFieldBackground = Color.FromRgb(0xFFB6AE);
        public static Color SearchBoxBackground = Color.FromRgb(0xF2F2F2);
        public static Color SearchBoxFilterBackground = Color.FromRgb(0xD8D8D8);
        public static Color SearchBoxPlaceholder = Color.FromRgb(0xA8A8A8);
        /// <summary>
        /// Copies AccentColor when the class initializes, so a later assignment to AccentColor does
        /// not update this field.
        /// </summary>
        public static Color SegmentedButtonAccent = AccentColor;
        public static Color SegmentedButtonBorder = Color.FromRgb(0xD9D9D9);
        public static Color SegmentedButtonText1 = Color.FromRgb(0x444444);
        public static Color SegmentedButtonText2 = Color.FromRgb(0xFFFFFF);
        public static Color TabControlBackground = Color.FromRgb(0xCECECE);
        public static Color TabControlBackground2 = Color.FromRgb(0xB4B4B4);
        public static Color TabControlSeparator = Color.FromRgb(0x828487);
        public static Color TabItemHighlight = Color.FromRgb(0xDBDBDB);
        public static Color Text1 = Color.FromRgb(0x000000);
        public static Color Text2 = Color.FromRgb(0x909090);
        /// <summary>
        /// Text3 and SegmentedButtonText1 share DefaultForeground's literal but change
        /// independently.
        /// </summary>
        public static Color Text3 = Color.FromRgb(0x444444);
        public static Color Text4 = Color.FromRgb(0x888888);
        public static Color ToolbarBackground = Color.FromRgb(0xFFFFFF);
        public static Color ToolbarBorder = Color.FromRgb(0xD9D9D9);
        public static Color ToolbarButtonBackground = Color.FromRgb(0xF0F2F2);
        public static Color ToolbarForeground = Color.FromRgb(0x2C2C2C);
        public static Color ToolbarSeparator = Color.FromRgb(0xEEEEEE);
        public static Color WindowActions = Color.FromRgb(0x000000);
        public static Color WindowTitleBar = Color.FromRgb(0xFFFFFF);
        public static Color WSLockedBackground = Color.FromRgb(0x3A3A3A);
        public static Color WSLockedForeground = Color.FromRgb(0xFFFFFF);
        public static Color WSUnlockBtnBackground = Color.FromRgb(0x0AA4D6);
        public static Color WSUnlockBtnForeground = Color.FromRgb(0xFFFFFF);
        public static Color TextHighlightColor = Color.FromRgb(0x99B2C8);
        public static Color FieldMouseBorderColor = Color.FromRgb(0x111111);
        public static Color HtmlEditBoxBorderColor = Color.FromRgb(0xB0B0B0);
        public static Color DetailTabBarBorder = Color.FromRgb(0x585858);
        public static Color FieldBorder = Color.FromRgb(0xC4C4C4);
        public static Color TableHighlightedText = Color.FromRgb(0x0031C2);
        /// <summary>
        /// Repeats WSLockedBackground's literal. As with the other repeated values, each field
        /// changes on its own.
        /// </summary>
        public static Color GridPagerSelected = Color.FromRgb(0x3A3A3A);
    }
}
