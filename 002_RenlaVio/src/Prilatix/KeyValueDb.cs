/*
 * Stores small UI settings as string key/value rows, mostly per column configuration, with each
 * setting exposed as a getter and setter overload that share one key built from columnConfigId
 * plus a suffix; for example, config 7's row height uses "7_gridRowHeight". Getters query the row
 * by key and, when it is missing, save the default before returning it, so the first read creates
 * the row. Booleans are written as lowercase "true"/"false", and numbers and enum values as
 * integer text parsed back with Convert.ToInt32.
 */
using System;
using System.Linq;
using SQLite;

namespace Prilatix
{
	public class KeyValueDb : IDatabaseObject
	{
		/// <summary>
		/// Not stored; the string key is the table's primary key.
		/// </summary>
		[Ignore]
		public int id { get; set; }

		[PrimaryKey]
		public string key { get; set; }

		/// <summary>
		/// Setters here write bool.ToString() lowercased ("True" becomes "true") or decimal digits.
		/// </summary>
		public string value { get; set; }


		/// <summary>
		/// Defaults to false, and any stored value other than exactly "true", including null or
		/// "True", reads as false.
		/// </summary>
		public static bool AutoBulkEdit(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_autoBulkEdit" }).FirstOrDefault();

			if (kv == null)
			{
				// Writing the default here means the row already exists on the next read.
				KeyValueDb.AutoBulkEdit(columnConfigId, false);
				return false;
			}

			return kv.value == "true";
		}

		public static void AutoBulkEdit(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_autoBulkEdit", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Same pattern as AutoBulkEdit, with suffix _autoRefreshBulkEdit and a default of true.
		/// </summary>
		public static bool AutoRefreshBulkEdit(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_autoRefreshBulkEdit" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.AutoRefreshBulkEdit(columnConfigId, true);
				return true;
			}

			return kv.value == "true";
		}

		public static void AutoRefreshBulkEdit(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_autoRefreshBulkEdit", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default true; the stored suffix is _autoSaveToLocalDB, not the method name.
		/// </summary>
		public static bool AutoSaveToDb(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_autoSaveToLocalDB" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.AutoSaveToDb(columnConfigId, true);
				return true;
			}

			return kv.value == "true";
		}

		public static void AutoSaveToDb(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_autoSaveToLocalDB", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default false, suffix _autoSyncToServer.
		/// </summary>
		public static bool AutoSyncToServer(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_autoSyncToServer" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.AutoSyncToServer(columnConfigId, false);
				return false;
			}

			return kv.value == "true";
		}

		public static void AutoSyncToServer(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_autoSyncToServer", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default false; the key suffix _autoResolveConflictServer differs from the method name,
		/// so any raw query must use it.
		/// </summary>
		public static bool AutoResolveConflictToServer(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_autoResolveConflictServer" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.AutoResolveConflictToServer(columnConfigId, false);
				return false;
			}

			return kv.value == "true";
		}

		public static void AutoResolveConflictToServer(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_autoResolveConflictServer", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Global setting: the key has no column configuration prefix, so one value serves every
		/// configuration.
		/// </summary>
		public static void DiscussionModal(bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = "openDiscussionModal", value = value.ToString().ToLower() });
		}

		public static bool DiscussionModal()
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { "openDiscussionModal" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.DiscussionModal(true);
				return true;
			}

			return kv.value == "true";
		}

		public static void RowHeight(int columnConfigId, int value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_gridRowHeight", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default 30 when the row is missing. Convert.ToInt32 turns a null value into 0 rather
		/// than throwing, so only non-numeric text such as "abc" reaches the catch, which rewrites
		/// 30 and returns it.
		/// </summary>
		public static int RowHeight(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_gridRowHeight" }).FirstOrDefault();

			if (kv == null)
			{
				RowHeight(columnConfigId, 30);
				return 30;
			}
			try
			{
				return Convert.ToInt32(kv.value);
			}
			catch
			{
				RowHeight(columnConfigId, 30);
				return 30;
			}
		}

		public static void HeaderHeight(int columnConfigId, int value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_gridHeaderHeight", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Same as RowHeight: default 30, rewritten over unparsable text.
		/// </summary>
		public static int HeaderHeight(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_gridHeaderHeight" }).FirstOrDefault();

			if (kv == null)
			{
				HeaderHeight(columnConfigId, 30);
				return 30;
			}
			try
			{
				return Convert.ToInt32(kv.value);
			}
			catch
			{
				HeaderHeight(columnConfigId, 30);
				return 30;
			}
		}

		public static void FrozenColumnCount(int columnConfigId, int value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_frozenColumnCount", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default 1, also rewritten when the stored text cannot be parsed.
		/// </summary>
		public static int FrozenColumnCount(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_frozenColumnCount" }).FirstOrDefault();

			if (kv == null)
			{
				FrozenColumnCount(columnConfigId, 1);
				return 1;
			}
			try
			{
				return Convert.ToInt32(kv.value);
			}
			catch
			{
				FrozenColumnCount(columnConfigId, 1);
				return 1;
			}
		}

		public static void TableNewRecordsModal(int columnConfigId, bool value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_tableNewRecordModal", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default true, suffix _tableNewRecordModal.
		/// </summary>
		public static bool TableNewRecordsModal(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_tableNewRecordModal" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.TableNewRecordsModal(columnConfigId, true);
				return true;
			}

			return kv.value == "true";
		}

		/// <summary>
		/// Stored as the enum's integer, e.g. RightPanel is written as "2".
		/// </summary>
		public static void TableNewRecordViewType(int columnConfigId, KeyValueDb.NewRecordViewType value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_tableNewRecordViewType", value = ((int)value).ToString() });
		}

		public static KeyValueDb.NewRecordViewType TableNewRecordViewType(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_tableNewRecordViewType" }).FirstOrDefault();
			if (kv == null)
			{
				KeyValueDb.TableNewRecordViewType(columnConfigId, KeyValueDb.NewRecordViewType.Modal);
				return KeyValueDb.NewRecordViewType.Modal;
			}

			try
			{
				// The cast does not check the range, so a stored "9" returns the undefined value
				// 9; unparsable text returns Modal without rewriting the row.
				return (KeyValueDb.NewRecordViewType)Convert.ToInt32(kv.value);
			}
			catch
			{
				return KeyValueDb.NewRecordViewType.Modal;
			}
		}

		/// <summary>
		/// Numbered from 1, so a null value parsed to 0 gives a value matching neither member.
		/// </summary>
		public enum NewRecordPosition
		{
			Start = 1,
			End = 2
		}

		/// <summary>
		/// Values start at 1 and are persisted as these numbers, so renumbering members would
		/// change what existing rows mean.
		/// </summary>
		public enum NewRecordViewType
		{
			Modal = 1,
			RightPanel = 2,
			Row = 3,
			FilterRow = 4,
			Catalog = 5,
			Tab = 6
		}

		/// <summary>
		/// Default 0; unlike RowHeight, a parse failure returns 0 but leaves the bad text stored.
		/// </summary>
		public static int SplitterPosition(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_splitterPosition" }).FirstOrDefault();

			if (kv == null)
			{
				KeyValueDb.SplitterPosition(columnConfigId, 0);
				return 0;
			}
			try
			{
				return Convert.ToInt32(kv.value);
			}
			catch
			{
				return 0;
			}
		}

		public static void SplitterPosition(int columnConfigId, int value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_splitterPosition", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default 25; a parse failure returns 25 without rewriting the row.
		/// </summary>
		public static int PerPage(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_perPage" }).FirstOrDefault();

			if (kv == null)
			{
				PerPage(columnConfigId, 25);
				return 25;
			}
			try
			{
				return Convert.ToInt32(kv.value);
			}
			catch
			{
				return 25;
			}
		}

		public static void PerPage(int columnConfigId, int value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_perPage", value = value.ToString().ToLower() });
		}

		/// <summary>
		/// Default Start, stored as 1; unparsable text falls back to Start, while out-of-range
		/// numbers pass through the cast unchanged.
		/// </summary>
		public static KeyValueDb.NewRecordPosition NewRecordsPosition(int columnConfigId)
		{
			var kv = PrilatixRepository.Query<KeyValueDb>("SELECT * FROM KeyValueDb WHERE key =  ?", new object[] { columnConfigId + "_newRecordsPosition" }).FirstOrDefault();
			if (kv == null)
			{
				KeyValueDb.NewRecordsPosition(columnConfigId, KeyValueDb.NewRecordPosition.Start);
				return KeyValueDb.NewRecordPosition.Start;
			}

			try
			{
				return (KeyValueDb.NewRecordPosition)Convert.ToInt32(kv.value);
			}
			catch
			{
				return KeyValueDb.NewRecordPosition.Start;
			}
		}

		public static void NewRecordsPosition(int columnConfigId, KeyValueDb.NewRecordPosition value)
		{
			PrilatixRepository.SaveItem(new KeyValueDb() { key = columnConfigId + "_newRecordsPosition", value = ((int)value).ToString() });
		}
	}
}
