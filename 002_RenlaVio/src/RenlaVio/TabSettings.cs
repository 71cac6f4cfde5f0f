/*
 * Plain data for one tab: icon path, item id, section number, selected flag, title and url.
 */
using System.Runtime.CompilerServices;
using Eto.Forms;

namespace RenlaVio
{
    public class TabSettings
    {
        public string iconPath { get; set; }
        public int itemId { get; set; }
        public int section { get; set; }
        public bool selected { get; set; }
        public string title { get; set; }
        public string url { get; set; }
    }
}
