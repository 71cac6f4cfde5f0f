using Eto;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Shows a discussion thread. The platform handler renders the HTML and reloads it each time
    /// Discussions is set.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class DiscussionBrowser : Control
    {
        private static Image openFileIcon;
        private static Image downloadFileIcon;

        /// <summary>
        /// Icon of the link that opens an attached file, embedded in the generated HTML.
        /// </summary>
        public static Image OpenFileIcon => openFileIcon ??= ResourcesManager.GetImage("ico-open-modal");

        /// <summary>
        /// Icon of the link that downloads an attached file, embedded in the generated HTML.
        /// </summary>
        public static Image DownloadFileIcon => downloadFileIcon ??= ResourcesManager.GetImage("ico-cloud-download");

        public new IHandler Handler => (IHandler)base.Handler;

        public List<Prilatix.Discussion> Discussions
        {
            get => Handler.Discussions;
            set => Handler.Discussions = value;
        }

        public int HighlightedDiscussionId
        {
            get => Handler.HighlightedDiscussionId;
            set => Handler.HighlightedDiscussionId = value;
        }

        public bool ShowLinks
        {
            get => Handler.ShowLinks;
            set => Handler.ShowLinks = value;
        }

        public new interface IHandler : Control.IHandler
        {
            List<Prilatix.Discussion> Discussions { get; set; }
            int HighlightedDiscussionId { get; set; }
            bool ShowLinks { get; set; }
        }
    }
}
