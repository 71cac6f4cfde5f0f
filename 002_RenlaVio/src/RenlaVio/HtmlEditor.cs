/*
 * Wraps a platform web view as a rich-text editor whose real work, such as inserting nodes or
 * text, running scripts and pasting images, goes to an IHtmlEditorHandler. Setting FillId loads
 * the linked work order and request, and ContextMenu uses them to offer insert-template entries
 * next to copy and paste. Clipboard HTML on Mac is cut down to its fragment by
 * ExtractHtmlFragmentFromClipboardData before it is inserted. Paste turns clipboard files into
 * base64 image blobs. Dispose unhooks the public handler fields and clears the stored content
 * strings.
 */
using System;
using Prilatix;
using Eto.Forms;

namespace RenlaVio
{
    [Eto.Handler(typeof(HtmlEditor.IHtmlEditorHandler))]
    public class HtmlEditor : Eto.Forms.WebView
    {
        /// <summary>
        /// fillId, req and wo are set together only in the FillId setter, and the context-menu
        /// templates read req and wo.
        /// </summary>
        private BaseFill fillId;
        private Request req;
        private WorkOrder wo;

        public string Content { set => Handler.Content = value; }
        public bool DisableAutoPaste { get; set; }
        public BaseFill FillId
        {
            get => fillId;
            set
            {
                // The request id is taken from the work order when one is found, and from the fill
                // itself otherwise. Setting null clears both lookups, which removes the template
                // entries from later menus.
                fillId = value;
                if (value != null)
                {
                    wo = PrilatixRepository.GetItem<WorkOrder>(value.work_order_id);
                    int reqId = wo != null ?  wo.request_id : value.request_id;
                    req = PrilatixRepository.GetItem<Request>(reqId);
                }
                else
                {
                    wo = null;
                    req = null;
                }                
            }
        }

        /// <summary>
        /// The handler is cast to the editor interface, so a handler registered without
        /// IHtmlEditorHandler would fail on this cast.
        /// </summary>
        public new IHtmlEditorHandler Handler => (IHtmlEditorHandler) base.Handler;
        public bool Inited => Handler.Inited;
        public string LastSavedContent { get; set; }
        public string OriginalContent { get; set; }

        public HtmlEditor(string content = null)
        {
            OriginalContent = content;
            LastSavedContent = content;
        }

        /// <summary>
        /// Clipboard content is read once, when the menu is built. Paste inserts that snapshot even
        /// if the clipboard changes before the click, and it prefers HTML, inserted as a node, over
        /// plain text. Copy replaces the clipboard with the selected text given by the caller and
        /// is disabled when that text is empty. Every entry is added with order 0.
        /// </summary>
        public void ContextMenu(string selectedText)
        {
            ContextMenu menu = new ContextMenu();
            string range = selectedText;
            string clipboard = "";
            bool html = false;
            if (!string.IsNullOrEmpty(Clipboard.Instance.Html))
            {
                html = true;
                clipboard = Clipboard.Instance.Html;
                if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                {
                    // On Mac, the clipboard HTML carries a header with fragment offsets, and only
                    // the marked fragment is pasted.
                    clipboard = ExtractHtmlFragmentFromClipboardData(clipboard);
                }
            }
            else if (!string.IsNullOrEmpty(Clipboard.Instance.Text))
            {
                clipboard = Clipboard.Instance.Text;
            }
            Command copyCommand = new Command((sender, e) => { Clipboard.Instance.Clear(); Clipboard.Instance.Text = range; }) { MenuText = Language.Translate("prilatix_default_copy"), Enabled = !string.IsNullOrEmpty(range) };
            menu.Items.Add(copyCommand, 0);
            Command pasteCommand = new Command((sender, e) => {
                if (html)
                {
                    Handler.InsertNode(clipboard);
                }
                else
                {
                    Handler.InsertText(clipboard);
                } 
            }) { MenuText = Language.Translate("prilatix_paste"), Enabled = !string.IsNullOrEmpty(clipboard)};
            menu.Items.Add(pasteCommand, 0);
            if (req != null)
            {
                Command template6 = new Command((sender, e) =>
                 {
                     // The prefix is the first three characters of the translated request label,
                     // so a translation shorter than three characters throws
                     // ArgumentOutOfRangeException when the entry is clicked.
                     string text = Language.Translate("task_request_lbl").Substring(0, 3) + ". " + req.Header + " / " + req.req_title;
                     Handler.InsertText(text);
                 }) { MenuText = Language.Translate(Language.Translate("task_request_lbl") + " - " + Language.Translate("cdkes_default_title").Replace(":", "").ToLower()) };
                menu.Items.Add(template6, 0);

                Command template7 = new Command((sender, e) =>
                 {
                     string text = Language.Translate("task_request_lbl").Substring(0, 3) + ". " + req.Header + " / " + StringUtils.HtmlConvert(req.req_text);
                     Handler.InsertText(text);
                 }) { MenuText = Language.Translate("task_request_lbl") + " - " + Language.Translate("task_text_lbl").Replace(":", "").ToLower() };
                menu.Items.Add(template7, 0);
            }

            // Work order entries appear only when FillId led to an existing work order. They
            // insert "CDWO-" followed by the number, " / " and the name or the description passed
            // through StringUtils.HtmlConvert.
            if (wo != null)
            {
                Command template2 = new Command((sender, e) =>
                {
                    string text = "CDWO-" + wo.number.ToString() + " / " + StringUtils.HtmlConvert(wo.name);
                    Handler.InsertText(text);
                }) { MenuText = Language.Translate("prilatix_work_order") + " - " + Language.Translate("cdkes_default_title").Replace(":", "").ToLower() };
                menu.Items.Add(template2, 0);

                Command template3 = new Command((sender, e) =>
                {
                    string text = "CDWO-" + wo.number.ToString() + " / " + StringUtils.HtmlConvert(wo.description);
                    Handler.InsertText(text);
                }) { MenuText = Language.Translate("prilatix_work_order") + " - " + Language.Translate("task_text_lbl").Replace(":", "").ToLower() };
                menu.Items.Add(template3, 0);
            }

            menu.Show();
        }

        /// <summary>
        /// The script result is not returned here. It is handed to the action through the handler's
        /// ExecuteScriptWithResult. The script string differs by platform: on Mac it is a full
        /// call, and elsewhere it is the bare function name.
        /// </summary>
        public void GetContent(Action<string> action)
        {
            if(PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                Handler.ExecuteScriptWithResult("getHtml();", action);
            }
            else
            {
                Handler.ExecuteScriptWithResult("getHtml", action);
            }
           
        }
        public void Init()
        {
            Handler.Init();            
        }
        /// <summary>
        /// Each clipboard file is read, base64-encoded and pasted as an image blob. The first
        /// directory ends the whole loop, so later files are not pasted. A file that does not exist
        /// or cannot be read is logged and skipped.
        /// </summary>
        public new void Paste()
        {
            if (DisableAutoPaste)
            {
                return;
            }
            var items = Clipboard.Instance.Uris;
            if (items != null)
            {
                foreach (Uri file in items)
                {
                    if (!string.IsNullOrEmpty(file.LocalPath))
                    {
                        try
                        {
                            // Each pasteboard URL is converted by the application to a file path
                            // before its attributes are read. An exception at any step is logged,
                            // and the next file is tried.
                            string path = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(file.LocalPath);
                            System.IO.FileAttributes fileAttributes = System.IO.File.GetAttributes(path);
                            if (fileAttributes.HasFlag(System.IO.FileAttributes.Directory))
                            {
                                return;
                            }
                            else if (path != System.IO.Path.GetDirectoryName(path))
                            {

                                byte[] byteData = System.IO.File.ReadAllBytes(path);
                                var base64 = Convert.ToBase64String(byteData);
                                Handler.PasteImageBlob(base64);
                            }
                        }
                        catch (Exception ex)
                        {
                            PrilatixLogger.Log("", ex);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Only the handler's Inited getter is evaluated, and its result is dropped. Because the
        /// method is declared new, a call through a WebView or Control reference runs the base
        /// RequestFocus instead.
        /// </summary>
        public new void RequestFocus()
        {
            _ = Inited;
        }
        /// <summary>
        /// The header's StartFragment and EndFragment values are read as the ten characters that
        /// follow each marker. For example, "StartFragment:0000000105" gives 105. A missing marker
        /// or an out-of-range start returns an "ERROR: ..." string instead of throwing. A
        /// non-numeric value makes Int32.Parse throw, and fewer than ten following characters make
        /// Substring throw.
        /// </summary>
        internal static string ExtractHtmlFragmentFromClipboardData(string htmlDataString)
        {
            int startHTML = htmlDataString.IndexOf("StartFragment:");
            if (startHTML < 0)
            {
                return "ERROR: Unrecognized html header";
            }
            startHTML = Int32.Parse(htmlDataString.Substring(startHTML + "StartFragment:".Length, 10));
            if ((startHTML < 0) || (startHTML > htmlDataString.Length))
            {
                return "ERROR: Unrecognized html header";
            }

            int endHTML = htmlDataString.IndexOf("EndFragment:");
            if (endHTML < 0)
            {
                return "ERROR: Unrecognized html header";
            }
            endHTML = Int32.Parse(htmlDataString.Substring(endHTML + "EndFragment:".Length, 10));
            // The end offset is capped at the UTF-8 byte count, because the slice is taken from
            // the UTF-8 bytes, not from the string's characters.
            if (endHTML > System.Text.Encoding.UTF8.GetByteCount(htmlDataString))
            {
                endHTML = System.Text.Encoding.UTF8.GetByteCount(htmlDataString);
            }
            byte[] htmlBytes = System.Text.Encoding.UTF8.GetBytes(htmlDataString);
            return System.Text.Encoding.UTF8.GetString(htmlBytes, startHTML, endHTML - startHTML);
        }

        /// <summary>
        /// Every delegate is removed from OnChange, DocumentLoaded, OnBlur and OnPaste, so the
        /// editor no longer refers to its subscribers. The stored content strings are then cleared
        /// before the base dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (OnChange != null)
            {
                foreach (var d in OnChange.GetInvocationList())
                {
                    OnChange -= d as EventHandler<string>;
                }
            }
            if (DocumentLoaded != null)
            {
                foreach (var d in DocumentLoaded.GetInvocationList())
                {
                    DocumentLoaded -= d as EventHandler;
                }
            }
            if (OnBlur != null)
            {
                foreach (var d in OnBlur.GetInvocationList())
                {
                    OnBlur -= d as EventHandler;
                }
            }
            if (OnPaste != null)
            {
                foreach (var d in OnPaste.GetInvocationList())
                {
                    OnPaste -= d as EventHandler;
                }
            }
            OriginalContent = null;
            LastSavedContent = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// These are public delegate fields, not events, so any holder can invoke or replace them.
        /// DocumentLoaded hides the WebView event of the same name.
        /// </summary>
        public new EventHandler DocumentLoaded;
        public EventHandler OnBlur;
        public EventHandler OnClick;
        public EventHandler<string> OnChange;
        public EventHandler OnPaste;

        /// <summary>
        /// A platform handler must provide content setting, an initialization flag and call, script
        /// execution with a callback, and insertion of HTML nodes, plain text and base64 image
        /// blobs.
        /// </summary>
        public interface IHtmlEditorHandler : Eto.Forms.WebView.IHandler
        {
            string Content { set; }

            bool Inited { get; }

            void ExecuteScriptWithResult(string script, Action<string> action);
            void Init();
            void InsertNode(string node);
            void InsertText(string text);
            void PasteImageBlob(string base64);
        }
    }
}
