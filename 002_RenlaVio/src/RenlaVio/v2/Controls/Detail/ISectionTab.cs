/*
 * Tabs that expose a settable flag for secondary tab support.
 */
namespace RenlaVio.v2.Controls.Detail
{
    public interface ISectionTab
    {
        bool SupportSecondaryTab { get; set; }
    }
}
