/*
 * Builds, filters and renders the discussion thread of a request, and collects the people a new
 * post should notify. Get loads posts from the local repository, filtered by the two discussion
 * access rights, and Get(Request) adds a synthetic "info" entry from the request itself.
 * GenerateHtml fills HTML templates once per post, using the DiscussionExtension formatters for
 * sender and receiver text. LoadSelected merges recipient tokens from the portal API, the cached
 * request data, the last non-internal post and company receivers into a caller-supplied callback.
 * SetRecipients turns the edited tokens back into the auto, manual and deleted lists of a
 * discussion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RenlaVio;
using static Prilatix.Notify;

namespace Prilatix
{
    public static class DiscussionManager
    {
        /// <summary>
        /// File-icon img tags keyed by file extension, shared by all renders for the process
        /// lifetime; the concurrent dictionary lets parallel renders read and add.
        /// </summary>
        private static ConcurrentDictionary<string, string> iconCache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Returns posts for the request newest first, or an empty list when the caller lacks both
        /// rights or the query throws. Note that write holds the internal module's read right and
        /// read holds the customer module's read right; type "I" marks internal posts.
        /// </summary>
        public static List<Discussion> Get(Int32 id_req)
        {
            try
            {
                bool write = Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Read, false);
                bool read = Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Read, false);

                if (!read && !write)
                    return new List<Discussion>();
                if (read && !write)
                {
                    // Customer access only: every post except internal ones.
                    return PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE id_req = ? AND type != ?  ORDER BY insert_date DESC", id_req, "I").ToList();
                }
                else if (write && !read)
                {
                    // Internal access only: just the internal posts.
                    return PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE id_req = ? AND type = ? ORDER BY insert_date DESC", id_req, "I").ToList();
                }
                else
                {
                    // Both rights: all posts unfiltered.
                    return PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE id_req = ? ORDER BY insert_date DESC", id_req).ToList();
                }
            }
            catch
            {
                return new List<Discussion>();
            }
        }

        public static async System.Threading.Tasks.Task MarkDiscussionAsRead(Request request)
        {
            await MarkAsReadAsync(request);
        }

        internal static async System.Threading.Tasks.Task MarkAsReadAsync(Request request)
        {
            // The whole sequence runs on a pool thread because it makes blocking repository and
            // HTTP calls.
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var localRequest = PrilatixRepository.GetItem<Request>(request.id);
                if (localRequest != null)
                {
                    // Clears the unread counter locally first and raises SyncCompleted so the UI
                    // updates before the server round trip.
                    localRequest.chat_unanswered_count = 0;
                    PrilatixRepository.SaveItem<Request>(localRequest, false, true);
                    NotificationManager.SyncCompleted?.Invoke(localRequest, "req");
                }
                // Tells the portal the discussion was read, then fetches the server copy to pick
                // up its new timestamp and counter.
                ApiPortal.PostObject<string>("api/request/" + request.id + "/discussion/markasread", new Dictionary<string, object>(), null, null);
                var remoteRequest = ApiPortal.Get<Request>("api/request/mdevice/" + request.id, "", "", null, false, null);
                if (remoteRequest != null)
                {
                    if (localRequest != null)
                    {
                        // Only the timestamp is copied into the stored row; the counter stays at
                        // the zero set above.
                        localRequest.udatetime = remoteRequest.udatetime;
                        PrilatixRepository.SaveItem<Request>(localRequest, false, true);
                    }
                    // The caller's object gets both server values, so its counter reflects what
                    // the server reports, not necessarily zero.
                    request.udatetime = remoteRequest.udatetime;
                    request.chat_unanswered_count = remoteRequest.chat_unanswered_count;
                }
            });
        }

        /// <summary>
        /// Body posted to the notify endpoint; both fields start empty and fieldCount reports two
        /// of them.
        /// </summary>
        public class NotifyPayload
        {
            public NotifyPayload()
            {
                this.fields = new Fields() { customer = "", technote = "" };
                this.fieldCount = 2;

            }

            public class Fields
            {
                public string customer { get; set; }
                public string technote { get; set; }
            }

            public int fieldCount { get; set; }
            public Fields fields { get; set; }
        }

        /// <summary>
        /// Fills the recipient picker for a new post by calling addTokenAct once per token; status
        /// 1 selects the customer section, any other value the technote section. Tokens from API or
        /// cached auto lists are flagged auto, except in the fallback path.
        /// </summary>
        public static void LoadSelected(Discussion discussion, Request request, int status, Action<ValroRo.InovaObject> addTokenAct)
        {
            // Resets the discussion's target lists so nothing from a previous load survives.
            discussion.send_to = new Notify.Section() { auto = new List<Item>(), manual = new List<Item>() };
            ApiPortal.ApiResponse<NotifyList> notifyApiResult = null;

            // Both portal calls run only when online and swallow every exception, so offline or
            // failing requests leave notifyApiResult null and NotifyData as it was.
            try
            {
                if (InternetAccess.HasInternetAccess)
                    notifyApiResult = ApiPortal.PostObject<NotifyList>("api/request/" + request.id + "/notify", new NotifyPayload(), null, null);
            }
            catch
            {


            }
            try
            {
                if (InternetAccess.HasInternetAccess)
                {
                    // The same endpoint is read a second time as a Notify; its data replaces
                    // request.NotifyData only when a message came back with an empty error.
                    var getNotifyResult = ApiPortal.PostObject<Notify>("api/request/" + request.id + "/notify", new NotifyPayload(), null, null);
                    if (getNotifyResult?.Msg != null && String.IsNullOrEmpty(getNotifyResult.Msg.GetErr()))
                        request.NotifyData = getNotifyResult.Data;
                }
            }
            catch
            {


            }

            if (status == 1)
            {
                // If notifyApiResult is null, reading .Data throws and control jumps to the catch,
                // which uses the cached auto list with auto set to false instead of true.
                try
                {
                    if (notifyApiResult.Data != null)
                        AddToSelected(notifyApiResult.Data.customer, addTokenAct, false, true);
                    else
                        AddToSelected(request.NotifyData.customer.auto, addTokenAct, false, true);

                    AddToSelected(request.NotifyData.customer.manual, addTokenAct, false, true);
                }
                catch
                {
                    AddToSelected(request.NotifyData.customer.auto, addTokenAct, false, false);
                    AddToSelected(request.NotifyData.customer.manual, addTokenAct, false, true);
                }
                // Adds the recipients and author of the latest non-internal post, then each user
                // the company lists as a discussion receiver.
                LoadPrevAdrresses(addTokenAct, request.id);
                foreach (var i in Company.GetDiscusstionReceiver(request.id_company))
                {
                    LoadUser(addTokenAct, i.id, false);
                }
            }
            else
            {
                try
                {
                    if (notifyApiResult.Data != null)
                        AddToSelected(notifyApiResult.Data.technote, addTokenAct, false, true);
                    else
                        AddToSelected(request.NotifyData.technote.auto, addTokenAct, false, true);

                    AddToSelected(request.NotifyData.technote.manual, addTokenAct, false, true);
                }
                catch
                {
                    AddToSelected(request.NotifyData.technote.auto, addTokenAct, false, false);
                    AddToSelected(request.NotifyData.technote.manual, addTokenAct, false, true);
                }
            }
        }

        /// <summary>
        /// Emits one token for a locally stored user; users that are missing or have no e-mail
        /// produce nothing. The token value is the e-mail and auto is always true.
        /// </summary>
        private static void LoadUser(Action<ValroRo.InovaObject> addTokenAct, int user_id, bool locked)
        {
            var user = PrilatixRepository.GetItem<User>(user_id);
            if (user == null || String.IsNullOrEmpty(user.email))
                return;
            var token = new ValroRo.InovaObject
            {
                id = user.id,
                value = user.email,
                customFields = new Dictionary<Object, Object>()
            };
            token.customFields.Add("type", user.type);
            token.customFields.Add("isGroup", user.Is_group);
            token.customFields.Add("name", user.name);
            token.customFields.Add("locked", locked);
            token.customFields.Add("auto", true);
            if (addTokenAct != null)
                addTokenAct(token);
        }

        /// <summary>
        /// Finds the newest non-internal post of the request; on no rows, indexing [0] throws, the
        /// catch leaves discussion null and nothing is added.
        /// </summary>
        private static void LoadPrevAdrresses(Action<ValroRo.InovaObject> addTokenAct, int id_req)
        {
            Discussion? discussion = null;
            try
            {
                discussion = PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE id_req = ? AND type != ? ORDER BY insert_date DESC", id_req, "I").ToList()[0];
            }
            catch
            {
            }
            if (discussion != null)
            {
                // Earlier addresses are passed with auto false, so they appear as manual choices.
                AddToSelected(discussion.Notify_email_to_data, addTokenAct, true, false);
                LoadUser(addTokenAct, discussion.insertedby, false);
            }
        }

        /// <summary>
        /// Turns each notify item into a token whose value is the address, prefixed by channel: a
        /// Notify.MOBILE item with notify "x" becomes "push x", a Notify.DESKTOP one "desktop x",
        /// others stay bare. A null list yields no tokens; locked is always false.
        /// </summary>
        private static void AddToSelected(List<Item> items, Action<ValroRo.InovaObject> addTokenAct, bool forceUnlocked = false, bool auto = true)
        {
            if (items == null)
                return;
            foreach (var item in items)
            {
                string type = "";
                if (item.type == Notify.MOBILE)
                    type = "push ";
                if (item.type == Notify.DESKTOP)
                    type = "desktop ";
                var token = new ValroRo.InovaObject
                {
                    id = item.id,
                    value = type + item.notify,
                    customFields = new Dictionary<Object, Object>()                    
                };
                token.customFields.Add("type", item.type);
                token.customFields.Add("isGroup", item.is_group);
                token.customFields.Add("name", item.name);
                token.customFields.Add("locked", false);
                token.customFields.Add("auto", auto);
                if (addTokenAct != null)
                    addTokenAct(token);
            }
        }

        /// <summary>
        /// Reverses LoadSelected: rebuilds send_to from the picker tokens, sorting each into
        /// deleted, auto or manual.
        /// </summary>
        public static void SetRecipients(List<ValroRo.InovaObject> Tokens, Discussion discussion)
        {
            discussion.send_to = new Notify.Section() { auto = new List<Item>(), manual = new List<Item>(), deleted = new List<Item>() };
            foreach (ValroRo.InovaObject token in Tokens)
            {
                var item = new Item();

                try
                {
                    // A missing or non-int "type" entry makes the cast or lookup throw, and type
                    // falls back to 0.
                    item.type = (int)token.customFields["type"];
                }
                catch { item.type = 0; }
                item.notify = token.value;
                try
                {
                    // The name falls back to the token value when absent, so a token with value
                    // "a@b" and no name is stored with name "a@b".
                    item.name = token.customFields.GetValueOrDefault("name");
                    if (item.name == null)
                        item.name = token.value;
                    // The "deleted" key is optional; when it is missing or not a bool the inner
                    // catch ignores it and sorting continues. A deleted token skips the auto and
                    // manual lists.
                    try
                    {
                        if ((bool)token.customFields["deleted"])
                        {
                            discussion.send_to.deleted.Add(item);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                    // Any token lacking a usable "auto" flag throws here and lands in manual
                    // through the outer catch.
                    if ((bool)token.customFields["auto"])
                        discussion.send_to.auto.Add(item);
                    else
                        discussion.send_to.manual.Add(item);
                }
                catch
                {
                    discussion.send_to.manual.Add(item);
                }
            }
        }

        /// <summary>
        /// Always returns at least one entry so a request without posts still shows its original
        /// text. The info entry uses id -1, which FormatReceiverMail uses to read the plain
        /// notify_email_to string.
        /// </summary>
        public static List<Discussion> Get(Request request)
        {
            if (request == null)
                return new List<Discussion>();

            var result = Get(request.id);
            if (result == null)
                result = new List<Discussion>();

            // An empty result gets the info entry here; the later check then finds it and adds
            // nothing more, so there is never more than one synthetic entry.
            if (result.Count == 0)
                result.Add(new Discussion()
                {
                    type = "info",
                    id = -1,
                    post_text = request.req_text,
                    insertedby = request.insertedby,
                    insert_date = request.idatetime,
                    files = request.files,
                    notify_email_to = String.Join(", ", request.createReceivers),
                    Request = request,
                    id_req = request.id
                });

            // A non-empty list gets the info entry appended, placing it after the posts, which Get
            // returned newest first.
            if (!result.Any(arg => arg.type == "info"))
            {
                result.Add(new Discussion()
                {
                    type = "info",
                    id = -1,
                    post_text = request.req_text,
                    insertedby = request.insertedby,
                    insert_date = request.idatetime,
                    files = request.files,
                    notify_email_to = String.Join(", ", request.createReceivers),
                    Request = request,
                    id_req = request.id
                });
            }

            return result;
        }

        /// <summary>
        /// Convenience overload: loads posts plus the info entry, then renders them.
        /// </summary>
        public static string GenerateHtml(Request request, bool showLink)
        {
            return GenerateHtml(Get(request), showLink);
        }

        /// <summary>
        /// Renders posts in list order into one HTML page. Each row is a copy of the row template
        /// with its $-placeholders replaced; per type the switch sets avatar and colours, then
        /// shared replacements fill what remains.
        /// </summary>
        public static string GenerateHtml(List<Discussion> discussions, bool showLink)
        {
            // All authors are loaded in one query, so each row looks its author up in memory
            // instead of querying again.
            var users = PrilatixRepository.Query<User>("SELECT * FROM USER WHERE ID IN (" + String.Join(",", discussions.Select(arg => arg.insertedby)) + ")");

            String html = RequestDiscussionManager.LoadFileContent("discussion_v2.html");
            String discussionRow = RequestDiscussionManager.LoadFileContent("discussion_row.html");
            string linkMore = "";
            string linkLess = "";
            // The bitmaps are converted inside the application's Invoke, which runs the delegate
            // on the UI thread; linkMore and linkLess hold the resulting PNG data URIs.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                var byteArrayOpenFile = ((Eto.Drawing.Bitmap)RenlaVio.v2.Controls.DiscussionBrowser.OpenFileIcon).ToByteArray(Eto.Drawing.ImageFormat.Png);
                linkMore = "data:image/png;base64," + Convert.ToBase64String(byteArrayOpenFile);
                var byteArrayDownloadFile = ((Eto.Drawing.Bitmap)RenlaVio.v2.Controls.DiscussionBrowser.DownloadFileIcon).ToByteArray(Eto.Drawing.ImageFormat.Png);
                linkLess = "data:image/png;base64," + Convert.ToBase64String(byteArrayDownloadFile);
            });

            html += "<body>";
            String discussionParsed = "";

            var firstDiscussion = discussions.FirstOrDefault();
            var lastDiscussion = discussions.LastOrDefault();
            foreach (var discussion in discussions)
            {
                discussionParsed = discussionRow.Replace("$replaceText", discussion.post_text);
                discussionParsed = discussionParsed.Replace("$replaceId", discussion.id.ToString());
                var pos = "";
                // With one post, that post is both first and last but gets only "top"; middle rows
                // get an empty position.
                if (discussion == firstDiscussion)
                    pos = "top";
                else if (discussion == lastDiscussion)
                    pos = "bottom";
                discussionParsed = discussionParsed.Replace("$replacePos", pos);
                var link = showLink ? "<img width='16' height='16' style='padding-left: 4px; cursor: pointer;' onclick=\"javascript:openDiscussion('" + discussion.id + "');\" src='" + linkMore + "'>" : "";
                discussionParsed = discussionParsed.Replace("$replaceLink", link);

                User user;
                switch (discussion.type)
                {
                    // Replacement order matters here: the info row sets $replaceName,
                    // $replaceAddressColor and $postTextColorReplace before the shared code below,
                    // so those later replacements find no placeholder left and the info values
                    // stay.
                    case "info":                        
                        var avatar = users.FirstOrDefault(arg => arg.id == discussion.insertedby)?.avatar;
                        if (String.IsNullOrEmpty(avatar))
                        {
                            var byteArray = RequestDiscussionManager.LoadFileByte("avatar_orange.png");
                            avatar = "data:image/png;base64," + Convert.ToBase64String(byteArray);
                        }
                        discussionParsed = discussionParsed.Replace("$replaceAvatar", WebUtility.HtmlEncode(avatar));
                        // An info row for a request with any hidden or not-for-customer flag gets
                        // the same colour "#428bd2" as internal posts.
                        if (discussion.Request != null && discussion.Request.hidden_for_customer + discussion.Request.not_for_customer > 0)
                            discussionParsed = discussionParsed.Replace("$replaceColor", "#428bd2");
                        else
                            discussionParsed = discussionParsed.Replace("$replaceColor", "#ff7e26");
                        discussionParsed = discussionParsed.Replace("$replaceBackColor", "#F2F2F2");
                        discussionParsed = discussionParsed.Replace("$replaceHighlightBackColor", "#E1E1E1");
                        discussionParsed = discussionParsed.Replace("$replaceAddressColor", "#afafaf");
                        discussionParsed = discussionParsed.Replace("$postTextColorReplace", "#888787");
                        string reqname = "";
                        // Builds "Header <translated from> sender"; if the request or translation
                        // throws, the name is the sender alone.
                        try { reqname = discussion.Request.Header + " " + Language.Translate("prilatix_default_from").ToLower() + " " + discussion.FormatSender(); }
                        catch { reqname = discussion.FormatSender(); }
                        discussionParsed = discussionParsed.Replace("$replaceName", WebUtility.HtmlEncode(reqname));
                        break;
                    // Internal post: blue avatar of the author, or a bundled default when the
                    // author has none.
                    case "I":
                        user = users.FirstOrDefault(arg => arg.id == discussion.insertedby);
                        var avatar2 = user?.avatar_blue;
                        if (String.IsNullOrEmpty(avatar2))
                        {
                            var byteArray = RequestDiscussionManager.LoadFileByte("operator_blue.png");
                            avatar2 = "data:image/png;base64," + Convert.ToBase64String(byteArray);
                        }
                        discussionParsed = discussionParsed.Replace("$replaceAvatar", WebUtility.HtmlEncode(avatar2));
                        discussionParsed = discussionParsed.Replace("$replaceColor", "#428bd2");
                        discussionParsed = discussionParsed.Replace("$replaceBackColor", "#D6F0F8");
                        discussionParsed = discussionParsed.Replace("$replaceHighlightBackColor", "#96AEB6");
                        break;
                    // Customer post: green avatar, with a different bundled default than the
                    // fallback case.
                    case "C":
                        user = users.FirstOrDefault(arg => arg.id == discussion.insertedby);
                        var avatar3 = user?.avatar_green;
                        if (String.IsNullOrEmpty(avatar3))
                        {
                            var byteArray = RequestDiscussionManager.LoadFileByte("avatar_green.png");
                            avatar3 = "data:image/png;base64," + Convert.ToBase64String(byteArray);
                        }
                        discussionParsed = discussionParsed.Replace("$replaceAvatar", WebUtility.HtmlEncode(avatar3));
                        discussionParsed = discussionParsed.Replace("$replaceColor", "#00c559");
                        discussionParsed = discussionParsed.Replace("$replaceBackColor", "#F2F2F2");
                        discussionParsed = discussionParsed.Replace("$replaceHighlightBackColor", "#E1E1E1");
                        break;
                    default:
                        user = users.FirstOrDefault(arg => arg.id == discussion.insertedby);
                        var avatar4 = user?.avatar_green;
                        if (String.IsNullOrEmpty(avatar4))
                        {
                            var byteArray = RequestDiscussionManager.LoadFileByte("operator_green.png");
                            avatar4 = "data:image/png;base64," + Convert.ToBase64String(byteArray);
                        }
                        discussionParsed = discussionParsed.Replace("$replaceAvatar", WebUtility.HtmlEncode(avatar4));
                        discussionParsed = discussionParsed.Replace("$replaceColor", "#00c559");
                        discussionParsed = discussionParsed.Replace("$replaceBackColor", "#F2F2F2");
                        discussionParsed = discussionParsed.Replace("$replaceHighlightBackColor", "#E1E1E1");
                        break;
                }

                discussionParsed = discussionParsed.Replace("$replaceName", WebUtility.HtmlEncode(discussion.FormatSender()));
                discussionParsed = discussionParsed.Replace("$replaceEmail", WebUtility.HtmlEncode(discussion.FormatSenderMail()));
                // A default DateTime has year 1, so posts without a real insert date show empty
                // date and time.
                discussionParsed = discussionParsed.Replace("$replaceDate", discussion.insert_date.Year != 1 ? DateTimeHelper.OnlyDate(discussion.insert_date) : "");
                discussionParsed = discussionParsed.Replace("$replaceTime", discussion.insert_date.Year != 1 ? DateTimeHelper.OnlyTime(discussion.insert_date) : "");
                discussionParsed = discussionParsed.Replace("$replaceAddressColor", "#000000");
                discussionParsed = discussionParsed.Replace("$replaceAddress", WebUtility.HtmlEncode(discussion.FormatReceiverMail()));
                discussionParsed = discussionParsed.Replace("$postTextColorReplace", "#000000");

                // Each attachment gets an extension icon, a link that opens it, a download button
                // and, for images only, a preview button. The script calls pass "postId;hash",
                // with the hash escaped by EscapeJsString.
                if (discussion.files != null && discussion.files.Count > 0)
                {
                    String files = "";
                    foreach (var file in discussion.files)
                    {
                        String icon = "";
                        String previewIcon = "";
                        String downloadIcon = "";
                        // Key is the extension only, so "a.pdf" and "b.pdf" share one cached icon;
                        // files without an extension share the empty key.
                        var cacheKey = Path.GetExtension(file.filename);
                        if (!iconCache.TryGetValue(cacheKey, out icon))
                        {
                            var byteArrayFileIcon = ((Eto.Drawing.Bitmap)PrilatixApplication.PrilatixInstance.GetIcon(file.filename)).ToByteArray(Eto.Drawing.ImageFormat.Png);
                            var src = "data:image/png;base64," + Convert.ToBase64String(byteArrayFileIcon);
                            icon = "<img width='16' height='16' style='padding-right: 5px' src='" + src + "'>";
                            // TryAdd keeps whichever icon was stored first if two renders race on
                            // the same extension.
                            iconCache.TryAdd(cacheKey, icon);
                        }
                        if (file.IsImage)
                        {
                            previewIcon = "<img width='16' height='16' style='padding-left: 5px; cursor: pointer;' onclick=\"javascript:openFile2('" + discussion.id +";" + EscapeJsString(file.hash) + "');\" src='" + linkMore + "'>";
                        }
                        downloadIcon = "<img width='16' height='16' style='padding-left: 5px; cursor: pointer;' onclick=\"javascript:openFile3('" + discussion.id + ";" + EscapeJsString(file.hash) + "');\" src='" + linkLess + "'>";
                        files =
                            $"{files}" +
                            $"<div style='display: flex; align-items: center; padding-top: 2px;'>" +
                                $"{icon}" +
                                $"<a href=\"javascript:openFile('" + discussion.id + ";" + EscapeJsString(file.hash) + $"');\">{WebUtility.HtmlEncode(file.filename)}</a>" +
                                $"{downloadIcon}" +
                                $"{previewIcon}" +
                            $"</div>";

                    }
                    discussionParsed = discussionParsed.Replace("$replaceFiles", files);
                }
                else
                {
                    discussionParsed = discussionParsed.Replace("$replaceFiles", "");
                }

                html += discussionParsed;
            }

            html += "</body>";

            html += "</html>";

            return html;
        }

        private static string EscapeJsString(string value)
        {
            if (String.IsNullOrEmpty(value))
                return "";
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c < 128 && char.IsLetterOrDigit(c))
                    sb.Append(c);
                else
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
            }
            return sb.ToString();
        }

        private static string GetOpenFileJS(Attachment file)
        {
            return "try { window.external.notify_('fontSizeMouseDown'); } catch (e) { }" +
             "try { window.external.notify('fontSizeMouseDown'); } catch (e) { }" +
             "try { mdevice.notify('fontSizeMouseDown'); } catch (e) { }" +
             "try { window.webkit.messageHandlers.notify.postMessage('fontSizeMouseDown'); } catch (e) { }" +
             "try { chrome.webview.hostObjects.mdevice.Notify('fontSizeMouseDown'); } catch (e) { }";
        }
    }

    static class DiscussionExtension
    {
        /// <summary>
        /// Customer posts carry their own user_name; others resolve the author in the local user
        /// table and give null if that user is not stored.
        /// </summary>
        public static string FormatSender(this Discussion discussion)
        {
            if(discussion.type == "C")
            {
                return discussion.user_name;
            }
            return PrilatixRepository.GetItem<User>(discussion.insertedby)?.name;
        }

        /// <summary>
        /// Customer posts use user_email, or user_name when no e-mail was stored; others use the
        /// local user's e-mail.
        /// </summary>
        public static string FormatSenderMail(this Discussion discussion)
        {
            if (discussion.type == "C")
            {
                if(!String.IsNullOrEmpty(discussion.user_email))
                    return discussion.user_email;
                else
                    return discussion.user_name;
            }
            return PrilatixRepository.GetItem<User>(discussion.insertedby)?.email;
        }

        /// <summary>
        /// Receiver text for a post. Negative ids, such as the synthetic info entry, use the stored
        /// notify_email_to string as is; others join the notify values of type-0 items with ", ",
        /// so items "a" (type 0), "b" (type 1) and "c" (type 0) give "a, c".
        /// </summary>
        public static string FormatReceiverMail(this Discussion discussion)
        {
            string output = "";
            if (discussion.id < 0)
            {
                try
                {
                    output += discussion.notify_email_to;
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // Counts emitted items so only the first one is written without a leading
                    // separator.
                    int i = 0;
                    // A null list throws here and the catch leaves the output empty.
                    foreach (var item in discussion.Notify_email_to_data)
                    {
                        if (item.type == 0)
                        {
                            if (i == 0)
                                output += item.notify;
                            else
                                output += ", " + item.notify;
                            i++;
                        }
                    }
                }
                catch
                {
                }
            }
            return output;
        }

        
    }
}
