using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Threading;
using RenlaVio;
using Plugin.Settings;
#if __DESKTOP__
using System.Timers;
#endif

namespace Prilatix
{
	public static class CdeskSync
	{
		public static string lastService = "";
		private static ISettingsService settingsService = new SettingsService();
#if __DESKTOP__
		public static bool DisableAutoUpload { get; set; }
		public static bool IsService { get; set; }

		public class AbortedExeption : Exception
		{
			public AbortedExeption() : base()
			{

			}
		}

		private static int restartCounter;

		private static void Sync()
		{
			var timefrom = "";
			var restart = false;
			var runtime = DateTime.UtcNow.AddSeconds(-10);
			try
			{
				// Until the first availability check has answered (just after a start or a new
				// sign-in) the server counts as unreachable, so the sync asks for itself.
				if (!InternetAccess.HasInternetAccess)
					InternetAccess.CheckConnection().Wait();

				if (InternetAccess.HasInternetAccess)
				{
					if (Preferences.GetBoolean("prilatix", "logged") && PrilatixApp.Config != null)
					{
						PrilatixLogger.LogSyncToFile("Sync started");
						Stopwatch sw = new Stopwatch();
						if (!DisableAutoUpload)
						{
							//Device is not locked, sync + upload
							sw.Start();
							Upload();
							sw.Stop();
						}

						var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncTime);
						var timestamp = DateTimeHelper.ConvertToTimestamp(runtime).ToString();
						timefrom = setting != null && !string.IsNullOrEmpty(setting.value) ? setting.value : "";
						if (timefrom == "0")
							timefrom = "";

						sw.Reset();
						sw.Start();

						if (string.IsNullOrEmpty(timefrom))
							PrilatixRepository.BeginTransaction();

						syncHandler?.Invoke("", Events.Started);

						mainSyncRunning = true;

						Sync(timefrom, serviceHandler);

						if (isAbortRequested)
							throw new AbortedExeption();

						PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalSyncTime, value = timestamp });

						if (PrilatixRepository.DbStatic.IsInTransaction)
							PrilatixRepository.Commit();
						//Force reloading user configs
						PrilatixApp.Config.User = null;

						mainSyncRunning = false;

						syncHandler?.Invoke("", Events.Completed);
						sw.Stop();
						sw.Reset();
						SyncInfo = $"{Language.Translate("prilatix_setting_lastsync_lbl")}: {DateTimeHelper.DateWithTime(runtime.ToLocalTime())}";
						PrilatixTray.Static?.SetSyncInfo();

						// Clean push messages
						CleanPushNotifications();

						PrilatixLogger.LogSyncToFile("Sync completed");
						//Log success
						SyncError = "";
						restartCounter = 0;
						// Fetch rights in background thread and do not wait for result
						System.Threading.Tasks.Task.Run(() =>
						{
							SyncRights(true, timefrom);
						});
					}
				}
			}
			catch (AbortedExeption)
			{
				if (PrilatixRepository.DbStatic.IsInTransaction)
					PrilatixRepository.DbStatic.Rollback();

				PrilatixLogger.LogSyncToFile("Sync aborted");
				SyncError = "";
			}
			catch (Exception ex)
			{
				if (PrilatixRepository.DbStatic.IsInTransaction)
					PrilatixRepository.DbStatic.Rollback();

				if (isAbortRequested)
				{
					PrilatixLogger.LogSyncToFile("Sync aborted");
					SyncError = "";
					return;
				}

				switch (ex.Message)
				{
					case "HttpError: Unauthorized":
						syncHandler?.Invoke("", Events.Failed);
						if (restartCounter < 5) // Background token refresh may have failed, handle up to 5 times
						{
							restartCounter++;
							restart = true;
							SyncError = $"{Language.Translate("prilatix_token_error_retry")} {restartCounter}/5, {DateTimeHelper.DateWithTime(runtime.ToLocalTime())}";
							PrilatixLogger.LogSyncToFile("Sync failed, retrying..");
						}
						else
							restartCounter = 0;
						break;
					case "HttpError: GatewayTimeout":
						if (PerPage < 50)
						{
							syncHandler?.Invoke("", Events.Failed);
							PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "");
						}
						else
						{
							PerPage = PerPage / 2;
							restart = true;
						}
						break;
					default:
						syncHandler?.Invoke("", Events.Failed);
						if (ex.Message != "HttpError: 0")
						{
							restartCounter = 0;
							SyncError = ex.Message;
							PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "");
							PrilatixLogger.LogSyncToFile("Sync failed");
						}
						break;
				}
			}
			finally
			{
				lock (m_lock)
				{
					isRunning = false;
					mainSyncRunning = false;
					resetEvent.Set();
					PrilatixTray.Static?.SetSyncInfo();

					if (restart)
						Thread.Sleep(5000);
				}

				if (restart)
					Start();
			}
		}
		public static int PerPage
		{
			get
			{
				if (_perPage == 0)
				{
					var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncPerPage);
					if (setting == null)
					{
						_perPage = 2000;
						setting = new DbSetting() { id = (int)DbSetting.Id.GlobalSyncPerPage, value = "2000" };
						PrilatixRepository.SaveItem(setting);
					}

					try
					{
						_perPage = Convert.ToInt32(setting.value);
					}
					catch
					{
						_perPage = 2000;
					}
				}

				return _perPage;
			}
			set
			{
				_perPage = value;
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalSyncPerPage, value = _perPage.ToString() });
			}
		}

		private static int _perPage = 0;

		private static void Synchronize()
		{
			System.Threading.Tasks.Task.Factory.StartNew(Sync);
		}

		private static object m_lock = new object();
		private static CancellationTokenSource cancelationToken;
		private static ManualResetEvent resetEvent;
		public static bool isRunning = false;
		private static bool isAbortRequested = false;
		public static bool mainSyncRunning = false;
		public static EventHandler<Events> syncHandler;
		public static EventHandler<string> serviceHandler; // args lastService
		private static bool RefreshDeleted = false;

		public static void Start()
		{
			lock (m_lock)
			{
				if (isRunning == false)
				{
					isAbortRequested = false;
					isRunning = true;
					resetEvent = new ManualResetEvent(false);
					cancelationToken = new CancellationTokenSource();
					Synchronize();
				}
			}
		}

		public static void Stop()
		{

			lock (m_lock)
			{
				cancelationToken?.Cancel();
				isAbortRequested |= isRunning;
			}
		}

		/// <summary>
		/// Wait for any sync request to complete before proceeding the calling thread. For example like Thread.Join().
		/// </summary>
		public static void Join()
		{
			if (isRunning)
				resetEvent.WaitOne();
		}

		private static void CleanPushNotifications()
		{
			var query = @"DELETE FROM PushNotification WHERE datetime(idatetime) < datetime('";
			var lowLimit = DateTime.Now;
			lowLimit = lowLimit.AddDays(-14);
			PrilatixRepository.Execute(query + lowLimit.ToString("yyyy-MM-dd HH:mm:ss") + "')");
		}

		private static void SyncRights(bool deletedOnly, string timefrom)
		{
			int pages = 1;
			var perpage = 10000; // For delete query any fixed MAX query is better than smaller repeated?
								 //For getting all visible object ids. perpage need to be big or smaller than SQLite MAX 999 variable limit
			ApiPortal.MdeviceSyncRighs all = new ApiPortal.MdeviceSyncRighs();

			var sFieldset = deletedOnly ? "deleted" : "visible";
			var sync = ApiPortal.Get<ApiPortal.MdeviceSyncRighs>($"api/mdevice/pg:{pages}/pp:{perpage}", deletedOnly ? timefrom : "", $"fieldset={sFieldset}", cancelationToken: cancelationToken);
			while (sync != null)
			{
				var overLimitCheck = "";
				if (sync.usr != null)
				{
					if (all.usr == null)
						all.usr = new List<Rigths>();
					all.usr.AddRange(sync.usr);

					if (sync.usr.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "usr";
						else
							overLimitCheck += ",usr";
					}
				}

				if (sync.cus != null)
				{
					if (all.cus == null)
						all.cus = new List<Rigths>();
					all.cus.AddRange(sync.cus);

					if (sync.cus.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cus";
						else
							overLimitCheck += ",cus";
					}
				}

				if (sync.req != null)
				{
					if (all.req == null)
						all.req = new List<Rigths>();
					all.req.AddRange(sync.req);

					if (sync.req.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "req";
						else
							overLimitCheck += ",req";
					}
				}

				if (sync.task != null)
				{
					if (all.task == null)
						all.task = new List<Rigths>();
					all.task.AddRange(sync.task);

					if (sync.task.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "task";
						else
							overLimitCheck += ",task";
					}
				}

				if (sync.ctr != null)
				{
					if (all.ctr == null)
						all.ctr = new List<Rigths>();
					all.ctr.AddRange(sync.ctr);

					if (sync.ctr.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "ctr";
						else
							overLimitCheck += ",ctr";
					}
				}

				if (sync.cnt != null)
				{
					if (all.cnt == null)
						all.cnt = new List<Rigths>();
					all.cnt.AddRange(sync.cnt);

					if (sync.cnt.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cnt";
						else
							overLimitCheck += ",cnt";
					}
				}

				if (sync.cntv != null)
				{
					if (all.cntv == null)
						all.cntv = new List<Rigths>();
					all.cntv.AddRange(sync.cntv);

					if (sync.cntv.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cntv";
						else
							overLimitCheck += ",cntv";
					}
				}

				if (sync.ci != null)
				{
					if (all.ci == null)
						all.ci = new List<Rigths>();
					all.ci.AddRange(sync.ci);

					if (sync.ci.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "ci";
						else
							overLimitCheck += ",ci";
					}
				}

				if (sync.ci_travel != null)
				{
					if (all.ci_travel == null)
						all.ci_travel = new List<Rigths>();
					all.ci_travel.AddRange(sync.ci_travel);

					if (sync.ci_travel.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "ci_travel";
						else
							overLimitCheck += ",ci_travel";
					}
				}

				if (sync.disc != null)
				{
					if (all.disc == null)
						all.disc = new List<Rigths>();
					all.disc.AddRange(sync.disc);

					if (sync.disc.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "disc";
						else
							overLimitCheck += ",disc";
					}
				}

				if (sync.sla != null)
				{
					if (all.sla == null)
						all.sla = new List<Rigths>();
					all.sla.AddRange(sync.sla);

					if (sync.sla.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "sla";
						else
							overLimitCheck += ",sla";
					}
				}

				if (sync.slau != null)
				{
					if (all.slau == null)
						all.slau = new List<Rigths>();
					all.slau.AddRange(sync.slau);

					if (sync.slau.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "slau";
						else
							overLimitCheck += ",slau";
					}
				}

				if (sync.fill != null)
				{
					if (all.fill == null)
						all.fill = new List<Rigths>();
					all.fill.AddRange(sync.fill);

					if (sync.fill.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "fill";
						else
							overLimitCheck += ",fill";
					}
				}

				if (sync.i_fill != null)
				{
					if (all.i_fill == null)
						all.i_fill = new List<Rigths>();
					all.i_fill.AddRange(sync.i_fill);

					if (sync.i_fill.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "i_fill";
						else
							overLimitCheck += ",i_fill";
					}
				}


				if (sync.bill_item != null)
				{
					if (all.bill_item == null)
						all.bill_item = new List<Rigths>();
					all.bill_item.AddRange(sync.bill_item);

					if (sync.bill_item.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "bill_item";
						else
							overLimitCheck += ",bill_item";
					}
				}

				if (sync.bill_travel != null)
				{
					if (all.bill_travel == null)
						all.bill_travel = new List<Rigths>();
					all.bill_travel.AddRange(sync.bill_travel);

					if (sync.bill_travel.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "req";
						else
							overLimitCheck += ",req";
					}
				}

				if (sync.cus_enum_v != null)
				{
					if (all.cus_enum_v == null)
						all.cus_enum_v = new List<Rigths>();
					all.cus_enum_v.AddRange(sync.cus_enum_v);

					if (sync.cus_enum_v.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cus_enum_v";
						else
							overLimitCheck += ",cus_enum_v";
					}
				}

				if (sync.tag_db != null)
				{
					if (all.tag_db == null)
						all.tag_db = new List<Rigths>();
					all.tag_db.AddRange(sync.tag_db);

					if (sync.tag_db.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "tag_db";
						else
							overLimitCheck += ",tag_db";
					}
				}

				if (sync.cmdb_tab != null)
				{
					if (all.cmdb_tab == null)
						all.cmdb_tab = new List<Rigths>();
					all.cmdb_tab.AddRange(sync.cmdb_tab);

					if (sync.cmdb_tab.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_tab";
						else
							overLimitCheck += ",cmdb_tab";
					}
				}

				if (sync.wo != null)
				{
					if (all.wo == null)
						all.wo = new List<Rigths>();
					all.wo.AddRange(sync.wo);

					if (sync.wo.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "wo";
						else
							overLimitCheck += ",wo";
					}
				}

				if (sync.req_catalog != null)
				{
					if (all.req_catalog == null)
						all.req_catalog = new List<Rigths>();
					all.req_catalog.AddRange(sync.req_catalog);

					if (sync.req_catalog.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "req_catalog";
						else
							overLimitCheck += ",req_catalog";
					}
				}

				if (sync.a_rule != null)
				{
					if (all.a_rule == null)
						all.a_rule = new List<Rigths>();
					all.a_rule.AddRange(sync.a_rule);

					if (sync.a_rule.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "a_rule";
						else
							overLimitCheck += ",a_rule";
					}
				}

				if (sync.u_relation != null)
				{
					if (all.u_relation == null)
						all.u_relation = new List<Rigths>();
					all.u_relation.AddRange(sync.u_relation);

					if (sync.u_relation.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "u_relation";
						else
							overLimitCheck += ",u_relation";
					}
				}

				if (sync.u_cmp != null)
				{
					if (all.u_cmp == null)
						all.u_cmp = new List<Rigths>();
					all.u_cmp.AddRange(sync.u_cmp);

					if (sync.u_cmp.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "u_cmp";
						else
							overLimitCheck += ",u_cmp";
					}
				}

				if (sync.u_vis_cmp != null)
				{
					if (all.u_vis_cmp == null)
						all.u_vis_cmp = new List<Rigths>();
					all.u_vis_cmp.AddRange(sync.u_vis_cmp);

					if (sync.u_vis_cmp.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "u_vis_cmp";
						else
							overLimitCheck += ",u_vis_cmp";
					}
				}

				if (sync.wall != null)
				{
					if (all.wall == null)
						all.wall = new List<Rigths>();
					all.wall.AddRange(sync.wall);

					if (sync.wall.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "wall";
						else
							overLimitCheck += ",wall";
					}
				}

				if (sync.wall_u != null)
				{
					if (all.wall_u == null)
						all.wall_u = new List<Rigths>();
					all.wall_u.AddRange(sync.wall_u);

					if (sync.wall_u.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "wall_u";
						else
							overLimitCheck += ",wall_u";
					}
				}

				if (sync.anno != null)
				{
					if (all.anno == null)
						all.anno = new List<Rigths>();
					all.anno.AddRange(sync.anno);

					if (sync.anno.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "anno";
						else
							overLimitCheck += ",anno";
					}
				}

				if (sync.draft != null)
				{
					if (all.draft == null)
						all.draft = new List<Rigths>();
					all.draft.AddRange(sync.draft);

					if (sync.draft.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "draft";
						else
							overLimitCheck += ",draft";
					}
				}

				if (sync.cmdb_prop != null)
				{
					if (all.cmdb_prop == null)
						all.cmdb_prop = new List<Rigths>();
					all.cmdb_prop.AddRange(sync.cmdb_prop);

					if (sync.cmdb_prop.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_prop";
						else
							overLimitCheck += ",cmdb_prop";
					}
				}

				if (sync.cmdb_base_prop != null)
				{
					if (all.cmdb_base_prop == null)
						all.cmdb_base_prop = new List<Rigths>();
					all.cmdb_base_prop.AddRange(sync.cmdb_base_prop);

					if (sync.cmdb_base_prop.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_base_prop";
						else
							overLimitCheck += ",cmdb_base_prop";
					}
				}

				if (sync.cmdb_prop_rel != null)
				{
					if (all.cmdb_prop_rel == null)
						all.cmdb_prop_rel = new List<Rigths>();
					all.cmdb_prop_rel.AddRange(sync.cmdb_prop_rel);

					if (sync.cmdb_prop_rel.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_prop_rel";
						else
							overLimitCheck += ",cmdb_prop_rel";
					}
				}

				if (sync.ci_prop != null)
				{
					if (all.ci_prop == null)
						all.ci_prop = new List<Rigths>();
					all.ci_prop.AddRange(sync.ci_prop);

					if (sync.ci_prop.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "ci_prop";
						else
							overLimitCheck += ",ci_prop";
					}
				}

				if (sync.ci_base_prop != null)
				{
					if (all.ci_base_prop == null)
						all.ci_base_prop = new List<Rigths>();
					all.ci_base_prop.AddRange(sync.ci_base_prop);

					if (sync.ci_base_prop.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "ci_base_prop";
						else
							overLimitCheck += ",ci_base_prop";
					}
				}

				if (sync.cmdb_type != null)
				{
					if (all.cmdb_type == null)
						all.cmdb_type = new List<Rigths>();
					all.cmdb_type.AddRange(sync.cmdb_type);

					if (sync.cmdb_type.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_type";
						else
							overLimitCheck += ",cmdb_type";
					}
				}

				if (sync.cmdb_maingroup != null)
				{
					if (all.cmdb_maingroup == null)
						all.cmdb_maingroup = new List<Rigths>();
					all.cmdb_maingroup.AddRange(sync.cmdb_maingroup);

					if (sync.cmdb_maingroup.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_maingroup";
						else
							overLimitCheck += ",cmdb_maingroup";
					}
				}

				if (sync.cmdb_category != null)
				{
					if (all.cmdb_category == null)
						all.cmdb_category = new List<Rigths>();
					all.cmdb_category.AddRange(sync.cmdb_category);

					if (sync.cmdb_category.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_category";
						else
							overLimitCheck += ",cmdb_category";
					}
				}

				if (sync.war_card != null)
				{
					if (all.war_card == null)
						all.war_card = new List<Rigths>();
					all.war_card.AddRange(sync.war_card);

					if (sync.war_card.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "war_card";
						else
							overLimitCheck += ",war_card";
					}
				}

				if (sync.mat_doc != null)
				{
					if (all.mat_doc == null)
						all.mat_doc = new List<Rigths>();
					all.mat_doc.AddRange(sync.mat_doc);

					if (sync.mat_doc.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "mat_doc";
						else
							overLimitCheck += ",mat_doc";
					}
				}

				if (sync.mat_doc_entry != null)
				{
					if (all.mat_doc_entry == null)
						all.mat_doc_entry = new List<Rigths>();
					all.mat_doc_entry.AddRange(sync.mat_doc_entry);

					if (sync.mat_doc_entry.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "mat_doc_entry";
						else
							overLimitCheck += ",mat_doc_entry";
					}
				}

				if (sync.approvals != null)
				{
					if (all.approvals == null)
						all.approvals = new List<Rigths>();
					all.approvals.AddRange(sync.approvals);

					if (sync.approvals.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "approvals";
						else
							overLimitCheck += ",approvals";
					}
				}

				if (sync.cmdb_type_props != null)
				{
					if (all.cmdb_type_props == null)
						all.cmdb_type_props = new List<Rigths>();
					all.cmdb_type_props.AddRange(sync.cmdb_type_props);

					if (sync.cmdb_type_props.Count == perpage)
					{
						if (overLimitCheck == "")
							overLimitCheck += "cmdb_type_props";
						else
							overLimitCheck += ",cmdb_type_props";
					}
				}


				if (overLimitCheck == "")
					break;

				if (isAbortRequested)
					return;

				// Call next page
				pages++;
				sync = ApiPortal.Get<ApiPortal.MdeviceSyncRighs>($"api/mdevice/pg:{pages}/pp:{perpage}", deletedOnly ? timefrom : "", $"fieldset={sFieldset}", cancelationToken: cancelationToken);
			}

			if (isAbortRequested)
				return;

			// All visible object fetched and combined
			// Delete all object from sqlite database if those are not listed in visible rigths list

			RefreshDeleted = false; // if objects was deleted reload ui after all updated

			// fetch usr with details
			SyncRights<User>(all.usr, "api/user/mdevice", deletedOnly);

			// Fetch heavy objects
			SyncRights<Company>(all.cus, "api/customer/mdevice", deletedOnly);
			SyncRights<Request>(all.req, "api/request/mdevice", deletedOnly);
			SyncRights<Task>(all.task, "api/task/mdevice", deletedOnly);
			SyncRights<Contract>(all.ctr, "api/contract/mdevice", deletedOnly);
			SyncRights<Contact>(all.cnt, "api/contact/mdevice", deletedOnly);
			SyncRights<ContactValue>(all.cntv, "api/contactvalue", deletedOnly);
			SyncRights<CmdbCi>(all.ci, "api/cmdb/mdevice/ci", deletedOnly);
			SyncRights<CmdbCiTravels>(all.ci_travel, "api/cmdb/mdevice/travel", deletedOnly);
			SyncRights<Discussion>(all.disc, "api/request/discussion/mdevice", deletedOnly);
			SyncRights<SLA>(all.sla, "api/sla/mdevice", deletedOnly);
			SyncRights<SLAUses>(all.slau, "api/sla/uses/mdevice", deletedOnly);
			SyncRights<Fill>(all.fill, "api/fill/mdevice", deletedOnly);
			SyncRights<InteralFill>(all.i_fill, "api/fill/internal/mdevice", deletedOnly);
			SyncRights<BillingItem>(all.bill_item, $"api/billing/mdevice/item", deletedOnly);
			SyncRights<BillingTravel>(all.bill_travel, "api/billing/mdevice/travel", deletedOnly);
			SyncRights<CustomEnumVal>(all.cus_enum_v, "api/cmdb/mdevice/customenumval", deletedOnly);
			SyncRights<Tag>(all.tag_db, "api/tag/", deletedOnly);
			SyncRights<WorkOrder>(all.wo, "api/workorder/mdevice", deletedOnly);
			SyncRights<RequestCatalog>(all.req_catalog, "api/requestcatalog/mdevice", deletedOnly);
			SyncRights<ApprovalRule>(all.a_rule, "api/approvalrule/mdevice", deletedOnly);
			SyncRights<UserRelation>(all.u_relation, "api/user/relations/mdevice", deletedOnly);
			SyncRights<UserCompany>(all.u_cmp, "api/customer/usercompany/mdevice", deletedOnly);
			SyncRights<UserVisibleCompany>(all.u_vis_cmp, "api/customer/uservisiblecompany/mdevice", deletedOnly);
			SyncRights<Wall>(all.wall, "api/wall/mdevice", deletedOnly);
			SyncRights<WallUser>(all.wall_u, "api/wall/user/mdevice", deletedOnly);
			SyncRights<Announcement>(all.anno, "api/announcement/mdevice", deletedOnly);
			SyncRights<Draft>(all.draft, "api/draft/mdevice", deletedOnly);
			SyncRights<CmdbCiProperty>(all.cmdb_prop, "api/cmdb/mdevice/property", deletedOnly);
			SyncRights<CmdbBaseProperty>(all.cmdb_base_prop, "api/cmdb/mdevice/baseproperty", deletedOnly);
			SyncRights<CmdbPropertyRelation>(all.cmdb_prop_rel, "api/cmdb/mdevice/propertyrelation", deletedOnly);
			SyncRights<CmdbType>(all.cmdb_type, "api/cmdb/mdevice/type", deletedOnly);
			SyncRights<CmdbMaingroup>(all.cmdb_maingroup, "api/cmdb/mdevice/maingroup", deletedOnly);
			SyncRights<CmdbCategory>(all.cmdb_category, "api/cmdb/mdevice/category", deletedOnly);
			SyncRights<WarehouseCard>(all.war_card, "api/warehouse/mdevice/card", deletedOnly);
			SyncRights<UsedMaterialDocument>(all.mat_doc, "api/warehouse/mdevice/materialdoc", deletedOnly);
			SyncRights<UsedMaterialDocumentEntry>(all.mat_doc_entry, "api/warehouse/mdevice/materialdocentry", deletedOnly);
			SyncRights<Approval>(all.approvals, "api/approval/mdevice", deletedOnly);
			SyncRights<CmdbTypeProperties>(all.cmdb_type_props, "api/cmdb/mdevice/typeproperties", deletedOnly);
			SyncRights<CmdbTab>(all.cmdb_tab, "api/cmdb/mdevice/tab", deletedOnly);

			if (!deletedOnly)
			{
				// If are any locally stored (not in visible list id object will be deleted.
				// Mostly this will happen if user rigths to that object have removed while devices were offline.
				// Need to have local message objects removed. To do that we collect all ids in visible that are not already deleted.
				// Seek if any is visible Request discussion or chat?
				// ok delete pushmessages with those ids
				//Requests
				CheckMessages(all.req, "req_api");
				CheckMessages(all.req, "chat_api");

				//Tasks
				CheckMessages(all.task, "task_api");
			}

			if (RefreshDeleted)
				syncHandler?.Invoke("", Events.Completed); // to refresh gui
		}

		private static void CheckMessages(List<Rigths> visible, string type)
		{
			//Requests
			if (visible != null && visible.Count > 0)
			{
				var visibleReqIds = visible.Select(arg => arg.id).ToList();
				if (visibleReqIds.Count > 0)
				{
					PushNotification.DeleteRestricted(visibleReqIds, type);
				}
			}
		}
		private static void Upload<T>(string res, string query, object[] pars) where T : class, IDatabaseObject, IOfflineObject, new()
		{
			var items = PrilatixRepository.Query<T>(query, pars);
			ApiPortal.ApiResponse<object> restResponse = null;
			foreach (var item in items)
			{
				restResponse = null;
				item.Save();
				if (item.mobile_sync == Enums.ObjectStatus.New)
				{
					restResponse = ApiPortal.PostObject<object>(res, item);
				}
				else
				{
					var x = item as Request;
					if (x != null && x.req_status == 80 && x.completion_action > 0)
					{
						var completion = new Request.RequestCompletion();
						completion.note = x.completion_note;
						completion.rate = x.completion_rating;
						var action = x.completion_action == 1 ? "accept" : "decline";
						restResponse = ApiPortal.PostObject<object>("api/request/" + x.id + "/" + action, completion);
					}
					else
						restResponse = ApiPortal.PostObject<object>(res + "/" + item.id, item);
				}

				// Error handling.
				if (restResponse != null && restResponse.Msg != null && (restResponse.Msg.error == null || restResponse.Msg.error.Count == 0))
				{
					// Modified
					if (item.mobile_sync == Enums.ObjectStatus.New)
						PrilatixRepository.DeleteItem<T>(item.id);
					else
					{
						item.mobile_sync = Enums.ObjectStatus.Unmodified;
						PrilatixRepository.SaveItem(item);
					}
				}
				else //Failed to upload. Disable all modifications for this object to prevent hard sync error loop. Wait until user (triggers Stop()) modyfies object to enable uploads again
				{
					item.auto_sync_failed = true;
					PrilatixRepository.SaveItem(item);
				}
			}
		}

		private static void Upload()
		{
			object[] prs = new object[] { Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false };
			Upload<Request>("api/request", "SELECT * FROM Request WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<Company>("api/customer", "SELECT * FROM Company WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<Task>("api/task", "SELECT * FROM Task WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<Contract>("api/contract", "SELECT * FROM Contract WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<Contact>("api/contact", "SELECT * FROM Contact WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<ContactValue>("api/contactvalue", "SELECT * FROM ContactValue WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);
			Upload<WorkOrder>("api/workorder", "SELECT * FROM WorkOrder WHERE (mobile_sync = ? OR mobile_sync = ?) AND auto_sync_failed = ? ", prs);

			//Fills are not uploaded through IDatabaseObject interface thats why will need special handling
			Fill.UploadSync();

			//Internal fills
			InteralFill.UploadSync();

			//Discussions
			Discussion.UploadSync();

			//Used Material Document
			UsedMaterialDocument.UploadSync();

			//Used Material Document Entry
			UsedMaterialDocumentEntry.UploadSync();

			//Service reports
			ServiceReport.UploadSync();
		}

		private static List<T> IgnoreModifiedObjects<T>(List<T> objects, List<int> modified) where T : IDatabaseObject
		{
			if (modified == null || modified.Count == 0)
				return objects;

			return objects.Where(arg => !modified.Contains(arg.id)).ToList();
		}

		private static System.Timers.Timer _partialSyncTimer;
		private static System.Timers.Timer PartialSyncTimer
		{
			get
			{
				if (_partialSyncTimer == null)
				{
					_partialSyncTimer = new System.Timers.Timer(2000) { AutoReset = false };
					_partialSyncTimer.Elapsed += _partialSyncTimer_Elapsed;
				}

				return _partialSyncTimer;
			}
		}

		private static void _partialSyncTimer_Elapsed(object sender, ElapsedEventArgs args)
		{
			try
			{
				if (DbSetting.IsDisableWSSync() == true)
					return;

				var objects = string.Join(",", partialSyncScope.ToList());
				partialSyncScope.Clear();

				if (string.IsNullOrEmpty(objects))
					return;

				var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncTime);
				var timefrom = setting != null && !string.IsNullOrEmpty(setting.value) ? setting.value : "";

				if (string.IsNullOrEmpty(timefrom))
					return;

				syncHandler?.Invoke(partialSyncScope, Events.Started);

				PrilatixLogger.LogSyncToFile("Partial sync started (" + objects + ")");
				Sync(timefrom, serviceHandler, objects);
				PrilatixLogger.LogSyncToFile("Partial sync completed");

				syncHandler?.Invoke(objects, Events.Completed);
			}
			catch (Exception ex)
			{
				PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "");
				partialSyncScope.Clear();
				PrilatixLogger.LogSyncToFile("Partial sync failed");
				syncHandler?.Invoke("", Events.Failed);
			}
		}

		private static List<string> partialSyncScope = new List<string>();

		public static void PartialSync(string scope)
		{
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				if (InternetAccess.HasInternetAccess && Preferences.GetBoolean("prilatix", "logged"))
				{
					try
					{
						// Sync was requested multiple times, because objects has change multiple times. To avoid this queue all requests and sync one time occording increased timer. If change continutes then reset timer by Stop() and Start() again.
						switch (scope)
						{
							case "cmdb_prop_rel": // Do not allow refresh to properties relations if cmdb modify. API will handle bulk save --> if guid set valid id else delete if id set otherwise create new
							case "wall_u":
							case "anno_u":
							case "draft":
								return;
						}
						if (scope == "settings")
						{
							// Called from admin settings page and user is admin => sync server settings
							syncHandler?.Invoke("", Events.Started);
							Login.DownloadConfig(false, updateBackendSync: false);
							syncHandler?.Invoke("", Events.Completed);
							return;
						}

						if (!partialSyncScope.Contains(scope))
							partialSyncScope.Add(scope);

						if (scope == "ci")
						{
							if (!partialSyncScope.Contains("ci_base_prop"))
								partialSyncScope.Add("ci_base_prop");
							if (!partialSyncScope.Contains("ci_prop"))
								partialSyncScope.Add("ci_prop");
							if (!partialSyncScope.Contains("cmdb_prop_rel"))
								partialSyncScope.Add("cmdb_prop_rel");
							if (!partialSyncScope.Contains("req_to_ci_rel"))
								partialSyncScope.Add("req_to_ci_rel");
						}

						if (scope == "req" && !partialSyncScope.Contains("req_to_ci_rel"))
							partialSyncScope.Add("req_to_ci_rel");

						PartialSyncTimer.Stop(); // Stop and start may cause already started timer to reset itself or do nothing if timer is not running
						PartialSyncTimer.Start(); // Start sync after two seconds if nothing else done to reduce sync spam. Sync is called only after Upload is completed.
					}
					catch (Exception ex)
					{
						PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "");
						syncHandler?.Invoke("", Events.Failed);
					}
				}
			});
		}

		/// <summary>
		/// Main sync method for full sync
		/// </summary>
		/// <param name="timefrom"></param>
		/// <param name="handler"></param>
		/// <param name="objects"></param>
		private static void Sync(string timefrom, EventHandler<string> handler = null, string objects = "")
		{
			var pages = 1;
			var perpage = PerPage;

			if (string.IsNullOrEmpty(timefrom) || timefrom == "0")
			{
				// Bootstrap settings
				System.Threading.Tasks.Task.Run(async () =>
				{
					var settings = await settingsService.FetchSettings();

					if (settings != null)
					{
						PrilatixRepository.SaveItems(settings.DbSettings, false);
						PrilatixRepository.SaveItems(settings.KeyValues, false);
						PrilatixRepository.SaveItems(settings.Filters, false);
					}
				});
			}


			lastService = Language.Translate("phase") + ": " + pages + ", " + Language.Translate("req_section_object") + ": " + (pages * perpage);
			handler?.Invoke("", lastService);

			// Get latest received object count
			var lastReceived = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncReceived);
			var receivedSum = lastReceived != null ? lastReceived.value : "";
			var sGlobalSettingsHash = string.IsNullOrEmpty(timefrom) || timefrom == "0" ? "" : receivedSum;
			var sync = ApiPortal.Get<ApiPortal.MdeviceSync>($"api/mdevice/pg:{pages}/pp:{perpage}", timefrom, $"objects={objects}&globalSettingsHash={sGlobalSettingsHash}", handler, cancelationToken: cancelationToken, throwHttpError: true);

			//Prevent overwriting modified objects that are waiting for next upload by storing modified id's and ignore saving them from sync objects
			object[] prs = new object[] { Enums.ObjectStatus.Edited };
			var modifiedRequests = PrilatixRepository.Query<Request>("SELECT id FROM Request WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedDiscussions = PrilatixRepository.Query<Discussion>("SELECT id FROM Discussion WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedCompanies = PrilatixRepository.Query<Company>("SELECT id FROM Company WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedTasks = PrilatixRepository.Query<Task>("SELECT id FROM Task WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedContracts = PrilatixRepository.Query<Contract>("SELECT id FROM Contract WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedContacts = PrilatixRepository.Query<Contact>("SELECT id FROM Contact WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedContactValues = PrilatixRepository.Query<ContactValue>("SELECT id FROM ContactValue WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedFills = PrilatixRepository.Query<Fill>("SELECT id FROM Fill WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedInternalFills = PrilatixRepository.Query<InteralFill>("SELECT id FROM InteralFill WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedWos = PrilatixRepository.Query<WorkOrder>("SELECT id FROM WorkOrder WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedAnnouncements = PrilatixRepository.Query<Announcement>("SELECT id FROM Announcement WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedCmdbCIs = PrilatixRepository.Query<CmdbCi>("SELECT id FROM CmdbCi WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();
			var modifiedWalls= PrilatixRepository.Query<Wall>("SELECT id FROM Wall WHERE mobile_sync = ?", prs).Select(arg => arg.id).ToList();

			if (isAbortRequested)
				return;

			while (sync != null)
			{
				objects = "";
			// Update DB, multiple modifications
			if (sync.shared_gs != null)
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalSharedGS, value = JsonConvert.SerializeObject(sync.shared_gs) });

			if (sync.req != null && sync.req.Count > 0)
			{
				if (sync.req.Count == perpage)
				{
					if (objects == "")
						objects += "req";
					else
						objects += ",req";
				}
				sync.req = IgnoreModifiedObjects(sync.req, modifiedRequests);
				PrilatixRepository.SaveItems(sync.req, false);
			}

			if (sync.disc != null && sync.disc.Count > 0)
			{
				if (sync.disc.Count == perpage)
				{
					if (objects == "")
						objects += "disc";
					else
						objects += ",disc";
				}
				sync.disc = IgnoreModifiedObjects(sync.disc, modifiedDiscussions);
				PrilatixRepository.SaveItems(sync.disc, false);
			}

			if (sync.usr != null && sync.usr.Count > 0)
			{
				if (sync.usr.Count == perpage)
				{
					if (objects == "")
						objects += "usr";
					else
						objects += ",usr";
				}

				// Check, if current user data has changed. If changed reload user config data
				// Do NOT update user data to db here. Let that be done by the main sync with user=all option -> ensures that possible shared GS's does not get force-qued that would overwrite then by themselves unneccessary times.
				if (!string.IsNullOrEmpty(timefrom) && timefrom != "0" && PrilatixApp.Config.User != null)
				{
					var currUsr = sync.usr.FirstOrDefault(arg => arg.id == PrilatixApp.Config.User.id);
					if (currUsr != null)
					{
						// Current user data has changed, do a full login to get local config support uptodate
							Login.DownloadConfig(false, updateBackendSync: false);
					}
				}

				PrilatixRepository.SaveItems(sync.usr, false);
			}

			if (sync.grp != null && sync.grp.Count > 0)
			{
				// When receiving this list it contains all groups for the logged in user, thus all earlier versions can be replaced.
				PrilatixRepository.DbStatic.DeleteAll<UserGroup>();
				PrilatixRepository.SaveItems(sync.grp, false);
			}

			if (sync.cus != null && sync.cus.Count > 0)
			{
				if (sync.cus.Count == perpage)
				{
					if (objects == "")
						objects += "cus";
					else
						objects += ",cus";
				}
				sync.cus = IgnoreModifiedObjects(sync.cus, modifiedCompanies);
				PrilatixRepository.SaveItems(sync.cus, false);
			}

			if (sync.task != null && sync.task.Count > 0)
			{
				if (sync.task.Count == perpage)
				{
					if (objects == "")
						objects += "task";
					else
						objects += ",task";
				}
				sync.task = IgnoreModifiedObjects(sync.task, modifiedTasks);
				PrilatixRepository.SaveItems(sync.task, false);
			}

			if (sync.ctr != null && sync.ctr.Count > 0)
			{
				if (sync.ctr.Count == perpage)
				{
					if (objects == "")
						objects += "ctr";
					else
						objects += ",ctr";
				}
				sync.ctr = IgnoreModifiedObjects(sync.ctr, modifiedContracts);
				PrilatixRepository.SaveItems(sync.ctr, false);
			}

			if (sync.cnt != null && sync.cnt.Count > 0)
			{
				if (sync.cnt.Count == perpage)
				{
					if (objects == "")
						objects += "cnt";
					else
						objects += ",cnt";
				}
				sync.cnt = IgnoreModifiedObjects(sync.cnt, modifiedContacts);
				PrilatixRepository.SaveItems(sync.cnt, false);
			}

			if (sync.cntv != null && sync.cntv.Count > 0)
			{
				if (sync.cntv.Count == perpage)
				{
					if (objects == "")
						objects += "cntv";
					else
						objects += ",cntv";
				}
				sync.cntv = IgnoreModifiedObjects(sync.cntv, modifiedContactValues);
				PrilatixRepository.SaveItems(sync.cntv, false);
			}

			if (sync.ci != null && sync.ci.Count > 0)
			{
				if (sync.ci.Count == perpage)
				{
					if (objects == "")
						objects += "ci";
					else
						objects += ",ci";
				}
				sync.ci = IgnoreModifiedObjects(sync.ci, modifiedCmdbCIs);
				PrilatixRepository.SaveItems(sync.ci, false);
			}

			if (sync.ci_travel != null && sync.ci_travel.Count > 0)
			{
				if (sync.ci_travel.Count == perpage)
				{
					if (objects == "")
						objects += "ci_travel";
					else
						objects += ",ci_travel";
				}
				PrilatixRepository.SaveItems(sync.ci_travel, false);
			}

			if (sync.lang != null && sync.lang.Count > 0)
			{
				if (sync.lang.Count == perpage)
				{
					if (objects == "")
						objects += "lang";
					else
						objects += ",lang";
				}
				PrilatixRepository.SaveItems(sync.lang, false);
			}

			if (sync.sla != null && sync.sla.Count > 0)
			{
				if (sync.sla.Count == perpage)
				{
					if (objects == "")
						objects += "sla";
					else
						objects += ",sla";
				}
				PrilatixRepository.SaveItems(sync.sla, false);
			}

			if (sync.slau != null && sync.slau.Count > 0)
			{
				if (sync.slau.Count == perpage)
				{
					if (objects == "")
						objects += "slau";
					else
						objects += ",slau";
				}
				PrilatixRepository.SaveItems(sync.slau, false);
			}

			if (sync.slav != null && sync.slav.Count > 0)
			{
				if (sync.slav.Count == perpage)
				{
					if (objects == "")
						objects += "slav";
					else
						objects += ",slav";
				}
				PrilatixRepository.SaveItems(sync.slav, false);
			}

			if (sync.fill != null && sync.fill.Count > 0)
			{
				if (sync.fill.Count == perpage)
				{
					if (objects == "")
						objects += "fill";
					else
						objects += ",fill";
				}
				sync.fill = IgnoreModifiedObjects(sync.fill, modifiedFills);
				PrilatixRepository.SaveItems(sync.fill, false);
			}

			if (sync.i_fill != null && sync.i_fill.Count > 0)
			{
				if (sync.i_fill.Count == perpage)
				{
					if (objects == "")
						objects += "i_fill";
					else
						objects += ",i_fill";
				}
				sync.i_fill = IgnoreModifiedObjects(sync.i_fill,modifiedInternalFills);
				PrilatixRepository.SaveItems(sync.i_fill, false);
			}

			if (sync.bill_item != null && sync.bill_item.Count > 0)
			{
				if (sync.bill_item.Count == perpage)
				{
					if (objects == "")
						objects += "bill_item";
					else
						objects += ",bill_item";
				}
				PrilatixRepository.SaveItems(sync.bill_item, false);
			}

			if (sync.bill_travel != null && sync.bill_travel.Count > 0)
			{
				if (sync.bill_travel.Count == perpage)
				{
					if (objects == "")
						objects += "bill_travel";
					else
						objects += ",bill_travel";
				}
				PrilatixRepository.SaveItems(sync.bill_travel, false);
			}

			if (sync.cus_enum_v != null && sync.cus_enum_v.Count > 0)
			{
				if (sync.cus_enum_v.Count == perpage)
				{
					if (objects == "")
						objects += "cus_enum_v";
					else
						objects += ",cus_enum_v";
				}
				PrilatixRepository.SaveItems(sync.cus_enum_v, false);
			}

			if (sync.tag_db != null && sync.tag_db.Count > 0)
			{
				if (sync.tag_db.Count == perpage)
				{
					if (objects == "")
						objects += "tag_db";
					else
						objects += ",tag_db";
				}
				PrilatixRepository.SaveItems(sync.tag_db, false);
			}

			// Filter out other user's push notifications from possible shared device through engine guard
			// User 'system' will be filtered out from any non-admin notifications.
			if (sync.push != null)
				sync.push = sync.push.Where(arg =>
				{
				// Validate that notification is sent to current user. If not then skip.
				if (!string.IsNullOrEmpty(arg.notify_to_desktop) && arg.notify_to_desktop.Contains(";" + PrilatixApp.Config.User.id + ";"))
					return true;
					return false;
				}).ToList();

			if (sync.push != null && sync.push.Count > 0)
			{
				if (sync.push.Count == perpage)
				{
					if (objects == "")
						objects += "push";
					else
						objects += ",push";
				}
				PrilatixRepository.SaveItems(sync.push, false);

				// If sync is the first one, set all as read
				if (string.IsNullOrEmpty(timefrom) || timefrom == "0")
					PushNotification.SetReadAll();
			}

			if (sync.wo != null && sync.wo.Count > 0)
			{
				if (sync.wo.Count == perpage)
				{
					if (objects == "")
						objects += "wo";
					else
						objects += ",wo";
				}
				sync.wo = IgnoreModifiedObjects(sync.wo, modifiedWos);
				PrilatixRepository.SaveItems(sync.wo, false);
			}

			if (sync.req_catalog != null && sync.req_catalog.Count > 0)
			{
				if (sync.req_catalog.Count == perpage)
				{
					if (objects == "")
						objects += "req_catalog";
					else
						objects += ",req_catalog";
				}
				PrilatixRepository.SaveItems(sync.req_catalog, false);
			}

			if (sync.req_to_req_rel != null && sync.req_to_req_rel.Count > 0)
			{
				if (sync.req_to_req_rel.Count == perpage)
				{
					if (objects == "")
						objects += "req_to_req_rel";
					else
						objects += ",req_to_req_rel";
				}
				PrilatixRepository.SaveItems(sync.req_to_req_rel, false);
			}
			if (sync.a_rule != null && sync.a_rule.Count > 0)
			{
				if (sync.a_rule.Count == perpage)
				{
					if (objects == "")
						objects += "a_rule";
					else
						objects += ",a_rule";
				}
				PrilatixRepository.SaveItems(sync.a_rule, false);
			}

			if (sync.u_relation != null && sync.u_relation.Count > 0)
			{
				if (sync.u_relation.Count == perpage)
				{
					if (objects == "")
						objects += "u_relation";
					else
						objects += ",u_relation";
				}
				PrilatixRepository.SaveItems(sync.u_relation, false);
			}

			if (sync.u_cmp != null && sync.u_cmp.Count > 0)
			{
				if (sync.u_cmp.Count == perpage)
				{
					if (objects == "")
						objects += "u_cmp";
					else
						objects += ",u_cmp";
				}
				PrilatixRepository.SaveItems(sync.u_cmp, false);
			}

			if (sync.u_vis_cmp != null && sync.u_vis_cmp.Count > 0)
			{
				if (sync.u_vis_cmp.Count == perpage)
				{
					if (objects == "")
						objects += "u_vis_cmp";
					else
						objects += ",u_vis_cmp";
				}
				PrilatixRepository.SaveItems(sync.u_vis_cmp, false);
			}

			if (sync.wall != null && sync.wall.Count > 0)
			{
				if (sync.wall.Count == perpage)
				{
					if (objects == "")
						objects += "wall";
					else
						objects += ",wall";
				}
				sync.wall = IgnoreModifiedObjects(sync.wall,modifiedWalls);
				PrilatixRepository.SaveItems(sync.wall, false);
			}

			if (sync.wall_u != null && sync.wall_u.Count > 0)
			{
				if (sync.wall_u.Count == perpage)
				{
					if (objects == "")
						objects += "wall_u";
					else
						objects += ",wall_u";
				}
				PrilatixRepository.SaveItems(sync.wall_u, false);
			}

			if (sync.anno != null && sync.anno.Count > 0)
			{
				if (sync.anno.Count == perpage)
				{
					if (objects == "")
						objects += "anno";
					else
						objects += ",anno";
				}
				sync.anno = IgnoreModifiedObjects(sync.anno,modifiedAnnouncements);
				PrilatixRepository.SaveItems(sync.anno, false);
			}

			if (sync.anno_u != null && sync.anno_u.Count > 0)
			{
				if (sync.anno_u.Count == perpage)
				{
					if (objects == "")
						objects += "anno_u";
					else
						objects += ",anno_u";
				}
				PrilatixRepository.SaveItems(sync.anno_u, false);
			}

			if (sync.draft != null && sync.draft.Count > 0)
			{
				if (sync.draft.Count == perpage)
				{
					if (objects == "")
						objects += "draft";
					else
						objects += ",draft";
				}
				PrilatixRepository.SaveItems(sync.draft, false);
			}

			if (sync.cmdb_prop != null && sync.cmdb_prop.Count > 0)
			{
				if (sync.cmdb_prop.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_prop";
					else
						objects += ",cmdb_prop";
				}
				PrilatixRepository.SaveItems(sync.cmdb_prop, false);
			}

			if (sync.cmdb_base_prop != null && sync.cmdb_base_prop.Count > 0)
			{
				if (sync.cmdb_base_prop.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_base_prop";
					else
						objects += ",cmdb_base_prop";
				}
				PrilatixRepository.SaveItems(sync.cmdb_base_prop, false);
			}

			if (sync.cmdb_prop_rel != null && sync.cmdb_prop_rel.Count > 0)
			{
				if (sync.cmdb_prop_rel.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_prop_rel";
					else
						objects += ",cmdb_prop_rel";
				}
				PrilatixRepository.SaveItems(sync.cmdb_prop_rel, false);
			}

			if (sync.ci_prop != null && sync.ci_prop.Count > 0)
			{
				if (sync.ci_prop.Count == perpage)
				{
					if (objects == "")
						objects += "ci_prop";
					else
						objects += ",ci_prop";
				}
				PrilatixRepository.SaveItems(sync.ci_prop, false);
			}

			if (sync.ci_base_prop != null && sync.ci_base_prop.Count > 0)
			{
				if (sync.ci_base_prop.Count == perpage)
				{
					if (objects == "")
						objects += "ci_base_prop";
					else
						objects += ",ci_base_prop";
				}
				PrilatixRepository.SaveItems(sync.ci_base_prop, false);
			}

			if (sync.cmdb_type != null && sync.cmdb_type.Count > 0)
			{
				if (sync.cmdb_type.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_type";
					else
						objects += ",cmdb_type";
				}
				PrilatixRepository.SaveItems(sync.cmdb_type, false);
			}

			if (sync.cmdb_tab != null && sync.cmdb_tab.Count > 0)
			{
				if (sync.cmdb_tab.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_tab";
					else
						objects += ",cmdb_tab";
				}
				PrilatixRepository.SaveItems(sync.cmdb_tab, false);
			}

			if (sync.cmdb_maingroup != null && sync.cmdb_maingroup.Count > 0)
			{
				if (sync.cmdb_maingroup.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_maingroup";
					else
						objects += ",cmdb_maingroup";
				}
				PrilatixRepository.SaveItems(sync.cmdb_maingroup, false);
			}

			if (sync.cmdb_category != null && sync.cmdb_category.Count > 0)
			{
				if (sync.cmdb_category.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_category";
					else
						objects += ",cmdb_category";
				}
				PrilatixRepository.SaveItems(sync.cmdb_category, false);
			}

			if (sync.cmdb_type_props != null && sync.cmdb_type_props.Count > 0)
			{
				if (sync.cmdb_type_props.Count == perpage)
				{
					if (objects == "")
						objects += "cmdb_type_props";
					else
						objects += ",cmdb_type_props";
				}
				PrilatixRepository.SaveItems(sync.cmdb_type_props, false);
			}

			if (sync.war_card != null && sync.war_card.Count > 0)
			{
				if (sync.war_card.Count == perpage)
				{
					if (objects == "")
						objects += "war_card";
					else
						objects += ",war_card";
				}
				PrilatixRepository.SaveItems(sync.war_card, false);
			}

			if (sync.mat_doc != null && sync.mat_doc.Count > 0)
			{
				if (sync.mat_doc.Count == perpage)
				{
					if (objects == "")
						objects += "mat_doc";
					else
						objects += ",mat_doc";
				}
				PrilatixRepository.SaveItems(sync.mat_doc, false);
			}

			if (sync.mat_doc_entry != null && sync.mat_doc_entry.Count > 0)
			{
				if (sync.mat_doc_entry.Count == perpage)
				{
					if (objects == "")
						objects += "mat_doc_entry";
					else
						objects += ",mat_doc_entry";
				}
				PrilatixRepository.SaveItems(sync.mat_doc_entry, false);
			}

			if (sync.approvals != null && sync.approvals.Count > 0)
			{
				if (sync.approvals.Count == perpage)
				{
					if (objects == "")
						objects += "approvals";
					else
						objects += ",approvals";
				}
				PrilatixRepository.SaveItems(sync.approvals, false);
			}

			if (sync.req_to_ci_rel != null && sync.req_to_ci_rel.Count > 0)
			{
				if (sync.req_to_ci_rel.Count == perpage)
				{
					if (objects == "")
						objects += "req_to_ci_rel";
					else
						objects += ",req_to_ci_rel";
				}
				PrilatixRepository.SaveItems(sync.req_to_ci_rel, false);
			}

			if (sync.email != null && sync.email.Count > 0)
			{
				if (sync.email.Count == perpage)
				{
					if (objects == "")
						objects += "email";
					else
						objects += ",email";
				}
				PrilatixRepository.SaveItems(sync.email, false);
			}

			if (sync.offer != null && sync.offer.Count > 0)
			{
				if (sync.offer.Count == perpage)
				{
					if (objects == "")
						objects += "offer";
					else
						objects += ",offer";
				}
				PrilatixRepository.SaveItems(sync.offer, false);
			}

			// Updating simple single values
			if (!string.IsNullOrEmpty(sync.tag))
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalTags, value = sync.tag });
				PrilatixApp.Config.Tags = null;
			}

			if (sync.syncOffset != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalSyncOffset, value = sync.syncOffset?.ToString() });
			}

			if (sync.globalSettings != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalSettings, value = JsonConvert.SerializeObject(sync.globalSettings) });
				PrilatixApp.Config.GlobalSettings = null;
			}
			if (sync.user != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalAppUser, value = JsonConvert.SerializeObject(sync.user) });
				
				// As we have updated the user value, reload user config from updated db values
				PrilatixApp.Config.User = null;
			}
			if (sync.connectors != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalConnectors, value = JsonConvert.SerializeObject(sync.connectors) });
				PrilatixApp.Config.Connectors = null;
			}
			if (sync.adminId != 0)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalAdminId, value = sync.adminId.ToString() });
			}
			if (sync.adminCompanyId != 0)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalAdminCompanyId, value = sync.adminCompanyId.ToString() });
			}
			if (sync.servicereport != null) //Can be null if locked
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalServiceReportTemplates, value = JsonConvert.SerializeObject(sync.servicereport) });
			}

			if (sync.enums != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalEnums, value = JsonConvert.SerializeObject(sync.enums) });
				PrilatixApp.Config.Enums = null;
			}

			if (sync.acl != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalAcl, value = JsonConvert.SerializeObject(sync.acl) });
				PrilatixApp.Config.Acl = null;
			}

			if (sync.enumsDb != null)
			{
				// Some enums may already exist, update instead overwriting
				// For simplicity, update other enums silently and ignore possible errors
				try
				{
					PrilatixRepository.SaveItems(sync.enumsDb, false);
				}
				catch { }
			}

			if (sync.websocketServer != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalWebsocketServer, value = sync.websocketServer });
			}
			if (sync.user_folders != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalUserFolders, value = JsonConvert.SerializeObject(sync.user_folders) });
				PrilatixApp.Config.UserFolders = null;
			}

			if (sync.logo != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalLogo, value = JsonConvert.SerializeObject(sync.logo) });
			}
			if (sync.version != null)
			{
				PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalMdeviceVersion, value = sync.version });
				// Update only first time on client side
				if (string.IsNullOrEmpty(timefrom) || timefrom == "0")
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalFullSyncVersion, value = sync.version });
			}

			if (sync.customFields != null)
			{
				if (sync.customFields.req != null)
				{
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalCustomFieldsReq, value = JsonConvert.SerializeObject(sync.customFields.req) });
					PrilatixApp.Config.CustomFieldsReq = null;
				}

				if (sync.customFields.cus != null)
				{
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalCustomFieldsCus, value = JsonConvert.SerializeObject(sync.customFields.cus) });
					PrilatixApp.Config.CustomFieldsCus = null;
				}

				if (sync.customFields.cnt != null)
				{
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalCustomFieldsCnt, value = JsonConvert.SerializeObject(sync.customFields.cnt) });
					PrilatixApp.Config.CustomFieldsCnt = null;
				}

				if (sync.customFields.ctr != null)
				{
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalCustomFieldsCtr, value = JsonConvert.SerializeObject(sync.customFields.ctr) });
					PrilatixApp.Config.CustomFieldsCtr = null;
				}

				if (sync.customFields.fill != null)
				{
					PrilatixRepository.SaveItem(new DbSetting() { id = (int)DbSetting.Id.GlobalCustomFieldsFill, value = JsonConvert.SerializeObject(sync.customFields.fill) });
					PrilatixApp.Config.CustomFieldsFill = null;
				}
			}



			if (sync.mdeviceColumnsConfig != null)
			{
				foreach (var item in sync.mdeviceColumnsConfig)
				{
					try
					{
						var setting = JsonConvert.DeserializeObject<DbSetting>(item.value);
						if (setting != null)
						{
							PrilatixRepository.SaveItem(setting);
							if (setting.id == (int)DbSetting.Id.CmdbCiFilterType)
							{
								// Quick fix, not able to discover ciTypeFilter[0] and ciTypeFilter[1] with syncing
								// API/web ust be corrected to send keys ci[0] and ci[1] or 0 and 1 for compatible keys with MDevice
								PrilatixRepository.SaveItem(new KeyValueDb() { key = "ciType_" + 0, value = setting.value });
							}
						}
					}
					catch { } //Ignore corrupt
				}
			}

			if (string.IsNullOrEmpty(objects))
				break;

			// Call next page
			pages++;
			lastService = Language.Translate("phase") + ": " + pages + ", " + Language.Translate("req_section_object") + ": " + (pages * perpage);
			handler?.Invoke(objects, lastService);

			if (isAbortRequested)
				return;

			sync = null;
			sync = ApiPortal.Get<ApiPortal.MdeviceSync>($"api/mdevice/pg:{pages}/pp:{perpage}", timefrom, $"objects={objects}&globalSettingsHash={receivedSum}", handler, cancelationToken: cancelationToken, throwHttpError: true);
			}
		}

		private static void SyncRights<T>(List<Rigths> visible, string res, bool delete) where T: class, IDatabaseObject, new()
		{
			if (isAbortRequested)
			{
				if (PrilatixRepository.DbStatic.IsInTransaction)
					PrilatixRepository.DbStatic.Rollback();
				return;
			}
			if (delete)
			{
				// Delete restricted objects from db
				if (visible != null && visible.Count > 0)
				{
					RefreshDeleted = true;
					// Use Ids to build IN (x,y...) query for deleted object
					var query = "DELETE FROM " + typeof(T).Name + "  WHERE id IN (" + String.Join(",", visible.Select(arg => arg.id).Distinct()) + ")";
					PrilatixRepository.DbStatic.Execute(query);
				}
			}
			else
			{
				if (visible == null)
					return;

				//Update all existing object rigths
				var ids = visible.Select(arg => arg.id).ToList();
				if (visible.Count > 0)
				{
					// Use Ids to build IN (x,y...) query for deleted object
					PrilatixRepository.DeleteRestricted<T>(ids);
					// Local db must be a same or less than the visible list, but does not contain rows visible is missing, this state may happen if multiple items was removed from sqlite at once
					// Only visible count can be compared, because delete query can be limited to deleted records only
					// local rows visible rows = deleted + missing local visible
					CheckAvalaible<T>(res, ids);
				}

				//Rigths update for existing
				foreach (var item in visible)
				{
					PrilatixRepository.Execute("UPDATE " + typeof(T).Name + " SET rights=" + item.rights + " WHERE id=" + item.id);
				}
			}
		}

		private static void CheckAvalaible<T>(string res, List<int> visible) where T : class, IDatabaseObject, new()
		{
			var locals = PrilatixRepository.GetRowIds<T>();
			// Include missing local objects
			locals = visible.Except(locals).ToList();

			// Build ID IN (id,id,id) query, split if query if over 1600 characters
			var queryStr = "";
			foreach (var item in locals)
			{
				queryStr += string.IsNullOrEmpty(queryStr) ? item.ToString() : "," + item;
				// Check first length as adding new entry, then send before adding new
				if (queryStr.Length > 1600)
				{
					ResolverMissing<T>(res, queryStr);
					queryStr = "";
				}
			}

			//Do not forget last before leaving?
			if (!string.IsNullOrEmpty(queryStr))
			{
				ResolverMissing<T>(res, queryStr);
				queryStr = "";
			}
		}

		private static void ResolverMissing<T>(string res, string queryStr) where T: IDatabaseObject, new()
		{
			if (queryStr.Contains(","))
				PrilatixRepository.SaveItems(ApiPortal.GetList<T>(res + "/" + queryStr, "", "", null, null, true), false);
			else
				PrilatixRepository.SaveItem(ApiPortal.Get<T>(res + "/" + queryStr, "", "", null, true), false);
		}

		public static string SyncInfo;
		public static string SyncError;
		public enum Events { Started, Completed, Failed, Canceled, CheckCompleted };
#endif
	}
}
