/*
 * Gives the app one shared sqlite-net connection, opened lazily by DbStatic at a per-server,
 * per-user file path, and wraps nearly every read and write in a Polly retry. The retry fires for
 * the SQLite messages "database is locked", "another row available" and "not an error", with short
 * growing waits. Remaining failures are logged with the query or item and mostly rethrown.
 * SaveItem also updates the DbSetting cache, the settings service and custom properties and raises
 * ItemSavedToDB. SaveItems groups SaveItem calls in one transaction, and Where, And and Or only
 * build SQL text.
 */
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prilatix
{
    public static class PrilatixRepository
    {
        /// <summary>
        /// Retry count passed to every WaitAndRetry. Each call runs the action once plus up to this
        /// many retries, so 5 allows at most 6 tries. pollyRetryAttempt only defines delays up to
        /// attempt 5, so a larger value makes the later retries wait 0 ms.
        /// </summary>
        public static int NumRetries = 5;
        public static int Timeout = 10;
        /// <summary>
        /// Shared connection. It stays null until DbStatic is first read, and it becomes null again
        /// whenever the setter assigns null; the next read then opens a new connection.
        /// </summary>
        static PrilatixDatabase _dbStatic = null;
        static readonly object dbStaticLock = new object();

        // Holds the Db File path
        public static string DatabaseFilePath
        {
            get
            {
                // Fallback used when PrilatixApp.Config is null, which after the prefix below
                // gives "v3_1_temp.db3".
                string fileName = "temp.db3";

                // Set the filename depending on server and username
                if (PrilatixApp.Config != null)
                {
                    // Example: Server "db:8080" and Username "Ops Team" give
                    // "db:8080_Ops_Team.db3". The two replacements below turn that into
                    // "db_8080_Ops_Team.db3", so the name holds no separators and each server/user
                    // pair gets its own file.
                    fileName = PrilatixApp.Config.Server + "_" + PrilatixApp.Config.Username.Replace(" ", "_") + ".db3";
                    fileName = fileName.Replace(":", "_");
                    fileName = fileName.Replace("/", "_");
                }
                string dbFilename;
                // On Mac the file sits in the application's base directory. On every other
                // platform, or while no PrilatixInstance exists yet, it goes under the per-user
                // application data folder.
                if (RenlaVio.PrilatixApplication.PrilatixInstance != null && RenlaVio.PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                {
                    dbFilename = AppDomain.CurrentDomain.BaseDirectory;
                }
                else
                {
                    // Side effect: when PrilatixApp.AppDataPath is empty, it is filled with the
                    // roaming application data folder, so later readers of that property see this
                    // value.
                    if (String.IsNullOrEmpty(PrilatixApp.AppDataPath)) PrilatixApp.AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    dbFilename = System.IO.Path.Combine(PrilatixApp.AppDataPath, "PRILATIX Desktop client");
                    dbFilename = System.IO.Path.Combine(dbFilename, "database");
                }
                // Runs on every read of this property. CreateDirectory does nothing when the
                // folder already exists, so repeated reads cost little, and the folder is in place
                // before SQLite creates the file.
                System.IO.Directory.CreateDirectory(dbFilename);

                // The prefix is added last, so it applies to the temp name and to the server/user
                // name alike.
                fileName = "v3_1_" + fileName;

                return System.IO.Path.Combine(dbFilename, fileName);
            }
        }

        /// <summary>
        /// The static database instance, created on first use.
        /// </summary>
        public static PrilatixDatabase DbStatic
        {
            get
            {
                // One thread at a time, so threads that find it unset (a new configuration sets it
                // to null) share one connection: a transaction begun on a second one would lock
                // the file against the other.
                lock (dbStaticLock)
                {
                    if (_dbStatic == null)
                    {
                        if (PrilatixRepository.DatabaseFilePath == "") return null;
                        // Opens the connection at the computed path. Every later caller gets this
                        // same instance until the setter replaces it.
                        _dbStatic = new PrilatixDatabase(PrilatixRepository.DatabaseFilePath);
                    }
                    return _dbStatic;
                }
            }
            set
            {
                // Assigning null makes the next getter read open a fresh connection at whatever
                // path the configuration then gives.
                _dbStatic = value;
            }
        }


        /// <summary>
        /// Puts together SQLite Where Clause
        /// </summary>
        /// <param name="queries"></param>
        /// <param name="forceNewRecordTableName"></param>
        /// <returns></returns>
        public static string Where(string[] queries, string forceNewRecordTableName = null)
        {
            // Joins the non-empty conditions with AND, in order, skipping null or empty strings.
            // Example: ["a=1", "", "b=2"] gives " WHERE a=1 AND b=2".
            string query = "";
            foreach (string s in queries)
            {
                if (!String.IsNullOrEmpty(s))
                {
                    if (String.IsNullOrEmpty(query)) query = s;
                    else
                        query += " AND " + s;
                }
            }

            // If no usable condition remains, no WHERE is emitted at all, even when
            // forceNewRecordTableName is given, so every row is returned. Otherwise, with table
            // "Task" the result is " WHERE (a=1 AND b=2) OR Task.mobile_sync=2 ". Here 2 is
            // ObjectStatus.New, so locally created rows pass any filter.
            if (String.IsNullOrEmpty(query)) return "";

            // We should show unsaved records to user
            if (!String.IsNullOrEmpty(forceNewRecordTableName))
                return " WHERE (" + query + ") OR " + forceNewRecordTableName + ".mobile_sync=2 ";

            return " WHERE " + query;
        }

        /// <summary>
        /// Sets paramenters for SQLite where query in a string
        /// </summary>
        /// <param name="query"></param>
        /// <param name="con"></param>
        public static string And(string query, string con)
        {
            // Wraps the condition in parentheses but adds no WHERE, so the result is meant for
            // Where or for text that follows one. Example: And("", "x=1") gives " (x=1) ", and And
            // of that with "y=2" gives " (x=1)  AND (y=2) ".
            if (String.IsNullOrEmpty(query)) query = " (" + con + ") ";
            else query += " AND (" + con + ") ";
            return query;
        }
        /// <summary>
        /// Add Or statement to sqlite where clause
        /// </summary>
        /// <param name="query"></param>
        /// <param name="con"></param>
        public static string Or(string query, string con)
        {
            // Mixing this with And adds no outer parentheses: And followed by Or yields "(a) AND
            // (b) OR (c)", which SQL reads as ((a AND b) OR c).
            if (String.IsNullOrEmpty(query)) query = " (" + con + ") ";
            else query += " OR (" + con + ") ";
            return query;
        }


        /// <summary>
        /// Polly passes the 1-based retry number, so with NumRetries 5 the waits are 3, 10, 50, 100
        /// and 100 ms, about 263 ms in total before the last try. Any attempt number outside 0 to 5
        /// waits nothing.
        /// </summary>
        static TimeSpan pollyRetryAttempt(int attemptNumber)
        {
            switch (attemptNumber)
            {
                case 0:
                    return TimeSpan.FromMilliseconds(0);
                case 1:
                    return TimeSpan.FromMilliseconds(3);
                case 2:
                    return TimeSpan.FromMilliseconds(10);
                case 3:
                    return TimeSpan.FromMilliseconds(50);
                case 4:
                    return TimeSpan.FromMilliseconds(100);
                case 5:
                    return TimeSpan.FromMilliseconds(100);
                default:
                    return TimeSpan.FromMilliseconds(0);
            }

        }
        /// <summary>
        /// Insert or update into ROOM table. This is secured and your code need not be inside a try catch
        /// </summary>
        /// <param name="query"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public static int Execute(string query, params object[] p)
        {
            try
            {
                // Only SQLiteExceptions with one of three exact messages are retried. Any other
                // exception, or one of these after the last retry, goes to the catch below. Most
                // methods in this class repeat the same predicate.
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // DbStatic is read on each try, so a connection replaced between tries is
                        // picked up.
                        return PrilatixRepository.DbStatic.Execute(query, p);
                    });
            }
            catch (Exception e)
            {
                // Builds log text from the SQL plus one tab-indented line per parameter, with a
                // null parameter giving an empty line. It then logs and rethrows the exception to
                // the caller.
                String queryError = "Query:\n";
                queryError += query + "\n\n\n";
                String paramsError = "SQLite params object[]:\n";
                foreach (object d in p)
                {
                    paramsError += "\t" + d?.ToString() + "\n";
                }
                queryError += paramsError;

                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, queryError, false);
                throw e;
            }

        }

        public static List<T> Query<T>(string query, params object[] p) where T : class, new()
        {
            try
            {
                // A null or empty query returns an empty list without touching the database or the
                // retry policy.
                if (String.IsNullOrEmpty(query)) return new List<T>();

                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        return DbStatic.Query<T>(query, p);
                    });
            }
            catch (Exception e)
            {
                string queryError = "Query:\n";
                queryError += query + "\n\n\n";
                string paramsError = "SQLite params object[]:\n";
                foreach (object d in p)
                {
                    paramsError += "\t" + d?.ToString() + "\n";
                }
                queryError += paramsError;

                if (!e.Message.StartsWith("no such table"))   // Missing tables are not logged
                {
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, queryError, false);
                }
                // A missing-table error is still rethrown; only its logging is skipped.
                throw e;
            }
        }

        public static int MaxId<T>()
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // This value is returned when the scalar call throws an
                        // InvalidOperationException with the message "Sequence contains no
                        // elements". Any other InvalidOperationException is rethrown; the policy
                        // does not retry it, and the outer catch logs it.
                        int maxId = 123456;
                        try
                        {
                            // Get Max Row Id from table
                            maxId = PrilatixRepository.DbStatic.ExecuteScalar<int>(@"SELECT MAX(_ROWID_) FROM " + typeof(T).Name + " LIMIT 1;");
                        }
                        catch (InvalidOperationException ex)
                        {
                            if (ex.Message != "Sequence contains no elements")
                                throw ex;
                        }
                        return maxId;
                    });
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                throw e;
            }
        }

        public static int Count<T>()
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // Counts all rows of the table named after T through the sqlite-net table
                        // query.
                        return PrilatixRepository.DbStatic.Table<T>().Count();
                    });
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                throw e;
            }
        }

        /// <summary>
        /// Used by SaveItem for DbSetting, KeyValueDb and TableFilter writes. It is created once,
        /// when the class is first used.
        /// </summary>
        static ISettingsService settingsService = new SettingsService();

        /// <summary>
        /// get item from ROOM table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public static T GetItem<T>(int id)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // Only DbSetting reads with ids from 1000 to 23000, or from 24000 up,
                        // consult the cache. So 23500 or 999 always go to the table, while 24000
                        // may come from the cache. A cache hit returns the cached object without
                        // any query.
                        if (id >= 1000 && (id <= 23000 || id >= 24000) && typeof(T) == typeof(DbSetting))     // check if settings value is in global cache
                        {
                            if (PrilatixApp.Config?.DbSettings != null && PrilatixApp.Config.DbSettings.TryGetValue(id, out DbSetting dbSetting))
                            {
                                var returnDbSetting = dbSetting as T;
                                if (returnDbSetting != null)
                                    return returnDbSetting;
                            }
                        }
                        // FirstOrDefault makes a missing row return null instead of throwing.
                        return PrilatixRepository.DbStatic.Query<T>("Select * from " + typeof(T).Name + " where id = ?", id).FirstOrDefault();
                    });
            }
            catch (ArgumentOutOfRangeException)     // This error is caused when no records matching are found. We treat it as a blank return issue so no need to send error
            {
                return null;
            }
            catch (Exception ep)
            {
                // Other failures are logged with the type name, the id and the full exception
                // text, then rethrown.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ep.Message, typeof(T).Name + " " + id.ToString() + "\n" + ep, false, "", false);
                throw ep;
            }
        }
        /// <summary>
        /// get item from ROOM table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="col"></param>
        /// <param name="relation"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T GetItem<T>(string col, string relation, object value)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // The WHERE text is col + relation + "?", so col "email" with relation "="
                        // gives "WHERE email=?" with value bound. Indexing [0] returns only the
                        // first matching row. An empty result throws ArgumentOutOfRangeException,
                        // which the catch below turns into null.
                        return PrilatixRepository.DbStatic.Query<T>("SELECT * FROM " + typeof(T).Name + " WHERE " + col + relation + "?", value)[0];
                    });
            }
            catch (ArgumentOutOfRangeException)     // This error is caused when no records matching are found. We treat it as a blank return issue so no need to send error
            {
                return null;
            }
            catch (Exception ep)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ep.Message, typeof(T).Name + " " + col + " " + relation + " " + value + "\n" + ep, true, "", false);
                throw ep;
            }
        }


        /// <summary>
        /// Get all objects from ROOM table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<T> GetItems<T>()
            where T : class, IDatabaseObject, new()
        {
            try
            {
                // Loads every row of T's table into a list; the identity Select only materializes
                // the table query.
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() => PrilatixRepository.DbStatic.Table<T>().Select(i => i).ToList());
            }
            catch (Exception ep)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ep, typeof(T).Name + "\n", true);
                throw ep;
            }
        }


        /// <summary>
        /// Update many objects in one table.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static int UpdateItems<T>(IEnumerable<T> items)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // sqlite-net UpdateAll updates each item by primary key and returns the
                        // number of rows changed. On a retry the whole batch is sent again.
                        return PrilatixRepository.DbStatic.UpdateAll(items);
                    });
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                throw e;
            }
        }

        /// <summary>
        /// Save a single item to table
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        /// <param name="suppressError"></param>
        /// <param name="notify"></param>
        /// <returns></returns>
        public static int SaveItem<T>(T item, bool suppressError = false, bool notify = true)
            where T : IDatabaseObject
        {
            try
            {
                // The policy retries the whole lambda below. On a locked database the cache
                // update, settings save and insert all run again from the top. The cache overwrite
                // and InsertOrReplace reach the same end state when repeated.
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // For DbSetting items, PrilatixApp.Config.DbSettings is updated before the
                        // row is written. From this point the cache holds the new value whatever
                        // the write below does. Nothing is cached while that map is null.
                        if (item is DbSetting dbSetting)
                        {
                            // if in app global cache, save there too
                            if (PrilatixApp.Config?.DbSettings != null)
                            {
                                if (PrilatixApp.Config.DbSettings.ContainsKey(dbSetting.id))
                                {
                                    PrilatixApp.Config.DbSettings[dbSetting.id] = dbSetting;
                                }
                                else
                                {
                                    PrilatixApp.Config.DbSettings.Add(dbSetting.id, dbSetting);
                                }

                                // SaveSettings runs only for setting ids the settings service does
                                // not ignore, and it runs before InsertOrReplace.
                                if (!settingsService.IsIgnoredSettings(dbSetting.id))
                                {
                                    settingsService.SaveSettings();
                                }
                            }
                        }

                        // KeyValueDb items are checked by their key string; nothing is cached for
                        // them.
                        if (item is KeyValueDb keyValue)
                        {
                            if (!settingsService.IsIgnoredSettings(keyValue.key))
                            {
                                settingsService.SaveSettings();
                            }
                        }

                        // Saving a TableFilter always triggers SaveSettings.
                        if (item is TableFilter tableFilter)
                        {
                            settingsService.SaveSettings();
                        }
                        // InsertOrReplace writes by primary key, so saving an existing id replaces
                        // that row instead of failing as a duplicate. Its result is what the
                        // method returns.
                        int result = PrilatixRepository.DbStatic.InsertOrReplace(item);

                        if (item is ICustomProperties ic)
                        {
                            // Custom properties are saved only after the row itself is written. If
                            // this step throws a retryable SQLiteException, the whole lambda runs
                            // again, including the insert.
                            ObjectProperties.SaveItem(ic);
                        }


                        // Raise change event
                        if (notify)
                        {
                            // Listeners receive the connection as sender plus the item, and only
                            // after a successful write. With notify false no event is raised.
                            NotificationManager.ItemSavedToDB?.Invoke(DbStatic, item);
                        }

                        return result;
                    });
            }
            catch (Exception e)
            {
                // An "another row available" error that reaches this point has already used up its
                // retries. It then counts as handled and returns 0 without logging.
                if (ErrHandled(e.Message)) return 0;

                // Dont log errors for settings, keyvalue and enums
                if (item.GetType() == typeof(DbSetting) || item.GetType() == typeof(KeyValueDb) || item.GetType() == typeof(Enums) || e.Message == "no more rows available")
                {
                    // Failures for DbSetting, KeyValueDb and Enums items, and the message "no more
                    // rows available", are always treated as suppressed: they are neither logged
                    // nor rethrown.
                    suppressError = true;
                }

                // A suppressed failure falls through to return 0, the same value a write of zero
                // rows gives.
                if (!suppressError)
                {
                    var item_query = "Class: " + item.GetType().ToString() + "\nId: " + item.id.ToString();
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, item_query, false);
                    throw e;
                }
            }
            return 0;
        }
        /// <summary>
        /// Check if error has been handled before.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        static bool ErrHandled(string msg)
        {
            // SaveItem and DeleteItem call this after their policy has given up.
            if (msg == "another row available")      // We ignore this error.
            {
                return true;
            }
            return false;
        }

        public static void BeginTransaction()
        {
            try
            {
                // A transaction begins only when none is open, so nested callers join the outer
                // one. Any exception here is swallowed, and the caller carries on without a
                // transaction.
                if (!DbStatic.IsInTransaction)
                {
                    DbStatic.BeginTransaction();
                }
            }
            catch { }
        }
        public static void Commit()
        {
            try
            {
                // Exceptions from Commit are swallowed as well, so a failed commit does not reach
                // the caller.
                DbStatic.Commit();
            }
            catch { }
        }
        /// <summary>
        /// Save multiple items to table.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <param name="suppressError"></param>
        /// <returns></returns>
        public static int SaveItems<T>(IEnumerable<T> items, bool suppressError = false)
            where T : IDatabaseObject
        {
            // Counts runs of the retried lambda during this call. Both the lambda and the catch
            // below capture it.
            int attempts = 0;
            bool startTransaction = false;
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }
                    if (ex.Message == "Cannot begin a transaction while already in a transaction.")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        int result = 0;
                        attempts = ++attempts;
                        // Only the first three runs may open their own transaction, and only if
                        // none is open already. From the fourth run on, or inside a caller's
                        // transaction, items are saved without one and nothing is committed here.
                        // Example: run 1 with no open transaction begins and commits; run 4 just
                        // saves.
                        startTransaction = (attempts <= 3 && !DbStatic.IsInTransaction);
                        if (startTransaction)
                        {
                            PrilatixRepository.BeginTransaction();
                        }

                        foreach (T item in items)
                        {
                            // Each SaveItem has its own retry and catch, so a suppressed item adds
                            // 0 and the loop goes on. An unsuppressed failure escapes, and if its
                            // message is a handled one, this outer policy retries the whole batch.
                            // Every saved item raises ItemSavedToDB.
                            result += SaveItem(item, suppressError);
                        }

                        if (startTransaction)
                        {
                            PrilatixRepository.Commit();
                        }

                        return result;
                    });
            }
            catch (Exception e)
            {
                // Rolls back only when the last run began the transaction; startTransaction
                // reflects that run alone.
                if (startTransaction)
                {
                    DbStatic.Rollback();
                }

                var item_query = e.StackTrace;
                bool forceLog = false;
                // The log text is the stack trace plus the first item's class, with forceLog set
                // for Enums batches. With suppressError the exception is dropped and 0 is
                // returned.
                if (!suppressError)
                {
                    if (items != null)
                    {
                        T item = items.FirstOrDefault();
                        if (item != null)
                        {
                            item_query += "\n\n\nClass: " + item.GetType().ToString();
                            forceLog = item.GetType() == typeof(Enums);
                        }
                    }

                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, item_query, forceLog);
                    throw e;
                }
            }
            return 0;
        }


        /// <summary>
        /// Delete a single item by id
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public static int DeleteItem<T>(int id)
            where T : IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // sqlite-net Delete<T> removes the row with this primary key and returns
                        // the number of rows deleted, 0 when none matched.
                        return PrilatixRepository.DbStatic.Delete<T>(id);
                    });
            }
            catch (Exception e)
            {
                if (ErrHandled(e.Message)) return 0;

                string id_query = "";
                // A throwaway T is built only to read its runtime type and id for the log text.
                T item = new T() { id = id };
                id_query = "Class: " + item.GetType()?.ToString() + "\nId: " + item.id.ToString();

                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, id_query, false);
                throw e;
            }

        }


        /// <summary>
        /// Delete all objects not in the allowed list from a given ROOM table
        /// </summary>
        /// <param name="allowedList"></param>
        public static int DeleteRestricted<T>(List<int> allowedList)
            where T : IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // An empty allowedList gives "NOT IN ()". SQLite treats that as true for
                        // every row, so the whole table is cleared, apart from New rows for
                        // offline types.
                        string query = "";
                        object[] args = new object[] { };
                        // Types implementing IOfflineObject keep their locally created rows,
                        // because rows with mobile_sync New are excluded. Example: allowedList [3,
                        // 7] gives "WHERE id NOT IN (3,7) AND mobile_sync != ?" with New bound.
                        if (typeof(IOfflineObject).IsAssignableFrom(typeof(T)))
                        {
                            query = "DELETE FROM " + typeof(T).Name + "  WHERE id NOT IN (" + string.Join(",", allowedList) + ") AND mobile_sync != ?";
                            args = new object[] { Enums.ObjectStatus.New };
                        }
                        else
                        {
                            query = "DELETE FROM " + typeof(T).Name + "  WHERE id NOT IN (" + string.Join(",", allowedList) + ")";
                            args = new object[] { };
                        }
                        return PrilatixRepository.DbStatic.Execute(query, args);
                    });
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                throw e;
            }
        }

        /// <summary>
        /// Get All RowIDs
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<int> GetRowIds<T>()
            where T : class, IDatabaseObject, new()
        {
            // Unlike the other methods, this one retries any SQLiteException whatever its message.
            // A final failure is not logged; it goes straight to the caller.
            return Policy.Handle<SQLite.SQLiteException>().WaitAndRetry(
                    NumRetries,
                    pollyRetryAttempt)
                .Execute(() =>
                {
                    // Only the id column is selected, so each T carries just its id before the
                    // list is reduced to ints.
                    return PrilatixRepository.DbStatic.Query<T>("SELECT id FROM " + typeof(T).Name).Select(arg => arg.id).ToList();
                });
        }

        /// <summary>
        /// Searches a column of a table.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="col"></param>
        /// <param name="con"></param>
        /// <param name="constraint"></param>
        /// <returns></returns>
        public static IEnumerable<T> ObjectSearch<T>(String table, String col, String con, String constraint)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // The search term is bound as "%constraint%", so "ab" matches "xaby". con
                        // is appended as raw SQL after the LIKE, for example "AND status = 'A'".
                        // The value column is only filled if T has a property named value.
                        return PrilatixRepository.DbStatic.Query<T>("SELECT id, " + col + " AS value  FROM " + table + " WHERE " + col + " LIKE ? " + con, "%" + constraint + "%");
                    });
            }
            catch (Exception e)
            {
                String q = table + "\n" + col + "\n" + con + "\n" + constraint;
                // Errors are logged but not rethrown, and the method then returns null rather than
                // an empty sequence.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, q, false);
            }
            return null;
        }


        public static T GetObjectId<T>(String table, String col, int id)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // Indexing [0] means a missing id throws ArgumentOutOfRangeException,
                        // which the first catch rethrows without logging. Any other failure is
                        // logged before it is rethrown.
                        return PrilatixRepository.DbStatic.Query<T>("SELECT  id , " + col + " AS value  FROM " + table + " WHERE id= ? ", id)[0];
                    });
            }
            catch (ArgumentOutOfRangeException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                String q = table + "\n" + col + "\n" + id.ToString();
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, q, false);
                throw e;
            }
        }

        public static IList<T> GetObjectIds<T>(String table, String col)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        // Returns every row of the table with its id and with col renamed to
                        // value.
                        return PrilatixRepository.DbStatic.Query<T>("SELECT  id , " + col + " AS value  FROM " + table);
                    });
            }
            catch (Exception e)
            {
                String q = table + "\n" + col + "\n";
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, q, false);
                throw e;
            }
        }
        public static IList<T> GetObjectIds<T>(String table, String col, IEnumerable<String> ids)
            where T : class, IDatabaseObject, new()
        {
            try
            {
                return Policy.Handle<SQLite.SQLiteException>(ex =>
                {
                    if (ex.Message == "database is locked")
                    {
                        return true;
                    }

                    if (ex.Message == "another row available")
                    {
                        return true;
                    }

                    if (ex.Message == "not an error")
                    {
                        return true;
                    }

                    return false;
                })
                    .WaitAndRetry(
                        NumRetries,
                        pollyRetryAttempt)
                    .Execute(() =>
                    {
                        List<String> idList = ids.ToList();
                        // Builds one "?" per id, so ["4", "9"] gives "id in (?,?)" with both
                        // values bound. An empty ids gives "in ()" and no rows. ids is enumerated
                        // here and again by the log text on failure.
                        string placeholders = String.Join(",", idList.Select(_ => "?"));
                        return PrilatixRepository.DbStatic.Query<T>("SELECT  id , " + col + " AS value  FROM " + table + " WHERE id in (" + placeholders + ")", idList.Cast<object>().ToArray());
                    });
            }
            catch (Exception e)
            {
                String q = table + "\n" + col + "\n" + String.Join(",", ids);
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, q, false);
                throw e;
            }
        }
    }
}
