/*
 * Models a file attachment that is serialized to JSON, plus static helpers to find, remove, delete
 * and download attachments. Delete asks the server to remove the file by filehash and then raises
 * a notification. DownloadFile first tries a per-hash folder under the app data cache, then a
 * local file when there is no hash, then the server, and writes server bytes back to the cache
 * path. Contains and Remove match items by id, which falls back to filehash or to a generated
 * GUID. A static in-memory byte cache keyed by filehash has its own add and lookup helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using System.Linq;
using System.Text.RegularExpressions;

namespace Prilatix
{
	public class Attachment
	{
		string _id;
		public string base64 { get; set; }
		public bool delete { get; set; }
		[JsonIgnore]
		public string downloadPath { get; set; }
		public string filehash { get; set; }
		public string filename { get; set; }
		public long filesize { get; set; }
		/// <summary>
		/// Read-only alias of filehash.
		/// </summary>
		public string hash { get { return filehash; } }

		[JsonIgnore]
		public bool IsUploading { get; set; }
		[JsonIgnore]
		public bool IsBold { get; set; }

		[JsonIgnore]
		public string id
		{
			get
			{
				// While no id has been assigned, filehash is returned without being stored; with
				// no filehash, a GUID is created once and kept, so setting filehash later does not
				// change the id.
				if (!string.IsNullOrEmpty(this.filehash) && string.IsNullOrEmpty(this._id))
					return this.filehash;
				else
				{
					if (string.IsNullOrEmpty(this._id))
						this._id = Guid.NewGuid().ToString();

					return this._id;
				}
			}
			set
			{
				this._id = value;
			}
		}

		public string internal_category { get; set; }

		public static readonly List<string> ImageExtensions = new List<string> { ".JPG", ".JPEG", ".BMP", ".GIF", ".PNG" };
		public bool IsImage
		{
			get
			{
				// The extension is upper-cased before lookup, so "photo.png" gives ".PNG" and
				// matches; a name with no extension gives "" and is not an image.
				return Attachment.ImageExtensions.Contains(
					Path.GetExtension(this.filename).ToUpperInvariant());
			}
		}

		public static string MakeValidFileName(string filename)
		{
			string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
			// The first alternative swaps trailing dots, with any invalid characters just before
			// them, for one underscore; the second swaps each run of invalid characters for one.
			// Example: "a:b.." becomes "a_b_".
			string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
			return Regex.Replace(filename, invalidReStr, "_");
		}
		[JsonIgnore]
		public bool isSelected { get; set; }
		public bool locked { get; set; }
		public string thumbnail { get; set; }


		public class Archive
		{
			public List<Attachment> files { get; set; }
			public string name { get; set; }
		}

		public async Task<bool> Delete(bool notify = true)
		{
			return await System.Threading.Tasks.Task.Run(() =>
			{
				// The server call needs both connectivity and a filehash; a non-null Data in the
				// response counts as success.
				if (InternetAccess.HasInternetAccess && !string.IsNullOrEmpty(this.filehash))
				{
					ApiPortal.ApiWrapper<string> res = Prilatix.ApiPortal.Delete<string>("api/filemanager/file/" + this.filehash,
				new Dictionary<string, object>() { { "id", this.filehash } });

					if (res.Data != null)
					{
						if (notify)
							NotificationManager.OnDeleteAttachment.Invoke(this, this);

						return true;
					}
				}
				// An attachment with no filehash only raises the notification and still returns
				// false; a hashed one whose server call failed returns false with no notification.
				if (string.IsNullOrEmpty(this.filehash))
				{
					if (notify)
						NotificationManager.OnDeleteAttachment.Invoke(this, this);
				}
				return false;
			});

		}	// Delete

		public static bool Contains(List<Attachment> dataSet, Attachment attachment)
		{
			foreach (var item in dataSet)
			{
				if (item.id == attachment.id)
				{
					return true;
				}
			}
			return false;
		}	// Contains

		public static string GetDownloadFileName(string filename)
		{
			// Collisions are resolved by numbering. If "report.pdf" exists in My Documents, the
			// result is "report(1).pdf", then "report(2).pdf", and so on up to the first free
			// name.
			int count = 1;
			filename = MakeValidFileName(filename);
			string fullPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), filename);
			string filenameOnly = Path.GetFileNameWithoutExtension(fullPath);
			string fileExtension = Path.GetExtension(fullPath);
			string directory = Path.GetDirectoryName(fullPath);
			string path = fullPath;
			while (File.Exists(path))
			{
				string tempFileName = string.Format("{0}({1})", filenameOnly, count++);
				path = Path.Combine(directory, tempFileName + fileExtension);
			}
			return path;
		}	// GetDownloadFileName

		public static void Remove(List<Attachment> dataSet, Attachment attachment)
		{
			// Only the first item with a matching id is removed; nothing happens if none matches.
			int i = 0;
			bool found = false;
			foreach (var item in dataSet)
			{
				if (item.id == attachment.id)
				{
					found = true;
					break;
				}
				i++;
			}
			if (found)
			{
				dataSet.RemoveAt(i);
			}
		}	// Remove



		static Dictionary<string, byte[]> DownloadCache { get; set; } = new Dictionary<string, byte[]>();

		public static Task<byte[]> DownloadFile(Attachment attachment)
		{
			return System.Threading.Tasks.Task.Run(() =>
			{
				byte[] bytes = null;	// try attachment cache
				// A cache path is built only when none is set and a hash exists. IsInsideFolder
				// keeps a hash containing ".." from escaping the cache root.
				if (string.IsNullOrEmpty(attachment.downloadPath) && ! string.IsNullOrEmpty(attachment.hash))
				{
					var cacheRoot = Path.Combine(PrilatixApp.AppDataPath, "PRILATIX 3");
					cacheRoot = Path.Combine(cacheRoot, "cache");
					var s = Path.Combine(cacheRoot, attachment.hash);
					if (IsInsideFolder(cacheRoot, s))
					{
						Directory.CreateDirectory(s);
						attachment.downloadPath = Path.Combine(s, MakeValidFileName(attachment.filename));
					}
				}
				try
				{
					bytes = File.ReadAllBytes(attachment.downloadPath);
				}
				catch
				{
					bytes = null;
				}
				// A cached file is used only if its length equals filesize; otherwise the download
				// continues.
				if (bytes != null && attachment.filesize == bytes.Length) return bytes;

				// With no hash, the sanitized filename is read relative to the working directory.
				if (string.IsNullOrEmpty(attachment.hash))
				{	// try local path
					try
					{
						bytes = File.ReadAllBytes(MakeValidFileName(attachment.filename));
						return bytes;
					}
					catch
					{
						bytes = null;
					}
					return null;
				}

				if (! InternetAccess.HasInternetAccess) return null;    // cannot do server download

				// try server download
				byte[] ret = ApiPortal.DownloadFileAsByteArray(attachment.filehash, MakeValidFileName(attachment.filename));
				// Write failures are ignored and the downloaded bytes are still returned.
				try
				{
					File.WriteAllBytes(attachment.downloadPath, ret);
				}
				catch
				{
				}
				return ret;
			});
		}	// DownloadFile

		private static bool IsInsideFolder(string baseFolder, string path)
		{
			// The trailing separator stops a sibling such as "cache2" from matching the base
			// "cache".
			string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(basePath, StringComparison.Ordinal);
		}	// IsInsideFolder

		private static void AddToCache(Attachment attachment, byte[] bytes)
		{
			if (DownloadCache.ContainsKey(attachment.filehash))
				DownloadCache[attachment.filehash] = bytes;
			else
				DownloadCache.TryAdd(attachment.filehash, bytes);
		}	// AddToCache

		private static byte[] GetFromCache(Attachment attachment)
		{
			if (string.IsNullOrEmpty(attachment.filehash)) return null;

			byte[] ret;
			if (DownloadCache.TryGetValue(attachment.filehash, out ret))
				if (ret.Length == attachment.filesize)
					return ret;

			return null;
		}	// GetFromCache
	}
}
