/*
 * Holds a task's service report for local SQLite storage and for exchange with the portal API, and
 * keeps the two in sync. The attributes split the fields: [Ignore] members such as Modules and the
 * signature objects go into the JSON but are not stored. [JsonIgnore] members such as
 * modules_json, the Base64 signature strings and the sync state are stored but not sent.
 * GetFromApi loads a report, Save posts it when online and then writes it locally, and UploadSync
 * repeats Save for pending reports.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;

namespace Prilatix
{
    public class ServiceReport : IDatabaseObject
    {
        public enum Type
        {
            Invoice = 1,
            Internal = 2
        }

        [JsonIgnore]
        private List<BajanConfig> _modules;

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }

        [Ignore]
        public ServiceReportApiObj.Signature customer_signature { get; set; }

        [JsonIgnore]
        public string customerSignatureBase64 { get; set; }

        [JsonIgnore]
        public string err_msg { get; set; }

        public bool generate_pdf { get; set; }

        [PrimaryKey]
        public int id { get; set; }

        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }

        [JsonIgnore]
        public string modules_json { get; set; }

        [JsonIgnore]
        public Type type { get; set; }

        [JsonIgnore]
        public DateTime updated_at { get; set; }

        [Ignore]
        public ServiceReportApiObj.Signature user_signature { get; set; }

        [JsonIgnore]
        public string userSignatureBase64 { get; set; }

        /// <summary>
        /// Returns null when offline, or when the reply has no positive id or no modules. The
        /// language is cz only when the UI language is cz, otherwise sk, so task 42 as Invoice in
        /// cz requests api/task/servicereport/resultbilling/42?lang=cz.
        /// </summary>
        public static ServiceReport GetFromApi(int taskId, Type type)
        {
            if (!InternetAccess.HasInternetAccess)
            {
                return null;
            }

            var language = "sk";
            if (Language.Get() == "cz")
            {
                language = "cz";
            }
            var method = type == Type.Invoice ? "billing" : "internal";
            var obj = ApiPortal.Get<ServiceReport>("api/task/servicereport/result" + method + "/" + taskId + "?lang=" + language, "");
            if (obj == null || obj.id <= 0 || obj.Modules == null || obj.Modules.Count == 0)
            {
                return null;
            }
            return obj;
        }

        [JsonProperty("modules")]
        [Ignore]
        public List<BajanConfig> Modules
        {
            get
            {
                // Parses modules_json lazily on the first read and caches the list. Setting null
                // clears the cache but leaves modules_json, so the next read parses the stored
                // JSON again.
                if (_modules == null && !string.IsNullOrEmpty(modules_json))
                {
                    _modules = JsonConvert.DeserializeObject<List<BajanConfig>>(modules_json);
                }

                return _modules;
            }

            set
            {
                _modules = value;
                if (value != null)
                {
                    modules_json = JsonConvert.SerializeObject(value);
                }
            }
        }

        public static void UploadSync()
        {
            // Saves again every report that is New or Edited and whose last automatic sync did not
            // fail. A report the server rejected stays flagged and is skipped here, because only
            // Save resets the flag.
            var reports = PrilatixRepository.Query<ServiceReport>("SELECT * FROM ServiceReport WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false);
            foreach (var report in reports)
            {
                report.Save();
            }
        }

        /// <summary>
        /// Copies Base64 signature data received from the server into the stored string fields,
        /// leaving them unchanged when a signature is missing or empty.
        /// </summary>
        public void ConvertServerSignatures()
        {
            if (user_signature != null && !string.IsNullOrEmpty(user_signature.bin))
            {
                userSignatureBase64 = user_signature.bin;
            }
            if (customer_signature != null && !string.IsNullOrEmpty(customer_signature.bin))
            {
                customerSignatureBase64 = customer_signature.bin;
            }
        }

        /// <summary>
        /// Uses this report's id as the task id; any exception during the lookup or formatting
        /// yields the translated unknown-error text.
        /// </summary>
        public string GetTaskName()
        {
            try
            {
                var task = PrilatixRepository.GetItem<Task>(id);
                return "CDT-" + task.num + " - " + task.name;
            }
            catch
            {
                return Language.Translate("default_unknown_error");
            }
        }

        public string Save()
        {
            if (_modules != null)
            {
                modules_json = JsonConvert.SerializeObject(_modules);
            }
            // A New report keeps that status, so UploadSync still picks it up; any other report
            // becomes Edited.
            if (mobile_sync != Enums.ObjectStatus.New)
            {
                mobile_sync = Enums.ObjectStatus.Edited;
            }
            updated_at = DateTime.Now;
            auto_sync_failed = false;

            // Rebuilds the outgoing PNG signature objects from the stored Base64 strings before
            // posting, because the objects themselves are not persisted.
            ConvertLocalSignatures();
            string txt;
            if (InternetAccess.HasInternetAccess)
            {
                var language = "sk";
                if (Language.Get() == "cz")
                {
                    language = "cz";
                }
                var method = type == Type.Invoice ? "billing" : "internal";
                var msg = (ApiPortal.PostObject<ServiceReport>("api/task/servicereport/result" + method + "?lang=" + language, this));
                var err = msg.Msg.GetErr();
                // An empty error means success: the report becomes Unmodified and the server
                // message is returned. Otherwise the error goes to err_msg and auto_sync_failed
                // keeps UploadSync from sending it.
                if (string.IsNullOrEmpty(err))
                {
                    err_msg = "";
                    mobile_sync = Enums.ObjectStatus.Unmodified;
                    txt = msg.Msg.GetMsg();
                }
                else
                {
                    auto_sync_failed = true;
                    err_msg = err;
                    txt = err;
                }
            }
            else
            {
                // Offline, the status stays New or Edited so that UploadSync sends the report
                // later.
                err_msg = "";
                txt = Language.Translate("prilatix_object_saved_offline");
            }
            PrilatixRepository.SaveItem(this);
            return txt;
        }

        private void ConvertLocalSignatures()
        {
            if (!string.IsNullOrEmpty(userSignatureBase64))
            {
                user_signature = new ServiceReportApiObj.Signature
                {
                    bin = userSignatureBase64,
                    mime_type = "image/png",
                    ext = "png"
                };
            }

            if (!string.IsNullOrEmpty(customerSignatureBase64))
            {
                customer_signature = new ServiceReportApiObj.Signature
                {
                    bin = customerSignatureBase64,
                    mime_type = "image/png",
                    ext = "png"
                };
            }
        }
    }
}
