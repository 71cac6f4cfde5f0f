/*
 * Collects locally stored records whose automatic sync failed into one list of conflict entries.
 * GetConflicts queries nine local tables for rows flagged auto_sync_failed. It maps each row to an
 * id, a title built from the row's own fields, a translated type label and a short code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class ServerConflict
    {
        public string code { get; set; }
        public int id { get; set; }
        public string title { get; set; }
        public string type { get; set; }

        /// <summary>
        /// The result keeps a fixed order: companies, contacts, contracts, requests, discussions,
        /// fills, internal fills, tasks, then service reports. Within each type the query order is
        /// kept, and an empty table adds nothing.
        /// </summary>
        public static List<ServerConflict> GetConflicts()
        {
            List<ServerConflict> result = new List<ServerConflict>();
            // The true argument is bound to the ? placeholder, so each query matches rows whose
            // auto_sync_failed flag is set.
            var cus = PrilatixRepository.Query<Company>("SELECT * FROM Company WHERE auto_sync_failed = ? ", true);
            var cnt = PrilatixRepository.Query<Contact>("SELECT * FROM Contact WHERE auto_sync_failed = ? ", true);
            var ctr = PrilatixRepository.Query<Contract>("SELECT * FROM Contract WHERE auto_sync_failed = ? ", true);
            var req = PrilatixRepository.Query<Request>("SELECT * FROM Request WHERE auto_sync_failed = ? ", true);
            var dis = PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE auto_sync_failed = ? ", true);
            var ful = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE auto_sync_failed = ? ", true);
            var ifu = PrilatixRepository.Query<InteralFill>("SELECT * FROM InteralFill WHERE auto_sync_failed = ? ", true);
            var tsk = PrilatixRepository.Query<Prilatix.Task>("SELECT * FROM Task WHERE auto_sync_failed = ? ", true);
            var srep = PrilatixRepository.Query<ServiceReport>("SELECT * FROM ServiceReport WHERE auto_sync_failed = ? ", true);

            result.AddRange(cus.Select(arg => new ServerConflict { id = arg.id, title = arg.name, type = Language.Translate("company"), code = "cus" }).ToList());
            result.AddRange(cnt.Select(arg => new ServerConflict { id = arg.id, title = arg.fullname, type = Language.Translate("prilatix_contact_lbl"), code = "cnt" }).ToList());
            // The title joins number and text; for example, rc_num 42 and rc_title "Repair" give
            // "42: Repair".
            result.AddRange(ctr.Select(arg => new ServerConflict { id = arg.id, title = arg.rc_num.ToString() + ": " + arg.rc_title, type = Language.Translate("deal"), code = "ctr" }).ToList());
            result.AddRange(req.Select(arg => new ServerConflict { id = arg.id, title = arg.Header + ": " + arg.req_title, type = Language.Translate("req_request_section"), code = "req" }).ToList());
            // A discussion reports its id_req with code "req", so its entry carries the request id
            // rather than a discussion id.
            result.AddRange(dis.Select(arg => new ServerConflict { id = arg.id_req, title = arg.post_text, type = Language.Translate("req_request_discussion"), code = "req" }).ToList());
            result.AddRange(ful.Select(arg => new ServerConflict { id = arg.id, title = arg.description, type = Language.Translate("req_fulfillments_Fullfilment_lbl"), code = "fill" }).ToList());
            result.AddRange(ifu.Select(arg => new ServerConflict { id = arg.id, title = arg.description, type = Language.Translate("req_internal_fulfillments_section"), code = "i_fill" }).ToList());
            result.AddRange(tsk.Select(arg => new ServerConflict { id = arg.id, title = arg.num.ToString() + ": " + arg.name, type = Language.Translate("req_task_section"), code = "task" }).ToList());
            // Service report entries use code "task" and a two-line title: the task name, a
            // newline, then err_msg.
            result.AddRange(srep.Select(arg => new ServerConflict { id = arg.id, title = arg.GetTaskName() + "\n" + arg.err_msg, type = Language.Translate("service_report"), code = "task" }).ToList());

            return result;
        }
    }
}
