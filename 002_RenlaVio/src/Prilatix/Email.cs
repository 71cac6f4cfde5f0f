using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    /// <summary>
    /// An e-mail sent from the client or received by the server; a discussion post that came by
    /// e-mail points to it with id_email.
    /// </summary>
    public class Email : IDatabaseObject
    {
        [PrimaryKey]
        public int id { get; set; }
        public int request_id { get; set; }
        public int company_id { get; set; }
        public string subject { get; set; }
        public string text { get; set; }
        public string from { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }

        [JsonIgnore]
        public string to_blob { get; set; }

        [JsonIgnore]
        public string files_blob { get; set; }

        /// <summary>
        /// The recipients' addresses.
        /// </summary>
        [Ignore]
        public List<string> to
        {
            get { return string.IsNullOrEmpty(to_blob) ? null : JsonConvert.DeserializeObject<List<string>>(to_blob); }
            set { to_blob = value == null ? null : JsonConvert.SerializeObject(value); }
        }

        [Ignore]
        public List<Attachment> files
        {
            get { return string.IsNullOrEmpty(files_blob) ? new List<Attachment>() : JsonConvert.DeserializeObject<List<Attachment>>(files_blob); }
            set { files_blob = value == null ? null : JsonConvert.SerializeObject(value); }
        }

        /// <summary>
        /// The e-mail as a discussion post, so the discussion views can show it.
        /// </summary>
        public Discussion ToDiscussion()
        {
            return new Discussion
            {
                id_email = id,
                id_req = request_id,
                user_email = from,
                user_name = from,
                user_email_to = to == null ? "" : string.Join(", ", to),
                NormalizedPostText = text,
                insert_date = created_at,
                insertedby = created_by,
                files = files
            };
        }

        /// <summary>
        /// Fetches the e-mails changed since the last sync into the local database.
        /// </summary>
        public static void SyncEmails()
        {
            var hash = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSettingsHash);
            var time = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncTime);
            var result = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:1/pp:all",
                time == null ? "" : time.value,
                "objects=email&globalSettingsHash=" + (hash == null ? "" : hash.value));
            if (result?.email != null && result.email.Count > 0)
            {
                PrilatixRepository.SaveItems(result.email, false);
            }
        }
    }
}
