/*
 * Cell styles numbered 0 to 19 in declared order, with Default as the zero value. Each member has
 * an explicit number, so reordering lines does not change stored values.
 */
namespace RenlaVio
{
    public enum CellStyle
    {
        Default = 0,
        LargeText = 1,
        Columns = 2,
        Push = 3,
        Task = 4,
        Fill = 5,
        Company = 6,
        InternalFillCell = 7,
        Request = 8,
        Contract = 9,
        WorkOrder = 10,
        Contact = 11,
        UserSelect = 12,
        Wall = 13,
        Anno = 14,
        CmdbCi = 15,
        WallUser = 16,
        Log = 17,
        Discussion = 18,
        Combo = 19
    }
}
