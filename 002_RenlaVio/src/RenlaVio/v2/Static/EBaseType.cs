using Prilatix;

namespace RenlaVio.v2.Static
{
    /// <summary>
    /// Base property types of custom fields that a grid column can hold, as compared with a
    /// column's BasePropertyType.
    /// </summary>
    public static class EBaseType
    {
        public const int DATE = CustomProperty.DATE;
        public const int TIME = CustomProperty.TIME;
        public const int DATETIME = CustomProperty.DATETIME;
    }
}
