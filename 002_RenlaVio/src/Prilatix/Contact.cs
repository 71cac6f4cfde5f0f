/*
 * Contact and ContactValue are SQLite rows that are also serialized to JSON for the server.
 * Contact doubles as a list item: its text is fullname and its key is id. Its email, phone and
 * mobil lists come from ContactValues, which are loaded once from the ContactValue table. Setting
 * fullname through JSON also fills the indexed fullname_nd column. SyncContactValues downloads
 * contact values and saves them. ContactValue uses ShouldSerialize methods to send only value,
 * note and a set timestamp when its id is 0.
 */
using Prilatix.Managers;
using ValroRo;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
	public class Contact : BaseProperties, IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
	{
		/// <summary>
		/// The setter ignores its value, so the list text always follows fullname.
		/// </summary>
		[Ignore]
		[JsonIgnore]
		public string Text { get
			{
				return fullname;
			} set
		   {

		}
		}
		/// <summary>
		/// Key is the id as text, so every unsaved contact with id 0 shares the key "0".
		/// </summary>
		[Ignore]
		[JsonIgnore]
		public string Key
		{
			get{
				return id.ToString();
			}
		}
		/// <summary>
		/// These fields are stored in SQLite but never sent in JSON.
		/// </summary>
		[JsonIgnore]
		public DateTime created_at_local { get; set; }
		[JsonIgnore]
		public String post_error { get; set; }
		[JsonIgnore]
		public String original_json { get; set; }
		[JsonIgnore]
		public String server_json { get; set; }
		[JsonIgnore]
		public DateTime updated_at_local { get; set; }
		[PrimaryKey]
		public int id { get; set; }
		public int id_company { get; set; }
		public int id_company_parent { get; set; }
		public int id_branch { get; set; }
		public int id_service_place { get; set; }
		public String category { get; set; }
		public String type { get; set; }
		public String gender { get; set; }
		public String first_name { get; set; }
		public String last_name { get; set; }
		public int insertedby { get; set; }
		public DateTime idatetime { get; set; }
		public int updatedby { get; set; }
		public DateTime udatetime { get; set; }
		public int rights { get; set; }
		public String title_prefix { get; set; }
		public String title_suffix { get; set; }
		public String position { get; set; }
		public String street { get; set; }
		public String city { get; set; }
		public String zip { get; set; }
		public String country { get; set; }
		public String note { get; set; }
		public String contact_email { get; set; }
		public bool email_reminder { get; set; }
		public bool email_req_copy { get; set; }
		public bool email_invoice { get; set; }
		public bool email_offer { get; set; }
		public bool email_fill { get; set; }
		public bool email_chat_copy { get; set; }
		public bool email_service_maintenance { get; set; }
		public int customer_notification_format { get; set; }
		/// <summary>
		/// Neither stored nor serialized; it lives only on the instance.
		/// </summary>
		[SQLite.Ignore]
		[JsonIgnore]
		public int draft_id { get; set; }
		[Ignore]
		[JsonIgnore]
		public InovaMsg api_msg { get; set; }
		/// <summary>
		/// JSON reads and writes this value through NormalizedFullname instead.
		/// </summary>
		[JsonIgnore]
		public String fullname { get; set; }
		/// <summary>
		/// Indexed copy of fullname with diacritics removed. It is set only by the
		/// NormalizedFullname setter, so assigning fullname directly leaves it stale.
		/// </summary>
		[JsonIgnore]
		[Indexed]
		public String fullname_nd { get; set; }
		/// <summary>
		/// Maps the JSON member "fullname". Its setter fills both fullname and fullname_nd.
		/// </summary>
		[Ignore]
		[JsonProperty("fullname")]
		[DeserializeAs(Name = "fullname")]
		public string NormalizedFullname { get
			{
				return this.fullname;
			}
			set
			{
				this.fullname_nd = StringUtils.RemoveDiacritics(value);
				this.fullname = value;
			}
		}
		[JsonIgnore]
		public String company_name { get; set; }
		/// <summary>
		/// The query runs on first access only. Rows with status "A" are loaded, and the result
		/// stays cached until the setter replaces it.
		/// </summary>
		[Ignore]
		[JsonIgnore]
		public List<ContactValue> ContactValues
		{
			get
			{
				if (_contactValues == null) {
					_contactValues = PrilatixRepository.Query<ContactValue>("SELECT * FROM ContactValue WHERE id_company_contact = ? AND status = ? ", this.id,"A");
				}
				return _contactValues;
			}
			set{
				_contactValues = value;
			}
		}
		/// <summary>
		/// The three lists below follow one pattern: entries of their type whose status is not "D",
		/// then one null for each "D" entry of that type. Values loaded by the query all have
		/// status "A", so nulls appear only for lists assigned through the setter.
		/// </summary>
		[Ignore]
		public List<ContactValue> email { get{
                // For example, two active "E" values and one "D" value give [v1, v2, null].
                List<ContactValue> list = ContactValues.Where(arg => {
		    return arg.type == "E" && arg.status != "D";
		}).ToList();
		foreach(ContactValue s in ContactValues.Where(arg => {
		    return arg.type == "E" && arg.status == "D";
		}).ToList()){
		   list.Add(null); 
		}
                return list;
			} 
		}
		[Ignore]
		public List<ContactValue> phone { get{
                List<ContactValue> list = ContactValues.Where(arg => {
		    return arg.type == "P" && arg.status != "D";
		}).ToList();
		foreach(ContactValue s in ContactValues.Where(arg => {
		    return arg.type == "P" && arg.status == "D";
		}).ToList()){
		   list.Add(null); 
		}
                return list;
			} 
		}
		[Ignore]
		public List<ContactValue> mobil{ get{
                List<ContactValue> list = ContactValues.Where(arg => {
		    return arg.type == "M" && arg.status != "D";
		}).ToList();
		foreach(ContactValue s in ContactValues.Where(arg => {
		    return arg.type == "M" && arg.status == "D";
		}).ToList()){
		   list.Add(null); 
		}
                return list;
			} 
		}
		[JsonIgnore]
		private List<ContactValue> _contactValues;
		[JsonIgnore]
		public bool auto_sync_failed { get; set; }
		/// <summary>
		/// These read-only aliases expose udatetime and updatedby under fixed names.
		/// </summary>
		[Ignore]
		[JsonIgnore]
		public DateTime UPDATED_AT
		{
			get {
				return this.udatetime;
			}
		}
		[Ignore]
		[JsonIgnore]
		public int UPDATED_BY
		{
			get
			{
				return this.updatedby;
			}
		}
		/// <summary>
		/// Not ignored by JSON, so the update time is sent as timestamp_check.
		/// </summary>
		[Ignore]
		public DateTime timestamp_check{ get {
				return UPDATED_AT;
			}
		}
		/// <summary>
		/// Contact has no child rows to remove.
		/// </summary>
		public void RemoveChilds(){
		}
		/// <summary>
		/// Files are uploaded before ProcessFileBaseProperties runs. Assigning Properties to itself
		/// has an effect only through the setter it inherits.
		/// </summary>
		public void Save()
		{	
            this.UploadFiles();
            this.ProcessFileBaseProperties();
			this.Properties = this.Properties;
		}

        public void UploadFiles()
        {
            // A fresh empty list is passed in, and whatever the call adds to it is dropped.
            List<Attachment> attachments1 = new List<Attachment>();
            FileManager.UploadFiles(attachments1, this.Properties);
        }

        /// <summary>
        /// Uses the same settings rows as the CI property sync, but requests only "cntv" objects.
        /// </summary>
        public static void SyncContactValues()
        {
            DbSetting globalHashSetting = PrilatixRepository.GetItem<DbSetting>(5);
            String globalHash = globalHashSetting != null ? globalHashSetting.value : "";
			DbSetting token = PrilatixRepository.GetItem<DbSetting>(0);
			String userToken = token != null && !String.IsNullOrEmpty(token.value) ? token.value : "";
			ApiPortal.MdeviceSync mdevice = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + 1.ToString() + "/pp:all", userToken, "objects=cntv&globalSettingsHash=" + globalHash);
			// A null response or an empty list saves nothing.
			if (mdevice != null && mdevice.cntv != null && mdevice.cntv.Count > 0)
			{
				PrilatixRepository.SaveItems<ContactValue>(mdevice.cntv);
			}
		}
	}

	/// <summary>
	/// One email, phone or mobile entry of a contact, linked by id_company_contact. Its type is
	/// "E", "P" or "M" and its status is "A" or "D" in the Contact lists.
	/// </summary>
	public class ContactValue : IDatabaseObject, IOfflineObject
	{
		/// <summary>
		/// Stored locally only; JSON ignores these fields.
		/// </summary>
		[JsonIgnore]
		public DateTime created_at_local { get; set; }
		[JsonIgnore]
		public String post_error { get; set; }
		[JsonIgnore]
		public String original_json { get; set; }
		[JsonIgnore]
		public String server_json { get; set; }
		[JsonIgnore]
		public DateTime updated_at_local { get; set; }
		[PrimaryKey]
		public int id { get; set; }
		public int id_company_contact { get; set; }
		public String type { get; set; }
		public string value { get; set; }
		public String note { get; set; }
		public int order_position { get; set; }
		public string status { get; set; }
		public int insertedby { get; set; }
		public DateTime idatetime { get; set; }
		public int updatedby { get; set; }
		public DateTime udatetime { get; set; }
		public int rights { get; set; }
		[JsonIgnore]
		public bool auto_sync_failed { get; set; }
		[JsonIgnore]
		public Enums.ObjectStatus mobile_sync { get; set; }
		[Ignore]
		[JsonIgnore]
		public DateTime UPDATED_AT
		{
			get {
				return this.udatetime;
			}
		}
		[Ignore]
		[JsonIgnore]
		public int UPDATED_BY
		{
			get
			{
				return this.updatedby;
			}
		}
		[Ignore]
		public DateTime timestamp_check{ get {
				return UPDATED_AT;
			}
		}
		/// <summary>
		/// Json.NET calls ShouldSerialize plus a member name to decide whether to write that
		/// member. An unset DateTime has year 1, so a missing timestamp is left out.
		/// </summary>
		public bool ShouldSerializetimestamp_check()
		{
			if (timestamp_check.Year == 1){
				return false;
			}
			return true;
		}
		[Ignore]
		[JsonIgnore]
		public int draft_id { get; set; }
		[Ignore]
		[JsonIgnore]
		public InovaMsg api_msg { get; set; }
		/// <summary>
		/// When id is 0, this method and the nine after it leave out their members. A new value is
		/// then sent with only value, note and, if set, timestamp_check.
		/// </summary>
		public bool ShouldSerializeid()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeid_company_contact()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializetype()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeorder_position()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializestatus()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeinsertedby()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeidatetime()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeupdatedby()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializeudatetime()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		public bool ShouldSerializerights()
		{
			if (id == 0)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// ContactValue has nothing to do on save and no child rows to remove.
		/// </summary>
		public void Save()
		{					
		}
		public void RemoveChilds()
		{
		}
	}
}
