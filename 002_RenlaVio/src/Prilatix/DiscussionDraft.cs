/*
 * Keeps locally saved discussion drafts, one per request id and type, with attachment and
 * recipient lists held as JSON text columns that are parsed on first read and cached. Save
 * completes the row and stores it, and Delete removes drafts by request and type.
 */
using System;
using System.Collections.Generic;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
	public class DiscussionDraft : IDatabaseObject
	{
		[Ignore]
		public int id { get; set; }

		[PrimaryKey]
		public string key { get; set; }

		public int id_req { get; set; }
		public string post_text { get; set; }
		public string files_blob { get; set; }

		[Ignore]
		public List<Attachment> files
		{
			// Null or empty text becomes an empty JSON array, and the list is parsed only once and
			// cached, so later direct edits to files_blob are not seen here.
			get
			{
				if (string.IsNullOrEmpty(files_blob))
					files_blob = "[]";

				if (_files == null)
					_files = JsonConvert.DeserializeObject<List<Attachment>>(files_blob);

				return _files;
			}
			set
			{
				_files = value;
				files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Include });
			}
		}

		List<Attachment> _files;

		public string recipients_blob { get; set; }

		[Ignore]
		public List<InovaObject> recipients
		{
			get
			{
				if (string.IsNullOrEmpty(recipients_blob))
					recipients_blob = "[]";

				if (_recipients == null)
					_recipients = JsonConvert.DeserializeObject<List<InovaObject>>(recipients_blob);

				return _recipients;
			}
			set
			{
				_recipients = value;
				recipients_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Include });
			}
		}

		List<InovaObject> _recipients;
		public string type { get; set; }

		public DateTime updated_at_local { get; set; }

		public string company_name { get; set; }

		public void Save()
		{
			Request request = PrilatixRepository.GetItem<Request>(id_req);
			if (request != null)
				company_name = PrilatixRepository.GetItem<Company>(request.id_company)?.name;
			updated_at_local = DateTime.Now;

			// Self-assignment reserialises the cached lists so in-place edits reach the blobs; if
			// this throws, the blob is cleared, which later reads back as an empty list.
			try
			{
				files = files;
			}
			catch
			{
				files_blob = "";
			}

			try
			{
				recipients = recipients;
			}
			catch
			{
				recipients_blob = "";
			}

			// Rebuilt on every save, e.g. request 42 with type "note" gives key "42_note".
			key = id_req + "_" + type;

			// Stored without repository notification; the local-saved event below is raised
			// instead.
			PrilatixRepository.SaveItem(this, notify: false);

			NotificationManager.ObjectSavedLocal(this, this);
		}

		public static void Delete(Discussion discussion)
		{
			if (discussion == null)
				return;

			// Matches on id_req and type, so every draft for that pair is removed.
			PrilatixRepository.Execute("DELETE FROM DiscussionDraft WHERE id_req = ? AND type = ?", new object[] { discussion.id_req, discussion.type });

			NotificationManager.ObjectDeletedLocal(new object(), new DiscussionDraft());
		}
	}
}
