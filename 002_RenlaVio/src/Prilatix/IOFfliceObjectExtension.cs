/*
 * Maps each kind of offline object to what the UI shows for it: a title, a subtitle, a company
 * name, an icon and the label of the save-all action. Every method is a chain of type tests that
 * returns on the first match, so the order decides which branch a class derived from an
 * earlier-tested type gets. Titles depend on whether the object is still New locally: new objects
 * get a fixed translated caption, and synced ones get a caption with their id or number. A null or
 * unlisted object falls through every test and gets an empty string, or null from GetIcon and
 * GetSaveAllLbl.
 */
using RenlaVio;


namespace Prilatix
{
    /// <summary>
    /// Static class provoding extend methods for IOfflineObject
    /// </summary>
    public static class IOFfliceObjectExtension {



        /// <summary>
        /// Prepare title of IOfflineObject based on its static type
        /// </summary>
        public static string GetObjectTitle(this IOfflineObject offlineObject) {

            // New announcements have no server id yet, so their caption has no number; otherwise
            // the caption is the translated word followed by a colon and the id, such as "...:
            // 42".
            if (offlineObject is Announcement announcement) {
                if (announcement.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("cdesk_anno_new");
                else
                    return Language.Translate("announcement") + ": " + announcement.id;
            }

            // Approvals use the same translated word in both cases and differ only by the id
            // suffix.
            if (offlineObject is Approval approval) {
                if (approval.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("approvals");
                else
                    return Language.Translate("approvals") + ": " + approval.id;
            }

            // Some kinds show a fixed prefix instead of a translated word, such as "CI: 15" here,
            // or "RC: " and "CDT-" further down.
            if (offlineObject is CmdbCi cmdbCi) {
                if (cmdbCi.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("cmdb_ci_new");
                else
                    return "CI: " + cmdbCi.id;
            }

            // Companies and contacts follow the announcement pattern: a "_new" key while New,
            // otherwise the translated word, a colon and the id.
            if (offlineObject is Company company) {
                if (company.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("company_new");
                else
                    return Language.Translate("company") + ": " + company.id;
            }

            if (offlineObject is Contact contact) {
                if (contact.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("contact_new");
                else
                    return Language.Translate("contact") + ": " + contact.id;
            }

            if (offlineObject is Contract contract) {
                if (contract.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("deal_new");
                else
                    return "RC: " + contract.id;
            }

            // Fills pick their caption from both the sync state and _internal, and show num rather
            // than id once synced.
            if (offlineObject is BaseFill fill) {
                if (fill.mobile_sync == Enums.ObjectStatus.New) {
                    if (fill._internal)
                        return Language.Translate("req_fulfillments_newInternalFulfillment");
                    else
                        return Language.Translate("req_fulfillments_newFulfillment");
                }
                else
                    return (fill._internal ? Language.Translate("cdesk_ff_internals") : Language.Translate("req_fulfillments_Fullfilment_lbl")) + ": " + fill.num;
            }

            // Synced requests show the translated label followed by request.Header, separated by a
            // space and no colon.
            if (offlineObject is Request request) {
                if (request.mobile_sync == Enums.ObjectStatus.New)

                    return Language.Translate("req_request_newTitle_lbl");
                else
                    return Language.Translate("task_request_lbl") + " " + request.Header;
            }

            // Tasks show num after the prefix, not id.
            if (offlineObject is Task taskX) {
                if (taskX.mobile_sync == Enums.ObjectStatus.New)

                    return Language.Translate("task_new_task");
                else
                    return "CDT-" + taskX.num;
            }

            if (offlineObject is Wall wall) {
                if (wall.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("cdesk_wall_new");
                else
                    return Language.Translate("wall_record") + ": " + wall.id;
            }

            if (offlineObject is WorkOrder workOrder) {
                if (workOrder.mobile_sync == Enums.ObjectStatus.New)
                    return Language.Translate("wo_new");
                else
                    return "WO-" + workOrder.number;
            }

            // Discussions are the only kind that does not test mobile_sync; a nonzero insertedby
            // counts as already existing.
            if (offlineObject is Discussion discussion)
            {
                var discTo = Language.Translate("disc_to");
                // When the lookup returns the key unchanged, a built-in label is used instead.
                if (discTo == "disc_to") discTo = "Diskusia k";

                if (discussion.insertedby != 0) {

                    // Without a linked Request the caption is the section name; with one, it joins
                    // the label, the request header and its title.
                    return discussion.Request==null ? Language.Translate("req_discussion_section") :  (discTo + " " + discussion.Request.Header +": "+discussion.Request.req_title);
                } 
                else
                    return Language.Translate("new_discussion");
            }

            // Reached for null and for any kind not listed above.
            return "";
        }


        /// <summary>
        /// Get sub title of IOfflineObject. What is subtitle depend on object
        /// </summary>
        public static string GetObjectSubTitle(this IOfflineObject offlineObject) {

            // Each kind supplies its own name-like field as its subtitle.
            if (offlineObject is Announcement announcement)
                return announcement.title;

            if (offlineObject is Approval approval)
                return approval.name;

            if (offlineObject is CmdbCi cmdbCi) 
                return cmdbCi.name;

            if (offlineObject is Company company)
                return company.name;

            if (offlineObject is Contact contact)
                return contact.fullname;

            if (offlineObject is Contract contract)
                return contract.rc_title;

            if (offlineObject is BaseFill fill)
                return fill.description;

            if (offlineObject is Request request)
                return request.req_title;

            if (offlineObject is Task taskX)
                return taskX.name;
            
            if (offlineObject is Wall wall)
                return wall.title;
            

            if (offlineObject is WorkOrder workOrder)
                return workOrder.name;
            
            // Discussion text is passed through StringUtils.HtmlConvert before display, unlike the
            // other subtitles.
            if (offlineObject is Discussion discussion)
                return StringUtils.HtmlConvert(discussion.post_text);

            // Returns an empty string for null or unlisted objects.
            return "";
        }


        /// <summary>
        /// Get company name of IOfflineObject based on its static type
        /// </summary>
        public static string GetObjectCompanyName(this IOfflineObject offlineObject) {


            // Announcement, Approval, Company and Wall are not tested here, so they get an empty
            // string.
            if (offlineObject is CmdbCi cmdbCi) {
                return cmdbCi.company_name;
            }

            if (offlineObject is Contact contactq) {
                return contactq.company_name;
            }

            if (offlineObject is Contract contract) {
                return contract.company_name;
            }

            // BaseFill is tested before Request and Task, matching the order used by the other
            // methods.
            if (offlineObject is BaseFill fill) {
                return fill.company_name;
            }

            if (offlineObject is Request requestq) {
                return requestq.company_name;
            }

            if (offlineObject is Task taskX) {
                return taskX.company_name;
            }

            if (offlineObject is WorkOrder workOrderq) {
                return workOrderq.company_name;
            }

            if (offlineObject is Discussion discussionf)
                return discussionf.company_name;

            return "";
        }



        /// <summary>
        /// Get icon of IOfflineObject based on its static type
        /// </summary>
        public static Eto.Drawing.Image GetIcon(this IOfflineObject offlineObject, string prefix = "s16.") {

            // Image names are the prefix plus a fixed resource name, so the default gives
            // "s16.menu_anoucement1"; passing another prefix selects a different resource name.
            if (offlineObject is Announcement) 
                return ResourcesManager.GetImage(prefix + "menu_anoucement1");

            if (offlineObject is Approval) 
                return ResourcesManager.GetImage(prefix + "menu_approvement1");

            if (offlineObject is CmdbCi ) 
                return ResourcesManager.GetImage(prefix + "menu_cmdb1");

            if (offlineObject is Company) 
                return ResourcesManager.GetImage(prefix + "menu_company1");

            if (offlineObject is Contact ) 
                return ResourcesManager.GetImage(prefix + "menu_contact1");

            if (offlineObject is Contract ) 
                return ResourcesManager.GetImage(prefix + "menu_contract1");

            if (offlineObject is BaseFill) 
                return ResourcesManager.GetImage(prefix + "menu_fulfilment1");

            if (offlineObject is Request ) 
                return ResourcesManager.GetImage(prefix + "menu_request1");

            if (offlineObject is Task) 
                return ResourcesManager.GetImage(prefix + "menu_task1");
            
            if (offlineObject is Wall ) 
                return ResourcesManager.GetImage(prefix + "menu_dashboard1");
            
            if (offlineObject is WorkOrder ) 
                return ResourcesManager.GetImage(prefix + "menu_work1");
            
            if (offlineObject is Discussion ) 
                return ResourcesManager.GetImage(prefix + "menu_discussion1");
            
            // Unlisted kinds and null get no icon, so callers must handle null.
            return null;
        }




        /// <summary>
        /// Returns the translated label for saving every item of the object's kind; like GetIcon,
        /// it returns null rather than an empty string when nothing matches.
        /// </summary>
        public static string GetSaveAllLbl(this IOfflineObject offlineObject)
        {

            if (offlineObject is Announcement ) 
                return Language.Translate("save_all_anno");
            
            if (offlineObject is Approval ) 
                return Language.Translate("save_all_approval");

            if (offlineObject is CmdbCi ) 
                return Language.Translate("save_all_ci");

            if (offlineObject is Company ) 
                return Language.Translate("save_all_company");

            if (offlineObject is Contact ) 
                return Language.Translate("save_all_contact");

            if (offlineObject is Contract ) 
                return Language.Translate("save_all_contract");

            if (offlineObject is BaseFill ) 
                return Language.Translate("save_all_fill");

            if (offlineObject is Request ) 
                return Language.Translate("save_all_req");
            
            if (offlineObject is Task ) 
                return Language.Translate("save_all_task");
            
            if (offlineObject is Wall ) 
                return Language.Translate("save_all_wall");
            
            if (offlineObject is WorkOrder ) 
                return Language.Translate("save_all_wo");
            
            if (offlineObject is Discussion ) 
                return Language.Translate("save_all_discussion");

            return null;
        }

    }

}
