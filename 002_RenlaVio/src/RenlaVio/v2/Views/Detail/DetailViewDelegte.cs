/*
 * Parameterless callbacks for collapse, expand and fullscreen clicks in a detail view.
 */
using Prilatix;
using Eto.Forms;
using ValroRo;

namespace RenlaVio.v2.Views.Detail
{
    public interface DetailViewDelegte
    {
        void CollapseClicked();
        void ExpandClicked();
        void FullscreenClicked();
    }
}
