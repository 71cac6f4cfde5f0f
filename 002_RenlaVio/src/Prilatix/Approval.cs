/*
 * Holds an approval as one row of the local SQLite table and as the JSON the server exchanges. The
 * four people and the step list are kept as JSON text columns. Each has an [Ignore] object
 * property that parses the text on every read and writes new text on every assignment. Because of
 * that, a changed copy is lost unless it is assigned back. Text and Key feed list display, and
 * Save hands the row to PrilatixRepository.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Newtonsoft.Json;
using SQLite;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// An approval process started by an approval rule for a request (assign_id 1) or a work
    /// order (assign_id 3), with the steps its approvers go through.
    /// </summary>
    public class Approval : IDatabaseObject, IOfflineObject, IListItem
    {
        public const int STATE_WAITING = 1;
        public const int STATE_APPROVED = 2;
        public const int STATE_DECLINED = 3;
        public const int STATE_NO_APPROVERS = 5;
        public const int STATE_APPROVED_PARTIALLY = 6;

        /// <summary>
        /// The translated name of a state; an unknown state gives an empty text.
        /// </summary>
        public static string StatusName(int state)
        {
            switch (state)
            {
                case STATE_WAITING:
                    return Language.Translate("approval_state_waiting");
                case STATE_APPROVED:
                    return Language.Translate("approval_state_approved");
                case STATE_APPROVED_PARTIALLY:
                    return Language.Translate("approval_state_approved_partially");
                case STATE_DECLINED:
                    return Language.Translate("approval_state_declined");
                case STATE_NO_APPROVERS:
                    return Language.Translate("approval_state_no_approvers");
                default:
                    return "";
            }
        }

        /// <summary>
        /// A person the approval refers to.
        /// </summary>
        public class Person
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Text only mirrors name: the setter drops what it is given, so assigning Text leaves name
        /// unchanged. JsonIgnore plus Ignore keep it out of both the JSON and the table.
        /// </summary>
        [JsonIgnore, Ignore]
        public string Text
        {
            get { return name; }
            set { }
        }

        [JsonIgnore, Ignore]
        public string Key
        {
            // The id as text, so an approval with id 42 has the key "42".
            get { return id.ToString(); }
        }

        [PrimaryKey]
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// 1 in series, 2 in parallel.
        /// </summary>
        public int type { get; set; }
        public int state { get; set; }
        public int required_min { get; set; }
        public int approved_count { get; set; }
        public int declined_count { get; set; }
        /// <summary>
        /// What the approval is for: 1 a request, 3 a work order.
        /// </summary>
        public int assign_id { get; set; }
        /// <summary>
        /// The title of the request or work order the approval is for.
        /// </summary>
        public string header { get; set; }

        [JsonIgnore, Ignore]
        public string Header
        {
            get { return header; }
        }

        public string request_description { get; set; }
        public string work_order_request_title { get; set; }
        public string work_order_description { get; set; }

        /// <summary>
        /// The blob columns are stored in the table but left out of JSON. The matching *_object
        /// properties below are the reverse: [Ignore] for the table but not for JSON. So when
        /// server JSON is read, it calls their setters, and those fill these columns.
        /// </summary>
        [JsonIgnore]
        public string request_applicant_blob { get; set; }
        [JsonIgnore]
        public string request_entered_by_blob { get; set; }
        [JsonIgnore]
        public string work_order_applicant_blob { get; set; }
        [JsonIgnore]
        public string work_order_entered_by_blob { get; set; }

        [Ignore]
        public Person request_applicant_object
        {
            // Each read parses the blob again and returns a new Person. An empty or null blob
            // gives null, and a null assignment clears the blob.
            get { return FromBlob(request_applicant_blob); }
            set { request_applicant_blob = ToBlob(value); }
        }

        [Ignore]
        public Person request_entered_by_object
        {
            get { return FromBlob(request_entered_by_blob); }
            set { request_entered_by_blob = ToBlob(value); }
        }

        [Ignore]
        public Person work_order_applicant_object
        {
            get { return FromBlob(work_order_applicant_blob); }
            set { work_order_applicant_blob = ToBlob(value); }
        }

        [Ignore]
        public Person work_order_entered_by_object
        {
            get { return FromBlob(work_order_entered_by_blob); }
            set { work_order_entered_by_blob = ToBlob(value); }
        }

        /// <summary>
        /// The approval's steps as the server sends them; kept as JSON in steps_blob so a stored
        /// approval still shows its steps offline.
        /// </summary>
        [JsonIgnore]
        public string steps_blob { get; set; }

        [Ignore]
        public List<ApprovalStep> steps
        {
            // Null or empty text gives null, while an empty list is stored as "[]" and reads back
            // as an empty list. As with the people, changing the returned list has no effect until
            // the list is assigned again.
            get { return string.IsNullOrEmpty(steps_blob) ? null : JsonConvert.DeserializeObject<List<ApprovalStep>>(steps_blob); }
            set { steps_blob = value == null ? null : JsonConvert.SerializeObject(value); }
        }

        private static Person FromBlob(string blob)
        {
            // Shared by the four person properties, so all of them treat empty and null text the
            // same way.
            return string.IsNullOrEmpty(blob) ? null : JsonConvert.DeserializeObject<Person>(blob);
        }

        private static string ToBlob(Person person)
        {
            return person == null ? null : JsonConvert.SerializeObject(person);
        }

        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }

        [JsonIgnore, Ignore]
        public DateTime UPDATED_AT
        {
            get { return updated_at; }
        }

        [JsonIgnore, Ignore]
        public int UPDATED_BY
        {
            get { return updated_by; }
        }

        /// <summary>
        /// Set once the full record (fieldset detail) has been read from the server.
        /// </summary>
        [JsonIgnore]
        public bool Loaded { get; set; }

        public int rights { get; set; }

        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        /// <summary>
        /// Copies updated_at for the offline comparison. It has no column, but it is still written
        /// to JSON.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check
        {
            get { return updated_at; }
        }
        /// <summary>
        /// The local times, the draft id, the API message and the saved JSON texts are JsonIgnore,
        /// so none of them are sent. Only draft_id and api_msg also lack a column.
        /// </summary>
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }
        [JsonIgnore]
        public DateTime created_at_local { get; set; }
        [JsonIgnore, Ignore]
        public int draft_id { get; set; }
        [JsonIgnore, Ignore]
        public InovaMsg api_msg { get; set; }
        /// <summary>
        /// original_json and server_json keep whole JSON texts beside the parsed fields in the
        /// local row.
        /// </summary>
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public string post_error { get; set; }

        public void Save()
        {
            // Writes every non-[Ignore] property, including the blobs, through the shared
            // repository.
            PrilatixRepository.SaveItem(this);
        }

        /// <summary>
        /// Has no body. The steps and people live in this row's own columns, so there are no
        /// separate child rows to remove.
        /// </summary>
        public void RemoveChilds()
        {
        }
    }
}
