/*
 * Renders a request's discussion thread as an HTML page in a web view and lets the user mark the
 * request's unanswered chat messages as read. It works in one of two modes. Attached to a detail
 * panel, the request comes from the panel's Object and the discussions come from the panel.
 * Standalone, it is given a web view and a request, and it loads the discussions itself at
 * construction. Init rebuilds the layout on the UI thread and then calls InitViews, which adds a
 * synthetic "info" entry, builds the page with GenerateDiscussionHtml and loads it.
 * MarkDiscussionAsRead posts to the API on a background task, copies the server's fresh counters
 * onto the request, and then refreshes the views on the UI thread.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio;
using ValroRo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;


namespace Prilatix
{
    public class RequestDiscussionManager : ObjectBaseManager
    {
        /// <summary>
        /// Null when built by the standalone constructor; most members branch on this to choose
        /// between panel-backed and local behavior.
        /// </summary>
        MainDetailPanel<Request> controller;
        DialogProgressBar dialogProgressBar;
        StackLayout layout;

        /// <summary>
        /// Local request used when there is no controller; the getter returns it whenever it is
        /// non-null and otherwise falls back to controller.Object.
        /// </summary>
        Request _request;

        Request request
        {
            get
            {
                if (_request != null)
                {
                    return _request;
                }
                else
                {
                    return controller.Object;
                }
            }
            // Mirrors the getter: with a controller the value goes to controller.Object, and only
            // without one is the local field written.
            set
            {
                if (controller != null)
                {
                    controller.Object = value;
                }
                else
                {
                    _request = value;
                }
            }
        }

        /// <summary>
        /// Exposes the current request to the base class; the setter is empty, so assignments made
        /// through the base class are discarded.
        /// </summary>
        public override IListItem RefItem
        {
            get => request;
            protected set
            {
            }
        }

        Button _markButton;
        /// <summary>
        /// Created once on first use and reused, so each Init call re-adds the same button
        /// instance; clicking it runs MarkDiscussionAsRead.
        /// </summary>
        Button MarkButton
        {
            get
            {
                if (_markButton is null)
                {
                    _markButton = new Button((s, e) => MarkDiscussionAsRead()) { Text = Language.Translate("prilatix_req_confirm_unanswered") };
                    _markButton.Style = "rounded";
                    _markButton.BackgroundColor = ColorHelper.CdeskOrange;
                    _markButton.TextColor = ColorHelper.White;
                }
                return _markButton;
            }
        }

        List<Discussion> _discussions;

        /// <summary>
        /// Reads and writes go to the panel's own Discussions list for either detail panel type;
        /// only other controllers or standalone use fall back to the local field.
        /// </summary>
        public List<Discussion> discussions
        {
            get
            {
                if (controller is RequestDetailPanel requestPanel)
                {
                    return requestPanel.Discussions;
                }
                else if (controller is DiscussionDetailPanel discussionPanel)
                {
                    return discussionPanel.Discussions;
                }
                else
                {
                    return _discussions ?? new List<Discussion>();
                }
            }
            set
            {
                if (controller is RequestDetailPanel requestPanel)
                {
                    requestPanel.Discussions = value;
                }
                else if (controller is DiscussionDetailPanel discussionPanel)
                {
                    discussionPanel.Discussions = value;
                }
                else
                {
                    _discussions = value;
                }
            }
        }
        /// <summary>
        /// Supplied by the standalone constructor, otherwise created lazily in Init.
        /// </summary>
        SimpleWebView2 webView;

        public RequestDiscussionManager(MainDetailPanel<Request> controller, StackLayout layout)
            : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone mode has no controller or layout, so Init skips layout building, and the
        /// discussions are fetched here by request id.
        /// </summary>
        public RequestDiscussionManager(SimpleWebView2 webView, Request request) : base()
        {
            this.webView = webView;
            this._request = request;
            _discussions = DiscussionManager.Get(request.id);
        }

        protected override void InitDataSets()
        {
        }

        /// <summary>
        /// Runs entirely on the UI thread, and the layout part is skipped when no layout was given.
        /// </summary>
        public override void Init()
        {
            UIThread(() =>
            {
                if (this.webView == null)
                {
                    this.webView = new SimpleWebView2();
                }

                if (layout != null)
                {

                    // Clearing first keeps repeated Init calls from stacking duplicate controls.
                    layout.Items.Clear();

                    // The mark-as-read button appears only while unanswered chat messages exist;
                    // after MarkDiscussionAsRead copies a zero count back, the next Init leaves it
                    // out.
                    if (request.chat_unanswered_count > 0)
                    {

                        layout.Items.Add(new StackLayoutItem()
                        {
                            Control = new Panel()
                            {
                                Content = MarkButton,
                                Padding = new Padding(10, 5)
                            },
                            Expand = false,
                            HorizontalAlignment = HorizontalAlignment.Right
                        });
                    }


                    layout.Items.Add(new StackLayoutItem()
                    {
                        Control = webView,
                        Expand = true,
                    });

                }
                // Called inside the same UI-thread callback, after the layout already holds the
                // web view that InitViews loads.
                InitViews();
            });
        }

        /// <summary>
        /// Marks both notification kinds for this request as read before rendering.
        /// </summary>
        public override void InitViews()
        {
            PushNotification.SetRead("chat_api", request.id, true);
            PushNotification.SetRead("note_api", request.id, true);
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            var Items = new List<FormCell>();
            if (this.discussions == null)
            {
                discussions = new List<Discussion>();

            }

            // An empty list gets a synthetic entry built from the request itself; its id of -1
            // makes GenerateMessage take recipients from notify_email_to.
            if (this.discussions.Count == 0)
            {
                this.discussions.Add(new Discussion()
                {
                    type = "info",
                    id = -1,
                    post_text = this.request.req_text,
                    insertedby = this.request.insertedby,
                    insert_date = this.request.idatetime,
                    notify_email_to = string.Join(", ", request.createReceivers)
                });
            }

            // Covers a non-empty list that lacks an "info" entry, appending one at the end so it
            // renders last. After the empty-list case above, Any already finds "info", so only one
            // synthetic entry is ever added.
            if (!discussions.Any(arg => arg.type == "info"))
            {
                this.discussions.Add(new Discussion()
                {
                    type = "info",
                    id = -1,
                    post_text = this.request.req_text,
                    insertedby = this.request.insertedby,
                    insert_date = this.request.idatetime,
                    notify_email_to = string.Join(", ", request.createReceivers)
                });
            }

            // Zero highlights nothing unless a discussion has id 0; a DiscussionDetailPanel
            // supplies its selected discussion id so that message is highlighted.
            var disc_id = 0;
            var shrinkImg = true;

            if (controller is DiscussionDetailPanel discPanel)
            {
                disc_id = discPanel.discussion_id;
            }

            if (controller != null && controller.FullscreenMode)
            {
                shrinkImg = false;
            }

            var html = GenerateDiscussionHtml(this.discussions, disc_id, shrinkImg);

            // Login is called before LoadHtml, and both run on the UI thread because they touch
            // the web view.
            UIThread(() =>
            {
                this.webView.Login();
                this.webView.LoadHtml(html);
            });
        }

        /// <summary>
        /// The page starts with the text of discussion.html and gets one message block per
        /// discussion in list order, then the image modal and its script, then the closing tags. A
        /// block is highlighted when its id equals disc_id.
        /// </summary>
        public static string GenerateDiscussionHtml(List<Discussion> discussions, int disc_id = 0, bool shrinkImg = true)
        {
            var html = LoadFileContent("discussion.html");
            html += "<body>";

            foreach (var discussion in discussions)
            {
                // The type chooses color and avatar: "info" orange, "I" blue, "C" green avatar;
                // any other type gets the green operator image.
                switch (discussion.type)
                {
                    case "info":
                        html += GenerateMessage("orange", "left", GetImage("avatar_orange.png", discussion.insertedby), discussion, disc_id == discussion.id, true);
                        break;
                    case "I":
                        html += GenerateMessage("blue", "left", GetImage("operator_blue.png", discussion.insertedby), discussion, disc_id == discussion.id, true);
                        break;
                    case "C":
                        html += GenerateMessage("green", "left", GetImage("avatar_green.png", discussion.insertedby), discussion, disc_id == discussion.id, true);
                        break;
                    default:
                        html += GenerateMessage("green", "left", GetImage("operator_green.png", discussion.insertedby), discussion, disc_id == discussion.id, true);
                        break;
                }
            }

            // Container that the script below shows to display a clicked image enlarged, with the
            // image's alt text as caption.
            html += "<div id=\"myModal\" class=\"modal\">"
                    + "       <span id=\"imgClose\" class=\"close\">&times;</span>"
                    + "       <img class=\"modal-content\" id=\"img01\">"
                    + "       <div id=\"caption\"></div>"
                    + "   </div>";

            // On a window click whose target is an IMG, the script attaches an onclick to that
            // image which opens the modal with the image's src. Every window click also
            // (re)assigns the close span's handler, which hides the modal.
            html += "<script>"
                + " window.onclick = function(event) {"
                + "   if(event.target.nodeName == \"IMG\")"
                + "   {"
                + "       var modal = document.getElementById(\"myModal\");"
                + "       var img = event.target;"
                + "       var modalImg = document.getElementById(\"img01\");"
                + "       var captionText = document.getElementById(\"caption\");"
                + "       img.onclick = function(){"
                + "           modal.style.display = \"block\";"
                + "           modalImg.src = this.src;"
                + "           captionText.textContent = this.alt;"
                + "       }"
                + "   }"

                + "   var span = document.getElementById(\"imgClose\");"
                + "   span.onclick = function() {"
                + "       modal.style.display = \"none\";"
                + "   }"

                + "}"
                + " </script>";

            html += "</body>";
            html += "</html>";
            return html;
        }

        /// <summary>
        /// Calls the page's scrollTo script function with the discussion id; each message div uses
        /// its discussion id as its element id. Does nothing when no web view exists.
        /// </summary>
        public void ScrollTo(int disc_id)
        {
            UIThread(() =>
            {
                webView?.ExecuteScript("scrollTo", disc_id);
            });

        }

        /// <summary>
        /// Resolved against FroalaWebServer.GetPath(); File.ReadAllText throws when the file is
        /// missing.
        /// </summary>
        public static string LoadFileContent(string name)
        {
            return File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), name));
        }

        public static byte[] LoadFileByte(string name)
        {
            return File.ReadAllBytes(Path.Combine(FroalaWebServer.GetPath(), name));
        }

        /// <summary>
        /// Builds one message block as an HTML string. Sender, date and recipient lookups each fail
        /// silently, leaving their text partial or empty instead of aborting the page.
        /// </summary>
        static string GenerateMessage(string style, string aling, string image, Discussion discussion, bool highlight = false, bool shrinkImg = true)
        {
            var email = string.Empty;
            var str_from = Language.Translate("filter_from") + ": ";


            try
            {
                // For type "C" the sender comes from fields on the discussion, and the email falls
                // back to user_name when user_email is empty. Other types look up the User by
                // insertedby.
                if (discussion.type == "C")
                {
                    str_from += discussion.user_name;
                    email = string.IsNullOrEmpty(discussion.user_email) ? discussion.user_name : discussion.user_email;
                }
                else
                {
                    var user = PrilatixRepository.GetItem<User>(discussion.insertedby);
                    str_from += user.name;
                    email = user.email;
                }
            }
            catch
            {

            }

            // Failure to format leaves the date empty; the header span is still emitted.
            var date = "";
            try
            {
                try
                {
                    date = DateTimeHelper.DateWithTime(discussion.insert_date);
                }
                catch
                {

                }
            }
            catch
            {

            }
            var align_center = aling == "right";

            var recipients = Language.Translate("prilatix_default_recipients") + ": ";
            // Negative ids mark the synthetic "info" entry, which carries a ready-made recipient
            // string. Real discussions join only type 0 entries of Notify_email_to_data, and i
            // counts only appended entries. Example: type 0 "a", type 1 "b", type 0 "c" gives ":
            // a, c".
            if (discussion.id < 0)
            {
                try
                {
                    recipients += discussion.notify_email_to;
                }
                catch
                {

                }
            }
            else
            {
                try
                {
                    var i = 0;
                    foreach (var item in discussion.Notify_email_to_data)
                    {
                        if (item.type == 0)
                        {
                            if (i == 0)
                            {
                                recipients += item.notify;
                            }
                            else
                            {
                                recipients = recipients + ", " + item.notify;
                            }
                            i++;
                        }
                    }
                }
                catch
                {

                }
            }

            var __highlight = "";
            if (highlight)
            {
                __highlight = " highlight ";
            }

            // The element id is the discussion id, which ScrollTo relies on. Date, image, email,
            // sender and recipients are HTML-encoded, but post_text is inserted without encoding,
            // so it is rendered as markup.
            var res = "<div id=\"" + discussion.id.ToString() + "\" class=\"divider\"><span class=\"align-center\">" + WebUtility.HtmlEncode(date) + "</span>"
                    + "<div class=\"container " + style + " " + aling + __highlight + "\">";
            // No avatar img is emitted when GetImage returns an empty string.
            if (!string.IsNullOrEmpty(image))
            {
                res += "<img src=\"" + WebUtility.HtmlEncode(image) + "\" style=\"width:100%;\" class=\"_" + aling + " avatar\"  >";
            }
            // The shrink-img class is applied unless shrinkImg is false.
            var shrink_img_class = "";
            shrink_img_class = "shrink-img";
            if (!shrinkImg)
            {
                shrink_img_class = "";
            }


            res += "<span class=\"align-" + aling + " bold\" title=\"" + WebUtility.HtmlEncode(email) + "\">" + WebUtility.HtmlEncode(str_from) + "</span>"
                    + "<br><span class=\"align-" + aling + "\">" + WebUtility.HtmlEncode(recipients) + "</span><br><br>"
                    + "<div class=\"" + shrink_img_class + " \">"
                    + " <p>" + discussion.post_text + "</p>"
                    + "</div></div></div>";

            return res;
        }

        /// <summary>
        /// Uses the user's avatar URL only when the user exists, has a non-empty avatar and
        /// internet access is available. The colored variant is then returned without its own
        /// emptiness check, so an empty one makes GenerateMessage omit the image. Otherwise the
        /// bundled PNG is embedded as a base64 data URI.
        /// </summary>
        private static string GetImage(string name, int userId)
        {
            var user = PrilatixRepository.GetItem<User>(userId);
            if (user != null && !string.IsNullOrEmpty(user.avatar) && InternetAccess.HasInternetAccess)
            {
                switch (name)
                {
                    case "avatar_orange.png":
                        return user.avatar;
                    case "operator_blue.png":
                        return user.avatar_blue;
                    case "avatar_green.png":
                        return user.avatar_green;
                    case "operator_green.png":
                        return user.avatar_green;

                    default:
                        return user.avatar;
                }

            }

            byte[] imageArray = LoadFileByte(name);
            return "data:image/png;base64," + Convert.ToBase64String(imageArray);
        }

        /// <summary>
        /// With a controller the panel does the refresh; standalone falls back to the base
        /// implementation.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }

        /// <summary>
        /// Offline use shows an alert and returns before any request is sent. The progress dialog
        /// is shown only in panel mode.
        /// </summary>
        void MarkDiscussionAsRead()
        {

            if (!InternetAccess.HasInternetAccess)
            {
                UIThread(() =>
                {
                    ShowAlertMsg(Language.Translate("prilatix_no_network_connection_lbl"), "");
                });
                return;
            }

            if (controller != null)
            {
                this.ShowProgressBar();
            }

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // The mark-as-read POST runs first; the GET that follows fetches the request's
                // updated state.
                ApiPortal.Post<int>("api/request/" + request.id + "/discussion/markasread", new Dictionary<string, object> { });

                // aktualizacja info ze chat był odczytany.
                var d = ApiPortal.Get<Request>("api/request/mdevice/" + request.id + "", "");
                // When the fetch returns null, neither the local store nor the in-memory request
                // is updated.
                if (d != null)
                {
                    // Copying udatetime and chat_unanswered_count onto the current request lets
                    // the following refresh drop the mark button.
                    PrilatixRepository.SaveItem(d);
                    request.udatetime = d.udatetime;
                    request.chat_unanswered_count = d.chat_unanswered_count;
                }

                // These three callbacks are queued in order: hide the dialog, refresh this view,
                // then refresh the panel's list.
                UIThread(HideProgressBar);
                UIThread(RefreshContent);
                UIThread(() =>
                {
                    if (controller != null)
                    {
                        controller.RefreshListPanel();
                    }
                });
            });
        }

        /// <summary>
        /// Shown asynchronously so the caller is not blocked; the reference is kept for
        /// HideProgressBar.
        /// </summary>
        void ShowProgressBar()
        {
            dialogProgressBar = new DialogProgressBar(Language.Translate("prilatix_sebding_request_lbl"));
            dialogProgressBar.ShowModalAsync();
        }
        /// <summary>
        /// Does nothing when no dialog was shown, as in standalone mode. Exceptions while disposing
        /// are ignored.
        /// </summary>
        void HideProgressBar()
        {
            if (dialogProgressBar != null)
            {
                dialogProgressBar.Close();
                try
                {
                    if (!dialogProgressBar.IsDisposed)
                    {
                        dialogProgressBar.Dispose();
                        dialogProgressBar = null;
                    }
                }
                catch
                {

                }
            }
        }
    }
}
