using System.Collections.Generic;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// A titled group of select boxes in the tool panel.
    /// </summary>
    public class SelectGroup : BaseToolGroup
    {
        public List<SelectBaseItem> Items { get; set; }
    }
}
