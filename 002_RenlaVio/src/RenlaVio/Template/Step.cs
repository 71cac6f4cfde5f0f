/*
 * Renders one approval step as HTML through the TemplateBase writers: its heading, who processed
 * it and the note, the approvers, then either the approve and decline controls or a revoke button.
 * When parts are enabled, each part gets the same pieces inside a list item whose CSS class
 * follows its state. The code treats processed_state 3 as accepted and 4 as refused. Buttons call
 * the page's callMethod script with the action, "step" or "part", the id and the name.
 */
using Prilatix;
using System.Linq;

namespace RenlaVio.Template
{
    /// <summary>
    /// One step of an approval in the acceptance steps page: its state, approvers and note, the
    /// approve and decline actions while it waits, and the same for each of its parts.
    /// </summary>
    public class Step : TemplateBase
    {
        public ApprovalStep Model { get; set; }

        public override void Execute()
        {
            WriteLiteral("<div class=\"step\">\n<h5>");
            Write(Model.name);
            WriteLiteral("</h5>\n");
            WriteState(Model.processed_state, Model.processed_user_name, Model.processed_note);
            WriteUsers(Model.user);
            // Open actions need acl, ready and a state other than 3 or 4. With acl and state 3 or
            // 4 only revoke is offered; without acl neither is written.
            if (Model.acl && Model.ready && Model.processed_state != 3 && Model.processed_state != 4)
                WriteActions("step", Model.id, Model.name, "add_to_description_" + Model.id, "processed_note_" + Model.id);
            else if (Model.acl && (Model.processed_state == 3 || Model.processed_state == 4))
                WriteRevoke("step", Model.id, Model.name);

            if (Model.part_enabled && Model.parts != null)
            {
                WriteLiteral("<ul class=\"parts\">\n");
                // Parts are listed by their order value, not by their place in the list.
                foreach (var part in Model.parts.OrderBy(arg => arg.order))
                {
                    WriteLiteral("<li class=\"");
                    WriteLiteral(part.processed_state == 3 ? "accepted" : part.processed_state == 4 ? "refused" : "waiting");
                    WriteLiteral("\">\n<h6>");
                    Write(part.name);
                    WriteLiteral("</h6>\n");
                    WriteState(part.processed_state, part.processed_user_name, part.processed_note);
                    WriteUsers(part.user);
                    if (part.acl && part.ready && part.processed_state != 3 && part.processed_state != 4)
                        WriteActions("part", part.id, part.name, "add_to_description_part_" + part.id, "processed_note_part" + part.id);
                    else if (part.acl && (part.processed_state == 3 || part.processed_state == 4))
                        WriteRevoke("part", part.id, part.name);
                    WriteLiteral("</li>\n");
                }
                WriteLiteral("</ul>\n");
            }
            WriteLiteral("</div>\n");
        }

        /// <summary>
        /// Writes nothing unless the state is 3 or 4. The user and note paragraphs are each skipped
        /// when empty.
        /// </summary>
        private void WriteState(int state, string user, string note)
        {
            if (state != 3 && state != 4)
                return;
            if (!string.IsNullOrEmpty(user))
            {
                WriteLiteral("<p class=\"state\">");
                Write(user);
                WriteLiteral("</p>\n");
            }
            if (!string.IsNullOrEmpty(note))
            {
                WriteLiteral("<p class=\"note\">");
                Write(note);
                WriteLiteral("</p>\n");
            }
        }

        private void WriteUsers(System.Collections.Generic.List<ApprovalStep.User> users)
        {
            // A null or empty approver list writes no paragraph at all.
            if (users == null || users.Count == 0)
                return;
            WriteLiteral("<p class=\"users\">");
            Write(string.Join(", ", users.Select(arg => arg.name)));
            WriteLiteral("</p>\n");
        }

        /// <summary>
        /// The textarea and checkbox take ids built from the caller's prefixes and the id, so each
        /// step or part has its own. For example, step 7 gives processed_note_7 and
        /// add_to_description_7.
        /// </summary>
        private void WriteActions(string type, int id, string name, string descriptionId, string noteId)
        {
            WriteLiteral("<textarea id=\"" + noteId + "\" class=\"form-control\" placeholder=\"");
            Write(Language.Translate("contact_basic_note_lbl"));
            WriteLiteral("\"></textarea>\n<label><input type=\"checkbox\" id=\"" + descriptionId + "\" /> ");
            Write(Language.Translate("req_request_description_lbl"));
            WriteLiteral("</label>\n<div class=\"actions\">\n");
            WriteButton("approve", type, id, name, "btn btn-success", "prilatix_action_approve");
            WriteButton("decline", type, id, name, "btn btn-danger", "prilatix_action_deny");
            WriteLiteral("</div>\n");
        }

        private void WriteRevoke(string type, int id, string name)
        {
            // Writes a hidden checkbox with the same id that WriteActions gives this step or part,
            // such as add_to_description_part_5 for part 5.
            WriteLiteral("<input type=\"checkbox\" id=\"add_to_description_" + (type == "part" ? "part_" : "") + id + "\" style=\"display:none\" />\n");
            WriteLiteral("<div class=\"actions\">\n");
            WriteButton("revoke", type, id, name, "btn btn-default", "prilatix_default_cancel_lbl");
            WriteLiteral("</div>\n");
        }

        private void WriteButton(string action, string type, int id, string name, string cssClass, string textKey)
        {
            WriteLiteral("<button type=\"button\" class=\"" + cssClass + "\" onclick=\"callMethod('" + action + "', '" + type + "', " + id + ", '");
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled. Write then HTML-encodes the result: O'Neil becomes O\'Neil, then
            // O\&#39;Neil. A null name gives an empty string.
            Write((name ?? "").Replace("\\", "\\\\").Replace("'", "\\'"));
            WriteLiteral("')\">");
            Write(Language.Translate(textKey));
            WriteLiteral("</button>\n");
        }
    }
}
