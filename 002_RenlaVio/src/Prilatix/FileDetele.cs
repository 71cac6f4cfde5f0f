/*
 * Adds attachment handling to models derived from BaseProperties: the file list lives as JSON in
 * files_blob, is cached in _files on first read, and is re-serialized on each assignment.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public abstract class BaseFiles : BaseProperties
    {
        public class FileDetele
        {
			public bool delete { get; set; }
			public string hash { get; set; }
        }
		[JsonIgnore]
		List<Attachment> _files;
		[SQLite.Ignore]

		public List<string> attachment { get; set; }
		[SQLite.Ignore]
		public List<Attachment> files
		{
			get {
				// A null or invalid blob makes deserialization throw or return null, and both end
				// as an empty list. The cache is filled once, so assigning files_blob later does
				// not refresh it.
				if (_files == null)
                {
                    try
					{
						_files = JsonConvert.DeserializeObject<List<Attachment>>(files_blob) ?? new List<Attachment>();
					}
					catch
					{
						_files = new List<Attachment>();
					}
                }
                return _files;
			}
			set {
				_files = value;
				files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings()
				{
					NullValueHandling = NullValueHandling.Include
				});
                // value must not be null here; attachment keeps only entries with a non-empty
                // filehash, each serialized as its own JSON string.
                attachment = value.Where(arg => !string.IsNullOrEmpty(arg.filehash)).ToList().Select(arg => JsonConvert.SerializeObject(arg)).ToList();
            } }
		[JsonIgnore]
        public string files_blob { get; set; }

		public void UploadFiles()
		{
            FileManager.UploadFiles(files, Properties);
            // Self-assignment runs the setter so files_blob and attachment reflect the list after
            // the upload.
            files = files;
            if (this is IDatabaseObject obj)
            {
                // The table name is the runtime class name, so it must match the SQLite table for
                // that type.
                PrilatixRepository.Execute($"UPDATE {GetType().Name} SET files_blob = ? WHERE id = ?", files_blob, obj.id);
            }
        }
	}
}
