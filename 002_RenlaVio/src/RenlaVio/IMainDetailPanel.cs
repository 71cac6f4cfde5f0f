/*
 * Detail panel contract with a read-only back action and a settable draft_id. It also has hooks
 * for after a successful post and for refreshing lists, and shows an HtmlEditor under a title.
 */
using Eto.Forms;

namespace RenlaVio
{
    public interface IMainDetailPanel
    {
        public System.Action OnBackPressed { get; }
        public int draft_id { get; set; }


        void AfterPostSuccess();
        void RefreshLists();
        void ShowHtmlEditor(HtmlEditor editor, string title);
    }
}
