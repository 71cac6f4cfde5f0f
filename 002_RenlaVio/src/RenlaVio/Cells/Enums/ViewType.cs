namespace RenlaVio.Cells.Enums
{
    /// <summary>
    /// What a grid cell view shows: a value of a row, or the quick filter of a column.
    /// </summary>
    public enum ViewType
    {
        Cell = 0,
        Filter = 1
    }
}
