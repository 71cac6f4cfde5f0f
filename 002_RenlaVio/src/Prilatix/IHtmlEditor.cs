/*
 * Editor contract with settable HTML content, a read-only selection, a context-menu flag and an
 * insert call.
 */
namespace Prilatix
{
    public interface IHtmlEditor
    {
        public string HtmlContent { get; set; }
        public string Selection { get; }

        public bool CustomContexMenu { get; set; }

        public void InsertTest();
    }
}
