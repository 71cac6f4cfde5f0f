/*
 * Turns one history entry into a display line. Each renderer parses the entry's detail JSON into a
 * name, an old value and a new value, then picks a format by operation code. The base class always
 * shows the old-to-new change. The subclasses map chosen codes to showing only the new value or
 * only the old value, and all of them reuse the protected helpers.
 */
using Newtonsoft.Json;
using System; 
 
namespace Prilatix.Managers
{
    public class HistoryRenderer
    {
        public virtual string Render(History history)
        {
            var detail = JsonConvert.DeserializeObject<History.Detail>(history.detail);
            return Default(detail);
        }

        /// <summary>
        /// Joins name, separator, a space and the new value: with ":" a name Status and value
        /// Closed give "Status: Closed", and with no separator they give "Status Closed".
        /// </summary>
        protected string NewValWithName(History.Detail detail, string separator = "")
        {
            return detail.name + separator + " " + detail.new_value;
        }

        protected string OldValWithName(History.Detail detail, string separator = "")
        {
            return detail.name + separator + " " + detail.old_value;
        }

        /// <summary>
        /// Shows the change as name: "old" -&gt; "new", trimming leading and trailing line breaks
        /// from both values, so old "Open" plus a newline and new "Closed" give Status: "Open"
        /// -&gt; "Closed".
        /// </summary>
        protected string Default(History.Detail detail)
        {
            return detail.name + ": \"" + detail.old_value.Trim('\n') + "\"" + " -> \"" + detail.new_value.Trim('\n') + "\"";
        }
    }

    public class CompnayHistoryRenderer : HistoryRenderer
    {
        const int ADD = 1;
        public override string Render(History history)
        {
            var detail = JsonConvert.DeserializeObject<History.Detail>(history.detail);
            // Code 1 shows only the new value with a colon; any other code shows the old-to-new
            // change.
            if (history.operation.code == ADD)
            {
                return NewValWithName(detail, ":");
            }
            return Default(detail);
        }
    }

    public class CmdbHistoryRenderer : HistoryRenderer
    {
        const int ADD = 1;
        const int MOD = 2;
        const int DEL = 3;
        public override string Render(History history)
        {
            var detail = JsonConvert.DeserializeObject<History.Detail>(history.detail);
            // Code 1 shows the added value and code 3 the removed old value; every other code,
            // including 2, shows the old-to-new change.
            switch (history.operation.code)
            {
                case ADD:
                    return NewValWithName(detail, ":");
                case DEL:
                    return OldValWithName(detail, ":");
                default:
                    return Default(detail);
            }
        }
    }

    public class RequestHistoryRenderer : HistoryRenderer
    {
        const int ADD = 1;
        const int MOD = 2;
        const int DEL = 3;
        const int ADD_ATTACHMENT = 4;
        const int DEL_ATTACHMENT = 5;
        const int CRON_UPDATE = 6;
        const int NOTIFY_SENT = 11;
        const int EMAIL_SENT = 12;
        const int SMS_SENT = 13;
        const int WAITING_FOR_ACTION = 15;
        const int APPROVAL_DONE = 21;
        const int ADD_FILL = 31;
        const int MOD_FILL = 32;
        const int DEL_FILL = 33;
        const int ADD_OFFER = 41;
        const int MOD_OFFER = 42;
        const int DEL_OFFER = 43;
        const int ADD_WO = 87;
        const int MOD_WO = 88;
        const int DEL_WO = 89;
        const int ADD_RELATION = 103;
        const int DEL_RELATION = 104;
        const int SET_SUPPLIER = 105;
        public override string Render(History history)
        {
            var detail = JsonConvert.DeserializeObject<History.Detail>(history.detail);
            // Relation codes print name and value without a colon. An add whose detail name is
            // JSON returns the raw new value. Attachment, notify and SMS codes return only the
            // value. Codes with no case, such as 6 or 12, fall through to name plus new value
            // without a colon.
            switch (history.operation.code)
            {
                case ADD_RELATION:
                    return NewValWithName(detail);
                case DEL_RELATION:
                    return OldValWithName(detail);
                case ADD:
                    if (detail.name != "JSON") { return NewValWithName(detail, ":"); } else { return detail.new_value; }
                case MOD:
                case MOD_FILL:
                case MOD_OFFER:
                    return Default(detail);
                case DEL:
                    return OldValWithName(detail, ":");
                case ADD_ATTACHMENT:
                    return detail.new_value;
                case DEL_ATTACHMENT:
                    return detail.old_value;
                case NOTIFY_SENT:
                case SMS_SENT:
                    return detail.new_value;
                case SET_SUPPLIER:
                    return Default(detail);
                default:
                    return NewValWithName(detail);
            }
        }
    }
}
