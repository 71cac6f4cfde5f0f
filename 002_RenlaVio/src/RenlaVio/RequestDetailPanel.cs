/*
 * Shows one service request in a detail panel. The Object getter builds a new request from a
 * draft, from defaults or from the local repository, and records its req_status in lastState. That
 * value then drives read-only checks, which status and solver cells stay editable, and whether the
 * accept and deny buttons appear. SubLayouts picks the tabs from the new-or-saved state, ACL read
 * rights and global settings. The toolbars, notification toggles and actions menu all act on
 * Object. Post sends the request and keeps the response, which PostSuccess needs for the server id
 * before SyncObject reloads the server copy and its discussions.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Prilatix.Request;
using Panel = Eto.Forms.Panel;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
	public class RequestDetailPanel : MainDetailPanel<Request>
	{
		/// <summary>
		/// The double-underscore fields hold the rounded wrapper panels that the notification
		/// properties return. The matching single-underscore ImageViews are the clickable images
		/// inside them, and SetButtonImage changes those.
		/// </summary>
		private Eto.Forms.Panel __allNotification;

		private Eto.Forms.Panel __cusNotification;

		private Eto.Forms.Panel __recipients;

		private Eto.Forms.Panel __smsNotification;

		private CellSubLayout _advanced;

		private Eto.Forms.ImageView _allNotification;

		private CellSubLayout _attachments;

		private Eto.Forms.ImageView _cusNotification;

		private CellSubLayout _discussion;

		/// <summary>
		/// Loaded lazily by Discussions for Id_obj, and replaced after a save from a discussion
		/// dialog or after SyncObject.
		/// </summary>
		private List<Prilatix.Discussion> _discussions;

		/// <summary>
		/// Filled from the local store by InitFills. While it is null, the Fills getter hands out a
		/// new empty list and keeps it.
		/// </summary>
		private List<BaseFill> _fills;

		private ListSubLayout<BaseFill> _fillsTab;

		private CellSubLayout _general;

		private HistoryLayout _history;
        private Command _changeSolver;
        private Command _changeStatus;
        private Command _changeTags;

        private ReqObjectLayout _objects;

		private Eto.Forms.ImageView _recipients;

		private Eto.Forms.ImageView _reqActions;

		private List<RequestToRequestRelations> _reqToReqRelations;

		private ListSubLayout<RequestToRequestRelations> _reqToReqRelationsTab;

		private string ref_type = "";

		private Eto.Forms.ImageView _smsNotification;

		private List<Prilatix.Task> _tasks;

		private ListSubLayout<Prilatix.Task> _tasksTab;

		/// <summary>
		/// Request type used for a new request. The constructors overwrite the "H" default with
		/// their argument (often ""), so the Object getter falls back to "H" when the field is
		/// empty. CheckRights also passes it to Request.CanCreate.
		/// </summary>
		private string type = "H";

		private List<WorkOrder> _workOrders;

		private ListSubLayout<WorkOrder> _workOrderTab;
		/// <summary>
		/// Company for a new request. When it is 0 and the local store holds exactly one company,
		/// the Object getter fills in that company's id.
		/// </summary>
		private int assign_company;
		private int assign_rc;
		/// <summary>
		/// Only the catalog constructor sets this. It is copied into a new request and makes
		/// CheckRights ask CanCreate for "catalog" rather than for the type.
		/// </summary>
		private int catalog_id;
		/// <summary>
		/// Id returned by ShowNotification for the "readonly" banner. An empty value means no
		/// banner is shown, so CheckReadOnly adds it at most once and removes it when the request
		/// becomes editable.
		/// </summary>
		private string readOnlyID = "";
		/// <summary>
		/// Set by Post. PostSuccess and PostSuccessCompletion read its Data as the server id, so
		/// they depend on Post having run first.
		/// </summary>
		private ApiPortal.ApiResponse<int> response;
		private string solverGroupID = "";
		private bool SolverGroupModeNotified = false;

		/// <summary>
		/// req_status as it was when Object was first loaded or last synced, not the value being
		/// edited. Editing the status cell does not change it, and neither does setting req_status
		/// to 80 in the completion command.
		/// </summary>
		public int lastState = 0;

		public override Acl.Modules AclModule
		{
			get
			{
				return Acl.Modules.request_record;
			}
		}

		/// <summary>
		/// Loads the discussions for Id_obj from DiscussionManager on first read, then keeps
		/// returning that cached list until it is replaced.
		/// </summary>
		public List<Prilatix.Discussion> Discussions
		{
			get
			{
				if (this._discussions == null)
				{
					this._discussions = DiscussionManager.Get(this.Id_obj);
				}
				return this._discussions;
			}
			set
			{
				this._discussions = value;
			}
		}

		public List<BaseFill> Fills
		{
			get
			{
				if (this._fills == null)
				{
					this._fills = new List<BaseFill>();
				}
				return this._fills;
			}
			set
			{
				this._fills = value;
			}
		}
		/// <summary>
		/// A negative Id_obj means the request is new. It is then built either from the stored
		/// draft (when draft_id is set) or from defaults, and Id_obj is set to the placeholder id.
		/// Once that placeholder is positive, a later read after Object has been set to null takes
		/// the repository branch and looks the request up by that id instead of building another
		/// one.
		/// </summary>
		public override Request Object
		{
			get
			{
				if (this._object == null)
				{
					if (Id_obj < 0)
					{
						if (this.draft_id != 0)
						{
							// A draft is reopened as New, so saving it posts it as a new request
							// rather than as an update.
							this._object = Draft.GetDraft<Request>(this.draft_id);
							this._object.draft_id = this.draft_id;
							this._object.mobile_sync = Enums.ObjectStatus.New;
							if (this._object.Properties == null)
							{
								this._object.Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsReq);
							}
							// The placeholder id is the highest local row id plus 123456. It is
							// replaced with the server id in PostSuccess. Two new requests created
							// while that id is unchanged would get the same id.
							this._object.id = PrilatixRepository.MaxId<Request>() + 123456;
						}
						else
						{
							// With no company given and exactly one company stored locally, that
							// company is used. An exception while reading it is ignored and leaves
							// the field at 0.
							if(assign_company==0 && PrilatixRepository.Count<Company>() ==1)
                            {
								try
								{
									this.assign_company = PrilatixRepository.GetItems<Company>().First().id;
								}
								catch
                                {

                                }
                            }
							// The defaults are req_status 10 and the current user as solver only
							// when that user is a solver (otherwise 0). The branch, company and
							// catalog come from the constructor arguments.
							this._object = new Request()
							{
								id = PrilatixRepository.MaxId<Request>() + 123456,
								mobile_sync = Enums.ObjectStatus.New,
								id_solver = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
								req_status = 10,
								type = string.IsNullOrEmpty(this.type) ? "H" : this.type,
								Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsReq),
								id_rc = this.assign_rc,
								id_company = this.assign_company,
								catalog_id = this.catalog_id
							};
							// "" clears both customer-visibility flags, and "hidden" and
							// "internal" both set both flags to 1. Any other value leaves the
							// flags as the Request initializer left them.
							switch (PrilatixApp.Config.GlobalSettings.request.implicit_visibility)
							{
							case "":
								this._object.hidden_for_customer = 0;
								this._object.not_for_customer = 0;
								break;
							case "hidden":
								this._object.hidden_for_customer = 1;
								this._object.not_for_customer = 1;
								break;
							case "internal":
								this._object.hidden_for_customer = 1;
								this._object.not_for_customer = 1;
								break;
							}
							// The entered-by user is recorded only when that setting exists and
							// its status is above 0.
							if (PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null && PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status > 0)
							{
								this._object.user_entered_by = new int?(PrilatixApp.Config.User.id);
							}
							// The applicant is stored as a JSON string describing the current
							// user, and only when the applicant setting exists with a status above
							// 0.
							if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status > 0)
							{
								User user = PrilatixApp.Config.User;
								Applicant applicant = new Request.Applicant()
								{
									id = user.id.ToString(),
									name = user.name,
									email = ((user != null) ? user.email : ""),
									is_operator = (user != null && user.Is_operator),
									is_solver = (user != null && user.Is_solver)
								};
								this._object.applicant = JsonConvert.SerializeObject(applicant);
							}
						}
						// Catalog data is applied to drafts and to fresh requests alike, after all
						// defaults are in place.
						this._object.FillDataFromCatalog();
						// The shared custom-field list is cleared once this request has taken its
						// copy.
						PrilatixApp.Config.CustomFieldsReq = null;
						base.Id_obj = this._object.id;
					}
					else
					{
						this._object = PrilatixRepository.GetItem<Request>(base.Id_obj);
					}
					// lastState is only refreshed here, when the object is loaded, and in
					// SyncObject.
					if (this._object != null)
					{
						this.lastState = this._object.req_status;
					}
				}
				return this._object;
			}
			set
			{
				this._object = value;
			}
		}

		public bool ReadOnly { get; private set; } = false;

		public List<RequestToRequestRelations> ReqToReqRelations
		{
			get
			{
				if (this._reqToReqRelations == null)
				{
					this._reqToReqRelations = new List<RequestToRequestRelations>();
				}
				return this._reqToReqRelations;
			}
			set
			{
				this._reqToReqRelations = value;
			}
		}

		public List<Prilatix.Task> Tasks
		{
			get
			{
				if (this._tasks == null)
				{
					this._tasks = new List<Prilatix.Task>();
				}
				return this._tasks;
			}
			set
			{
				this._tasks = value;
			}
		}

		public List<WorkOrder> WorkOrders
		{
			get
			{
				if (this._workOrders == null)
				{
					this._workOrders = new List<WorkOrder>();
				}
				return this._workOrders;
			}
			set
			{
				this._workOrders = value;
			}
		}

		/// <summary>
		/// Adds the picked file to Object.files as an Attachment holding only its local path, then
		/// redraws. Nothing is uploaded at this point.
		/// </summary>
		protected override Action<string> AddFileAction
		{
			get
			{
				return delegate (string path)
				{
					this.Object.files.Add(new Attachment
					{
						filename = path
					});
					this.RefreshContent();
				};
			}
		}

		/// <summary>
		/// General and Advanced are always present, so a new request shows only those two. The
		/// remaining tabs are appended in this order, and only for saved requests whose ACL read
		/// rights and feature switches allow them.
		/// </summary>
		protected override List<DetailSubLayout> SubLayouts
		{
			get
			{
				if (this._subLayouts == null)
				{
					var lst = new List<DetailSubLayout>()
					{
						this.General,
						this.Advanced
					};
			
					this._subLayouts = lst;
					// Application.Invoke runs this block on the UI thread, because the tab
					// properties it reads build controls. Since Eto's Invoke waits for the block,
					// the list is complete when it is returned.
					Eto.Forms.Application.Instance.Invoke(delegate
					{
						if (this.Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_discussion, Acl.Action.Read, false))
						{
							this._subLayouts.Add(this.Discussion);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New)
						{
							this._subLayouts.Add(this.Attachments);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled)
						{
							this._subLayouts.Add(this.FillsTab);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.task, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.task.enabled)
						{
							this._subLayouts.Add(this.TasksTab);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.workorder.enabled)
						{
							this._subLayouts.Add(this.WorkOrderTab);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.requestRealationToRequests)
						{
							this._subLayouts.Add(this.ReqToReqRelationsTab);
						}
						if (this.Object.mobile_sync != Enums.ObjectStatus.New)
						{
							this._subLayouts.Add(this.History);
						}
					});
                }
				
				return this._subLayouts;
			}
		}
 
		protected override int TableId
		{
			get
			{
				return 7;
			}
		}

		/// <summary>
		/// Left-side tab whose cells are driven by RequestAdvancedManager. ChangeTags and
		/// SetReadOnly reach those cells through CellManager.
		/// </summary>
		private CellSubLayout Advanced
		{
			get
			{
				if (this._advanced == null)
				{
					this._advanced = new CellSubLayout(Language.Translate("req_request_advanced"))
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					CellSubLayout cellSubLayout = this._advanced;
					cellSubLayout.CellManager = new RequestAdvancedManager(this, cellSubLayout.Layout as Eto.Forms.StackLayout);
				}
				return this._advanced;
			}
		}

		/// <summary>
		/// Each click cycles notify_block through 0, 1 and 2 and wraps back to 0. Because this
		/// button's ID is "all", SetButtonImage also copies the value to the customer and SMS
		/// flags. For example, a click at 2 gives 3, which wraps to 0, so both other flags become 0
		/// and their buttons are enabled again.
		/// </summary>
		private Eto.Forms.Panel AllNotification
		{
			get
			{
				if (this._allNotification == null)
				{
					this._allNotification = RequestDetailPanel.GenerateNotificationButton(Language.Translate("cdesk_all_notifications"));
					// The ID has to be set before the first SetButtonImage call below. Without it,
					// the initial state would not be pushed to the customer and SMS buttons.
					this._allNotification.ID = "all";
					this._allNotification.MouseUp += delegate (object sender, MouseEventArgs e)
					{
						this.Object.notify_block++;
						if (this.Object.notify_block > 2)
						{
							this.Object.notify_block = 0;
						}
						this.SetButtonImage(this._allNotification, this.Object.notify_block, 1);
					};
					// With ID "all", this first call reads SmsNotification and CusNotification, so
					// it also builds those two buttons.
					this.SetButtonImage(this._allNotification, this.Object.notify_block, 1);
					RequestDetailPanel requestDetailPanel = this;
					Eto.Forms.Panel panel = new Eto.Forms.Panel();
					panel.Content = this._allNotification;
					panel.BackgroundColor = ColorHelper.CdeskDark;
					panel.Tag = 6;
					panel.Style = "rounded";
					requestDetailPanel.__allNotification = panel;
				}
				return this.__allNotification;
			}
		}

		private CellSubLayout Attachments
		{
			get
			{
				if (this._attachments == null)
				{
					this._attachments = new CellSubLayout(Language.Translate("cdesk_req_all_attachments"))
					{
						TabPosition = DetailSubLayout.TabMode.Right
					};
					CellSubLayout cellSubLayout = this._attachments;
					cellSubLayout.CellManager = new RequestAttachmentsManager(this, cellSubLayout.Layout as Eto.Forms.StackLayout);
				}
				return this._attachments;
			}
		}

		/// <summary>
		/// Cycles notify_customer_block through 0, 1 and 2 using icon key 2. Its ID is not "all",
		/// so it affects only itself.
		/// </summary>
		private Eto.Forms.Panel CusNotification
		{
			get
			{
				if (this._cusNotification == null)
				{
					this._cusNotification = RequestDetailPanel.GenerateNotificationButton(Language.Translate("cdesk_customer_notifications"));
					this._cusNotification.MouseUp += delegate (object sender, MouseEventArgs e)
					{
						this.Object.notify_customer_block++;
						if (this.Object.notify_customer_block > 2)
						{
							this.Object.notify_customer_block = 0;
						}
						this.SetButtonImage(this._cusNotification, this.Object.notify_customer_block, 2);
					};
					this.SetButtonImage(this._cusNotification, this.Object.notify_customer_block, 2);
					RequestDetailPanel requestDetailPanel = this;
					Eto.Forms.Panel panel = new Eto.Forms.Panel();
					panel.Content = this._cusNotification;
					panel.BackgroundColor = ColorHelper.CdeskDark;
					panel.Tag = 6;
					panel.Style = "rounded";
					requestDetailPanel.__cusNotification = panel;
				}
				return this.__cusNotification;
			}
		}

		private CellSubLayout Discussion
		{
			get
			{
				if (this._discussion == null)
				{
					this._discussion = new CellSubLayout(Language.Translate("req_discussion_section"))
					{
						TabPosition = DetailSubLayout.TabMode.Right
					};
					CellSubLayout cellSubLayout = this._discussion;
					cellSubLayout.CellManager = new RequestDiscussionManager(this, cellSubLayout.Layout as Eto.Forms.StackLayout);
				}
				return this._discussion;
			}
		}

		/// <summary>
		/// Left-side list of the request's fulfillments. Opening a new or existing fill, or the
		/// internal add button, shows a modal, and closing that modal reloads every built list
		/// through RefreshLists.
		/// </summary>
		private ListSubLayout<BaseFill> FillsTab
		{
			get
			{
				if (this._fillsTab == null)
				{
					// An id of -1 means a new general fill linked to this request and its company.
					// Other ids are looked up in Fills: internal rows open InternalFillDetailPanel
					// with their fill_id, and the rest open FillDetailPanel with the row's own
					// assign, request and company ids.
					Action<string> onTap = delegate (string obj) {
						int id = Convert.ToInt32(obj);
						if (id == -1)
						{
							FormObjectModal<Fill> formObjectModal = new FormObjectModal<Fill>(new FillDetailPanel(id, 3, this.Id_obj, this.Object.id_company));
							formObjectModal.Closed += delegate (object s, EventArgs e)
							{
								this.RefreshLists();
							};
							formObjectModal.Show();
							return;
						}
						var fff = this.Fills.Where(arg => arg.id == id).First();
						if (fff != null)
						{
							if (fff._internal)
							{
								FormObjectModal<InteralFill> formObjectModal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(id, fff.fill_id));
								formObjectModal.Closed += delegate (object s, EventArgs e)
								{
									this.RefreshLists();
								};
								formObjectModal.Show();
								return;
							}
							FormObjectModal<Fill> formObjectModal2 = new FormObjectModal<Fill>(new FillDetailPanel(id, fff.assign_id, fff.request_id, fff.company_id));
							formObjectModal2.Closed += delegate (object s, EventArgs e)
							{
								this.RefreshLists();
							};
							formObjectModal2.Show();
						}
					};
					var cellStyle = CellStyle.Fill;

					// Opens the context menu for the fill at the tapped index. Its callback swaps
					// the tab's list for the Fills property and redraws it.
					Action<int> all_tap = delegate (int index) {
						try
						{
							FillContextMenu.Show(this.Fills[index], delegate {
								this.Fills = null;
								_fillsTab.List = this.Fills;
								this._fillsTab.Refresh();
							}, this);
						}
						catch (Exception e)
						{

						}
					};
					this._fillsTab = new ListSubLayout<BaseFill>(this.Fills, Language.Translate("req_fulfillments_section"), onTap, all_tap, cellStyle)
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					// The standard add button needs create rights on general fills. The orange
					// alternate button needs create rights on internal fills and opens an
					// InternalFillDetailPanel for this request.
					if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create, false))
					{
						this._fillsTab.AddButtonSupported = true;
					}
					if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false))
					{
						ListSubLayout<BaseFill> listSubLayouts = this._fillsTab;
						Eto.Forms.Button button = new Eto.Forms.Button((object sender, EventArgs e) => {
							FormObjectModal<InteralFill> formObjectModal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(3, this.Id_obj, this.Object.id_company));
							formObjectModal.Closed += delegate (object s, EventArgs e2)
							{
								this.RefreshLists();
							};
							formObjectModal.Show();
						})
						{
							Text = "+ " + Language.Translate("req_fulfillments_internalListControladd_lbl")
						};
						button.BackgroundColor = ColorHelper.CdeskInternalFillOrange;
						button.TextColor = ColorHelper.White;
						button.ImagePosition = ButtonImagePosition.Right;
						button.Style = "orange";
						listSubLayouts.AltButton = button;
					}
				}
				return this._fillsTab;
			}
		}

		/// <summary>
		/// Left-side tab whose cells are driven by RequestBasicManager. SetReadOnly, ChangeSolver,
		/// ChangeStatus and the actions menu cast CellManager to that type to reach the solver and
		/// status cells.
		/// </summary>
		private CellSubLayout General
		{
			get
			{
				if (this._general == null)
				{
					this._general = new CellSubLayout(Language.Translate("req_request_general"))
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					CellSubLayout cellSubLayout = this._general;
					cellSubLayout.CellManager = new RequestBasicManager(this, cellSubLayout.Layout as Eto.Forms.StackLayout);
				}
				return this._general;
			}
		}
		/// <summary>
		/// The history endpoint is built from Id_obj when the tab is first created. SubLayouts adds
		/// this tab only for saved requests, so the id is the stored one.
		/// </summary>
		private HistoryLayout History
		{
			get
			{
				if (this._history == null)
				{
					this._history = new HistoryLayout(Language.Translate("req_history_section"), "api/request/" + Id_obj.ToString())
					{
						TabPosition = DetailSubLayout.TabMode.Right
					};
				}
				return this._history;
			}
		}
		/// <summary>
		/// Menu command that brings the General tab forward through the resize pair. It waits 500
		/// ms on a pool thread, then opens the solver token dropdown on the UI thread, because
		/// ShowDropDown touches a control. The menu label is the cell title with any "•" removed.
		/// </summary>
		private Command ChangeSolver
        {
            get
            {
                if (this._changeSolver == null)
                {
					Command command = new Command((object s, EventArgs e) => {
						this.DetailLayout.BeforeResize();
						this.DetailLayout.AfterResize(this.General, delegate {
							Task.Factory.StartNew(delegate () {
								System.Threading.Thread.Sleep(500);
								Eto.Forms.Application.Instance.Invoke(((this.General.CellManager as RequestBasicManager).Solver.View as CellTokenBase).ValueView.ShowDropDown);
							});
						});
					})
					{
						MenuText = (this.General.CellManager as RequestBasicManager).Solver.Title.Replace("•",""),
						Shortcut = Keys.None
					};
					this._changeSolver = command;
                }
                return this._changeSolver;
            }
        }
        /// <summary>
        /// Works like ChangeSolver but opens the status token dropdown on the General tab.
        /// </summary>
        private Command ChangeStatus
        {
			get {
				if (this._changeStatus == null)
				{
					Command command = new Command((object s, EventArgs e) => {
						this.DetailLayout.BeforeResize();
						this.DetailLayout.AfterResize(this.General, delegate {
							Task.Factory.StartNew(delegate () {
								System.Threading.Thread.Sleep(500);
								Eto.Forms.Application.Instance.Invoke(((this.General.CellManager as RequestBasicManager).Status.View as CellTokenBase).ValueView.ShowDropDown);
							});
						});
					})
					{
						MenuText = (this.General.CellManager as RequestBasicManager).Status.Title.Replace("•", ""),
						Shortcut = Keys.None
					};
					this._changeStatus = command;
				}
				return this._changeStatus;
			}
		}
        /// <summary>
        /// Works like ChangeSolver but switches to the Advanced tab and opens the tags dropdown
        /// there.
        /// </summary>
        private Command ChangeTags
        {
			get
			{
				if (this._changeTags == null)
				{
					Command command = new Command((object s, EventArgs e) => {
						this.DetailLayout.BeforeResize();
						this.DetailLayout.AfterResize(this.Advanced, delegate {
							Task.Factory.StartNew(delegate () {
								System.Threading.Thread.Sleep(500);
								Eto.Forms.Application.Instance.Invoke(((this.Advanced.CellManager as RequestAdvancedManager).Tags.View as CellTokenBase).ValueView.ShowDropDown);
							});
						});
					})
					{
						MenuText = (this.Advanced.CellManager as RequestAdvancedManager).Tags.Title.Replace("•", ""),
						Shortcut = Keys.None
					};
					this._changeTags = command;
				}
				return this._changeTags;
			}
		}

		private ReqObjectLayout Objects
		{
			get
			{
				if (this._objects == null)
				{
					this._objects = new ReqObjectLayout(Language.Translate("req_section_object"), this.Object)
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
				}
				return this._objects;
			}
		}

		/// <summary>
		/// Clicking opens the e-mail notification dialog only when online. It posts to the
		/// request's notify endpoint, using 0 in place of the id while the request is new. When
		/// offline, it shows an information message instead.
		/// </summary>
		private Eto.Forms.Panel Recipients
		{
			get
			{
				if (this._recipients == null)
				{
					this._recipients = new Eto.Forms.ImageView()
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.notification.recipients.png"),
						Size = new Eto.Drawing.Size(35, 35)
					};
					this._recipients.MouseUp += delegate (object sender, MouseEventArgs e)
					{
						if (InternetAccess.HasInternetAccess)
						{
                            new DialogEmailNotification(Object, "api/request/" + ((Object.mobile_sync == Enums.ObjectStatus.New) ? 0 : Id_obj).ToString() + "/notify").ShowModal();
						}
						else
						{
							MessageBox.Show(Language.Translate("cdesk_notification_offline_msg"), Eto.Forms.MessageBoxType.Information);
						}
						this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
					};
					this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
					RequestDetailPanel requestDetailPanel = this;
					Eto.Forms.Panel panel = new Eto.Forms.Panel();
					panel.Content = this._recipients;
					panel.BackgroundColor = ColorHelper.CdeskDark;
					panel.Tag = 6;
					panel.Style = "rounded";
					requestDetailPanel.__recipients = panel;
				}
				return this.__recipients;
			}
		}

		/// <summary>
		/// Bars icon in the top toolbar. Each MouseDown rebuilds and shows the actions menu, so the
		/// menu reflects the current state and rights.
		/// </summary>
		private Eto.Forms.ImageView ReqActions
		{
			get
			{
				if (this._reqActions == null)
				{
					this._reqActions = new Eto.Forms.ImageView
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.bars.png")
					};
					this._reqActions.MouseDown += _reqActions_MouseDown;
				}
				return this._reqActions;
			}
		}

		/// <summary>
		/// Left-side list of related requests. Tapping a row opens that request in its own
		/// RequestDetailPanel modal, and closing the modal reloads the built lists. Index taps do
		/// nothing here.
		/// </summary>
		private ListSubLayout<RequestToRequestRelations> ReqToReqRelationsTab
		{
			get
			{
				if (this._reqToReqRelationsTab == null)
				{
					Action<string> onTap = delegate (string obj)
					{
						FormObjectModal<Request> formObjectModal = new FormObjectModal<Request>(new RequestDetailPanel(Convert.ToInt32(obj), "", "", 0, 0));
						formObjectModal.Closed += delegate (object s, EventArgs e)
						{
							this.RefreshLists();
						};
						formObjectModal.Show();
					};

					Action<int> all_tap = delegate (int index) {
					};


					var cellStyle = CellStyle.Default;

					this._reqToReqRelationsTab = new ListSubLayout<RequestToRequestRelations>(this.ReqToReqRelations, Language.Translate("request_to_request_relations"), onTap, all_tap, cellStyle)
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					if (Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Create, false))
					{
						this._reqToReqRelationsTab.AddButtonSupported = false;
					}
				}
				return this._reqToReqRelationsTab;
			}
		}

		/// <summary>
		/// Cycles notify_sms_block through 0, 1 and 2 using icon key 3. While the "all" toggle is
		/// at 1 or 2, this button is disabled.
		/// </summary>
		private Eto.Forms.Panel SmsNotification
		{
			get
			{
				if (this._smsNotification == null)
				{
					this._smsNotification = RequestDetailPanel.GenerateNotificationButton(Language.Translate("cdesk_sms_notification"));
					this._smsNotification.MouseUp += delegate (object sender, MouseEventArgs e)
					{
						this.Object.notify_sms_block++;
						if (this.Object.notify_sms_block > 2)
						{
							this.Object.notify_sms_block = 0;
						}
						this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
					};
					this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
					RequestDetailPanel requestDetailPanel = this;
					Eto.Forms.Panel panel = new Eto.Forms.Panel();
					panel.Content = this._smsNotification;
					panel.BackgroundColor = ColorHelper.CdeskDark;
					panel.Tag = 6;
					panel.Style = "rounded";
					requestDetailPanel.__smsNotification = panel;
				}
				return this.__smsNotification;
			}
		}

		/// <summary>
		/// Left-side list of tasks linked to this request. A tapped id opens TaskDetailPanel with a
		/// request link, and an index tap opens TaskContextMenu for that row.
		/// </summary>
		private ListSubLayout<Prilatix.Task> TasksTab
		{
			get
			{
				if (this._tasksTab == null)
				{
					Action<string> onTap = delegate (string obj)
					{
						FormObjectModal<Prilatix.Task> formObjectModal = new FormObjectModal<Prilatix.Task>(new TaskDetailPanel(Convert.ToInt32(obj), TaskDetailPanel.TaskLink.Request, this.Id_obj));
						formObjectModal.Closed += delegate (object s, EventArgs e)
						{
							this.RefreshLists();
						};
						formObjectModal.Show();
					};

					Action<int> all_tap = delegate (int index) {
						try
						{
							TaskContextMenu.Show(this.Tasks[index], delegate {
								this.Tasks = null;
								_tasksTab.List = this.Tasks;
								this._tasksTab.Refresh();
							}, this);
						}
						catch (Exception e)
						{

						}
					};

					var cellStyle = CellStyle.Task;

					this._tasksTab = new ListSubLayout<Prilatix.Task>(this.Tasks, Language.Translate("cdesk_task_lbl"), onTap, all_tap, cellStyle)
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					if (Acl.Access(Acl.Modules.task_record, Acl.Action.Create, false))
					{
						this._tasksTab.AddButtonSupported = true;
					}
				}
				return this._tasksTab;
			}
		}

		/// <summary>
		/// Left-side list of work orders for this request. A tapped id opens WorkOrderDetailPanel
		/// for this request, and an index tap opens WorkOrderContextMenu for that row.
		/// </summary>
		private ListSubLayout<WorkOrder> WorkOrderTab
		{
			get
			{
				if (this._workOrderTab == null)
				{
					Action<string> onTap = delegate (string obj)
					{
						FormObjectModal<WorkOrder> formObjectModal = new FormObjectModal<WorkOrder>(new WorkOrderDetailPanel(Convert.ToInt32(obj), this.Id_obj));
						formObjectModal.Closed += delegate (object s, EventArgs e)
						{
							this.RefreshLists();
						};
						formObjectModal.Show();
					};

					Action<int> all_tap = delegate (int index) {
						try
						{
							WorkOrderContextMenu.Show(this.WorkOrders[index], delegate {
								this.WorkOrders = null;
								_workOrderTab.List = this.WorkOrders;
								this._workOrderTab.Refresh();
							}, this);
						}
						catch (Exception e)
						{

						}
					};

					var cellStyle = CellStyle.WorkOrder;

					this._workOrderTab = new ListSubLayout<WorkOrder>(this.WorkOrders, Language.Translate("cdesk_work_orders_lbl"), onTap, all_tap, cellStyle)
					{
						TabPosition = DetailSubLayout.TabMode.Left
					};
					if (Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create, false))
					{
						this._workOrderTab.AddButtonSupported = true;
					}
				}
				return this._workOrderTab;
			}
		}

		/// <summary>
		/// Used with a section panel. A negative id creates a new request, and a non-zero draft_id
		/// reopens that draft. Every field the Object getter reads is assigned before InitView.
		/// </summary>
		public RequestDetailPanel(SectionPanel<Request> sectionPanel, int id, string type = "", string ref_type = "", int assign_company = 0, int assign_rc = 0, int draft_id = 0) : base(sectionPanel)
		{
			base.Id_obj = id;
			this.type = type;
			this.ref_type = ref_type;
			this.assign_rc = assign_rc;
			this.assign_company = assign_company;
			this.draft_id = draft_id;
			this.InitView();
		}

		/// <summary>
		/// Used without a section panel, for example when a related request is opened from
		/// ReqToReqRelationsTab.
		/// </summary>
		public RequestDetailPanel(int id, string type = "", string ref_type = "", int assign_company = 0, int assign_rc = 0)
		{
			base.Id_obj = id;
			this.type = type;
			this.ref_type = ref_type;
			this.assign_rc = assign_rc;
			this.assign_company = assign_company;
			this.InitView();
		}
		/// <summary>
		/// Creates a request from a catalog entry. type stays at its "H" initializer, and the
		/// catalog id decides what CheckRights asks CanCreate for.
		/// </summary>
		public RequestDetailPanel(int id, int catalog_id, int assign_company)
		{
			base.Id_obj = id;
			this.catalog_id = catalog_id;
			this.assign_company = assign_company;
			this.InitView();
		}

		/// <summary>
		/// Returns a transparent 35×35 rounded image view. Its image and tooltip are set afterwards
		/// by SetButtonImage, and the title argument is not applied to it.
		/// </summary>
		public static Eto.Forms.ImageView GenerateNotificationButton(string title)
		{
			Eto.Forms.ImageView panel = new Eto.Forms.ImageView
			{
				Height = 35,
				Width = 35,
				BackgroundColor = Colors.Transparent
			};
			panel.Style = "rounded";
			return panel;
		}

		/// <summary>
		/// A new request is never read-only, and a locked one always is, without the banner.
		/// Otherwise it is read-only when lastState is 80 or higher or is 12. It is also read-only
		/// when groups are off and the solver is a group user, or when groups are on and no solver
		/// is set, in either case only while editing before assignment is disabled. For example,
		/// with groups on, editing before assignment off and id_solver 0, the banner appears once
		/// and true is returned.
		/// </summary>
		public override bool CheckReadOnly()
		{
			Func<bool> func = delegate
			{
				if (Object.mobile_sync == Enums.ObjectStatus.New)
				{
					return false;
				}
				if (this.IsLocked)
				{
					return true;
				}
				bool flag = false;
				if (this.lastState >= 80 || this.lastState == 12)
				{
					flag = true;
				}
				if (!PrilatixApp.Config.GlobalSettings.request.use_solver_group && !PrilatixApp.Config.GlobalSettings.request.edit_before_assignment)
				{
					User item2 = PrilatixRepository.GetItem<User>(this.Object.id_solver);
					if (item2 != null && item2.is_group)
					{
						flag = true;
					}
				}
				if(PrilatixApp.Config.GlobalSettings.request.use_solver_group && !PrilatixApp.Config.GlobalSettings.request.edit_before_assignment)
                {
					if(Object.id_solver <= 0)
                    {
						flag = true;
					}
						
				}
				if (flag)
				{
					if (string.IsNullOrEmpty(readOnlyID))
					{
						Eto.Forms.Application.Instance.Invoke((Action)delegate
						{
							readOnlyID = this.ShowNotification(Language.Translate("readonly"), 0, Eto.Drawing.Brushes.Gray.Color.ToArgb(), "");
						});
					}
					return true;
				}
				if (!string.IsNullOrEmpty(readOnlyID))
				{
					this.RemoveNotification(readOnlyID);
					readOnlyID = "";
				}
				return false;
			};
			this.ReadOnly = func();
			return this.ReadOnly;
		}
		/// <summary>
		/// If the ACL denies opening, a saved request shows a warning, runs CloseAction and returns
		/// false. A new request is refused only when CanCreate also refuses for "catalog" or the
		/// type, and CanCreate's callback shows the warning. Every other path returns true.
		/// </summary>
		public override bool CheckRights()
		{
			if (Acl.ObjectOpenDenied(this.AclModule, this.Object.rights, this.Object.mobile_sync))
			{
				if (Object.mobile_sync != Enums.ObjectStatus.New)
				{
					Eto.Forms.Application.Instance.Invoke(new Action(delegate ()
					{
						MessageBox.Show(Prilatix.Language.Translate("cdesk_default_perm_denied"), Eto.Forms.MessageBoxType.Warning);
					}));
					if (CloseAction != null)
					{
						CloseAction();
					}
					return false;
				}
				if (Object.mobile_sync == Enums.ObjectStatus.New && !Request.CanCreate(Object.catalog_id > 0 ? "catalog" : type, delegate                        
                {
						Eto.Forms.Application.Instance.Invoke(new Action(delegate ()
						{
							MessageBox.Show(Prilatix.Language.Translate("cdesk_default_perm_denied"), Eto.Forms.MessageBoxType.Warning);
						}));
					}))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Rebuilds the bottom toolbar from scratch. A saved request first gets a web-link icon
		/// whose menu opens the request in a web modal or copies its link. The four notification
		/// controls follow, then an expanding spacer. Accept and deny buttons appear only while
		/// lastState is 80, and EditInfo always comes last.
		/// </summary>
		public override void InitBottomBar()
		{
			base.InitBottomBar();
			this.DetailLayout.SupportsBottomToolbar = true;
			this.DetailLayout.ToolbarBottom.Items.Clear();
			if (this.Object.mobile_sync != Enums.ObjectStatus.New)
			{
				Eto.Forms.ImageView wrapControl = new Eto.Forms.ImageView()
				{
					ToolTip = Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/cdesk/request/" + base.Id_obj.ToString() + "?direct_link=true",
					Image = Bitmap.FromResource("RenlaVio.Resources.controls.web.png"),
					Width = 35,
					Height = 35
				};
                wrapControl.MouseUp += (object s, MouseEventArgs e) => {
                    ContextMenu contextMenu = new ContextMenu();
					Command openCmd = new Command(async (object sender2, EventArgs e2) => 
					{
						await this.navigationService.NavigateToWebModal(new SectionWeb(MenuManager.Section.Request, base.Id_obj.ToString())
						{
							title = this.InitTitle()
						}, this.InitTitle());
					})
					{
						MenuText = Prilatix.Language.Translate("cdesk_default_open")
					};
					Command copyCmd = new Command((object sender2, EventArgs e2) => {
						Clipboard.Instance.Clear();
						Clipboard.Instance.Text = Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "#!/cdesk/request/" + base.Id_obj.ToString() + "?direct_link=true";
					})
					{
						MenuText = Prilatix.Language.Translate("cdesk_default_copy")
					};

					contextMenu.Items.Add(openCmd);
                    contextMenu.Items.Add(copyCmd);
                    contextMenu.Show();
				};
				this.DetailLayout.ToolbarBottom.Items.Add(wrapControl);
			}
			this.DetailLayout.ToolbarBottom.Items.Add(this.AllNotification);
			this.DetailLayout.ToolbarBottom.Items.Add(this.CusNotification);
			this.DetailLayout.ToolbarBottom.Items.Add(this.SmsNotification);
			this.DetailLayout.ToolbarBottom.Items.Add(this.Recipients);
			this.DetailLayout.ToolbarBottom.Items.Add(new Eto.Forms.StackLayoutItem { Expand = true });
			// Each button shows the completion dialog modally and calls SyncObject only after the
			// dialog closes, so the panel picks up the server's new status.
			if (this.lastState == 80)
			{
				DetailLayout.ToolbarBottom.Items.Add(new Eto.Forms.Button((object sender, EventArgs e) => {
					new ReqCompletionDialog(this, Request.RequestCompletion.CompletionAction.Accept).ShowModal();
					this.SyncObject();
				})
				{
					Text = Language.Translate("req_status_accept"),
					BackgroundColor = Colors.Green,
					TextColor = ColorHelper.White,
					Height = 35,
					Style = "orange"
				});
				DetailLayout.ToolbarBottom.Items.Add(new Eto.Forms.Button((object sender, EventArgs e) => {
					new ReqCompletionDialog(this, Request.RequestCompletion.CompletionAction.Deny).ShowModal();
					this.SyncObject();
				})
				{
					Text = Language.Translate("req_status_deny"),
					BackgroundColor = Colors.Red,
					TextColor = ColorHelper.White,
					Height = 35,
					Style = "orange"
				});
			}
			this.DetailLayout.ToolbarBottom.Items.Add(this.EditInfo);
		}

		/// <summary>
		/// A new request gets the "new" label. A saved one gets its Header followed by req_title.
		/// The title label and the section page are updated on the UI thread, and the same string
		/// is returned, or an empty string when Object or DetailLayout is missing.
		/// </summary>
		public override string InitTitle()
		{
			if (this.Object == null || this.DetailLayout == null)
			{
				return "";
			}

			string title = "";
			if (this.Object.mobile_sync == Enums.ObjectStatus.New)
			{
				title = Language.Translate("req_request_newTitle_lbl");
			}
			else
			{
				title =  this.Object.Header + ": " + Object.req_title;
			}

			Eto.Forms.Application.Instance.Invoke(new System.Action(() => {
				this.DetailLayout.DetailTitle.Text = title;
				sectionPanel?.SetDesktopPageValues(title);
			}));

			return title;
		}

		/// <summary>
		/// Saves locally first. A new request is then posted to api/request, and an existing one to
		/// api/request/{id}. The response is kept in the field for PostSuccess, and only its
		/// message is returned.
		/// </summary>
		public override ValroRo.InovaMsg Post()
		{
			this.response = null;
			Object.Save();
			if (this.Object.mobile_sync == Enums.ObjectStatus.New)
			{
				this.response = ApiPortal.PostObject<int>("api/request", this.Object, null, null);
			}
			else
			{
				response = ApiPortal.PostObject<int>("api/request/" + this.Object.id.ToString(), this.Object, null, null);
			}

			return this.response.Msg;
		}

		/// <summary>
		/// Resets the file cells on the UI thread. It then replaces the placeholder id with the
		/// server id from Post's response on a pool thread, stores the request as Unmodified, and
		/// runs SyncObject and InitTitle in that order so the title shows the synced header.
		/// </summary>
		public override void PostSuccess()
		{
            try
            {
                Eto.Forms.Application.Instance.Invoke(new System.Action(() => {
                    this.General.CellManager.ResetFiles();
                    this.Attachments.CellManager.ResetFiles();
                }));
                Task.Factory.StartNew(new Action(delegate ()
                {
                    this.Id_obj = this.response.Data;
                    this.Object.id = this.response.Data;
                    Object.mobile_sync = Enums.ObjectStatus.Unmodified;
                    PrilatixRepository.SaveItem<Request>(this.Object, false, true);
                    this.SyncObject();
                    this.InitTitle();
                }));
            }
			catch (Exception e)
			{
				PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, e, "", false);
			}
		}

		/// <summary>
		/// Does the same work as PostSuccess after showing a progress bar, but leaves the file
		/// cells alone.
		/// </summary>
		public void PostSuccessCompletion()
		{
			try
			{
				this.ShowProgressBar("");
				Task.Factory.StartNew(new Action(delegate ()
				{
					this.Id_obj = this.response.Data;
					this.Object.id = this.response.Data;
					// Marked Unmodified before the save, as in PostSuccess, so the stored copy is
					// not posted again as new when the following sync cannot run.
					Object.mobile_sync = Enums.ObjectStatus.Unmodified;
					PrilatixRepository.SaveItem<Request>(this.Object, false, true);
					this.SyncObject();
					this.InitTitle();
				}));
			}
			catch (Exception e)
			{
				PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, e, "", false);
			}
		}

		/// <summary>
		/// On a pool thread, reloads from the local store only those list tabs whose backing field
		/// is already built, so no tab is created here. Each one then gets its new list and a
		/// Refresh.
		/// </summary>
		public override void RefreshLists()
		{
			Task.Factory.StartNew(new Action(delegate ()
			{
				if (this._workOrderTab != null)
				{
					this.InitWorkOrders();
					this.WorkOrderTab.List = this.WorkOrders;
					this.WorkOrderTab.Refresh();
				}
				if (this._fillsTab != null)
				{
					this.InitFills();
					this.FillsTab.List = this.Fills;
					this.FillsTab.Refresh();
				}
				if (this._tasksTab != null)
				{
					this.InitTasks();
					this.TasksTab.List = this.Tasks;
					this.TasksTab.Refresh();
				}
				if (this._reqToReqRelationsTab != null)
				{
					this.InitReqToReqRelations();
					this.ReqToReqRelationsTab.List = this.ReqToReqRelations;
					this.ReqToReqRelationsTab.Refresh();
				}
			}));
		}

		public void ReloadBranches()
		{
			RequestBasicManager requestBasicManager = this.Advanced.CellManager as RequestBasicManager;
			if (requestBasicManager != null)
			{
				requestBasicManager.ReloadBranches();
			}
		}

		public void ReloadPlaces()
		{
			RequestBasicManager requestBasicManager = this.Advanced.CellManager as RequestBasicManager;
			if (requestBasicManager != null)
			{
				requestBasicManager.ReloadPlaces();
			}
		}

		/// <summary>
		/// Enables or disables every cell on General and Advanced. A cell is enabled only when
		/// value is false and its catalog rule does not disable it. Two General cells are
		/// exceptions when the request is not locked. The status cell stays enabled while lastState
		/// is 90 or 81. The solver cell stays enabled when solver groups are used, lastState is not
		/// 12, and the request has a solver_group_id above 0 or its solver is a group user.
		/// </summary>
		public override void SetReadOnly(bool value)
		{
			if (this.General.CellManager.Cells != null)
			{
				foreach (KeyValuePair<FormCell.Section, List<FormCell>> keyValuePair in this.General.CellManager.Cells)
				{
					foreach (FormCell formCell in keyValuePair.Value)
					{
						if (formCell.key == "req_status" && !this.IsLocked)
						{
							if (this.lastState == 90 || this.lastState == 81)
							{
								formCell.ViewEnabled = true;
								continue;
							}
						}
						if(formCell.key == "id_solver" && PrilatixApp.Config.GlobalSettings.request.use_solver_group && !this.IsLocked && this.lastState != 12)
                        {
							User sol = PrilatixRepository.GetItem<User>(Object.id_solver);
							if (Object.solver_group_id>0 || (sol != null && sol.is_group) )
							{
								formCell.ViewEnabled = true;
								continue;
							}
						}
						formCell.ViewEnabled = (!this.IsDisabledByCatalog(formCell) && !value);
					}
				}
			}
			if (this.Advanced.CellManager.Cells != null)
			{
				foreach (KeyValuePair<FormCell.Section, List<FormCell>> keyValuePair2 in this.Advanced.CellManager.Cells)
				{
					foreach (FormCell formCell2 in keyValuePair2.Value)
					{
						formCell2.ViewEnabled = (!this.IsDisabledByCatalog(formCell2) && !value);
					}
				}
			}
		}

		/// <summary>
		/// Fetches the server copy through PostManager with lock=true. A null result leaves Object
		/// untouched.
		/// </summary>
		public override void SyncObject()
		{
			Request request = this.PostManager.SyncObject<Request>(this.Object, "api/request/mdevice/", "lock=true", new System.Action(() => {
					this.RefreshContent();
				}), tokenSource);
			if (request == null)
			{
				return;
			}
			// The old UPDATED_AT and sync status are captured before Object is replaced, so
			// AfterSync can compare the previous state with the new one.
			DateTime updatedAt = this.Object.UPDATED_AT;
			Enums.ObjectStatus mobile_sync = this.Object.mobile_sync;
			this.lastState = request.req_status;
            this.Object = request;

            // When online, the discussions are fetched, stored locally, then read back through
            // DiscussionManager. A null fetch keeps the current list.
            if (InternetAccess.HasInternetAccess)
            {
                var discussions = ApiPortal.Get<List<Prilatix.Discussion>>("api/request/discussion/mdevice/" + base.Id_obj.ToString() + "?fieldset=request", "", "", null, true, tokenSource);
                if (discussions != null)
                {
                    PrilatixRepository.SaveItems<Prilatix.Discussion>(discussions, false);
                    this.Discussions = DiscussionManager.Get(Id_obj);
                }
            }
            
            this.AfterSync(updatedAt, mobile_sync);
		}

		/// <summary>
		/// Releases the managers of the tabs built so far. A tab that was never built leaves its
		/// field null.
		/// </summary>
		protected override void DisposeManagers()
		{
			this.DisposeManager(this._general);
			this.DisposeManager(this._advanced);
			this.DisposeManager(this._discussion);
			this.DisposeManager(this._attachments);
			this.DisposeManager(this._fillsTab);
			this.DisposeManager(this._tasksTab);
			this.DisposeManager(this._workOrderTab);
			this.DisposeManager(this._objects);
			this.DisposeManager(this._history);
		}

		/// <summary>
		/// Rebuilds the top toolbars. Save is inserted at index 0, and for saved requests and
		/// non-customers the spacer and actions icon are inserted at 0 after it, so the order
		/// becomes actions, spacer, save. An easyclick user gets the actions icon only when also an
		/// operator, solver or admin. Close is appended last.
		/// </summary>
		protected override void InitControls()
		{
			this.DetailLayout.ToolbarLayout.Items.Clear();
			this.DetailLayout.Toolbar2.Items.Clear();
			this.DetailLayout.ToolbarLayout.Items.Insert(0, new Eto.Forms.StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, new Action(() =>
			{
				this.SaveObject();
			}))));
			if (Object.mobile_sync != Enums.ObjectStatus.New && !PrilatixApp.Config.User.Is_customer)
			{
				if (!PrilatixApp.Config.User.Is_easyclick || PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver || PrilatixApp.Config.User.Is_admin)
				{
                    this.DetailLayout.ToolbarLayout.Items.Insert(0, new Eto.Forms.StackLayoutItem(new Panel { Width = 5 }));
                    this.DetailLayout.ToolbarLayout.Items.Insert(0, new Eto.Forms.StackLayoutItem(this.ReqActions));
				}
			}
			this.DetailLayout.ToolbarLayout.Items.Add(new Eto.Forms.StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Colors.Gray, OnBackPressed)));
			// The expanding spacer pushes the discussion buttons that follow to the right edge of
			// the second toolbar.
			this.DetailLayout.Toolbar2.Items.Add(new Eto.Forms.StackLayoutItem { Control = new Panel { Width = 5 }, Expand = true });
			// The customer-discussion button is added only while both customer flags are 0. The
			// click handler checks the flags again, because they can change after the toolbar is
			// built.
			if (Object.hidden_for_customer == 0 && Object.not_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false) && Object.mobile_sync != Enums.ObjectStatus.New)
            {
				
				this.DetailLayout.Toolbar2.Items.Add(new Eto.Forms.StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_discussion_add"), "RenlaVio.Resources.fa.small.edit.png", ColorHelper.DiscussionGreen, new Action(() => {
					if (Object.hidden_for_customer == 1 && Object.not_for_customer == 1)
					{
						MessageBox.Show(Language.Translate("cdesk_default_perm_denied") + " (" + Language.Translate("cdesk_main_add_req_i").ToLower() +")", Eto.Forms.MessageBoxType.Information);
						return;
					}
					var sheetm = new DialogDiscussionCustomer(Object);
					sheetm.SavePressed += (s, e2) =>
					{
						// The list is reloaded on a pool thread and the tab is redrawn on the UI
						// thread.
						Task.Factory.StartNew(() => {
							Discussions = DiscussionManager.Get(Id_obj);
							Eto.Forms.Application.Instance.Invoke(Discussion.Refresh);
						});
					};
					sheetm.Show();
				}))));
			}
			if (Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false) && Object.mobile_sync != Enums.ObjectStatus.New)
			{
				this.DetailLayout.Toolbar2.Items.Add(new Eto.Forms.StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_discussion_note_add"), "RenlaVio.Resources.fa.small.edit.png", ColorHelper.DiscussionBlue, new Action(() => {
					var sheetn = new DialogDiscussionNote(Object);
					sheetn.SavePressed += (s, e2) =>
					{
						Task.Factory.StartNew(() => {
							Discussions = DiscussionManager.Get(Id_obj);
							Eto.Forms.Application.Instance.Invoke(Discussion.Refresh);
						});
					};
					sheetn.Show();
				}))));
			}
		}

		/// <summary>
		/// Rebuilds the menu on every press. The first entry is a disabled label, and the title is
		/// cut to its first 19 characters plus ".." when longer than 20. For example, a
		/// 25-character title becomes 21 characters. Which other entries appear depends on whether
		/// the request is new, the ACL create rights, CanComplete and CanAccept, and whether the
		/// solver, status and tags cells are enabled.
		/// </summary>
		private void _reqActions_MouseDown(object sender, MouseEventArgs e)
		{
			var contextMenu = new ContextMenu();

			string title = "";
			if (Object.mobile_sync == Enums.ObjectStatus.New)
			{
				title = Language.Translate("req_request_newTitle_lbl");
			}
			else
			{
				title = this.Object.Header + ": " + Object.req_title;
			}
			if(title.Length > 20)
            {
				title = title.Substring(0, 19) + "..";
			}
			Command title_lbl = new Command((object sender2, EventArgs e2) => {
			}){
				MenuText = Object.Header + ": " + title,
				Enabled = false
			};
			
			contextMenu.Items.Add(title_lbl);
            if (Object.mobile_sync != Enums.ObjectStatus.New)
            {
                // Replaces Object with the server copy on a pool thread, then redraws the panel.
                Command refresh_cmd = new Command(async (object sender2, EventArgs e2) => {
                    await Task.Run(() => {
                        Object = ApiPortal.Get<Request>("api/request/mdevice/" + Object.id.ToString(), "", "", null, false, null);
                    });
                    RefreshContent();
                })
                {
                    MenuText = Prilatix.Language.Translate("cdesk_browser_refresh")
                };
                contextMenu.Items.Add(refresh_cmd);
            }
            // Unlike the toolbar button, this entry checks only hidden_for_customer, not
            // not_for_customer.
            if (Object.hidden_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false))
			{
				Command discussion_customer = new Command((object sender2, EventArgs e2) => {
					var sheetm = new DialogDiscussionCustomer(Object);
					sheetm.SavePressed += (s, e3) =>
					{
						this.RefreshContent();
					};
					sheetm.Show();
				})
				{
					MenuText = Language.Translate("req_more_addDiscussion")
				};
				contextMenu.Items.Add(discussion_customer);
			}
			if (Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false))
			{
				Command discussion_note = new Command((object sender2, EventArgs e2) => {
					var sheetn = new DialogDiscussionNote(Object);
					sheetn.SavePressed += (s, e3) =>
					{
						this.RefreshContent();
					};
					sheetn.Show();

				})
				{
					MenuText = Language.Translate("req_more_addNote")
				};
				contextMenu.Items.Add(discussion_note);
			}
			if (Object.CanComplete)
			{
				// After confirmation, it shows a progress dialog and sets req_status to 80 on a
				// pool thread, then posts the request. It then re-reads the request from the
				// server and, if that succeeds, stores it locally. Back on the UI thread, it
				// closes the progress dialog and shows the error text if any, otherwise the
				// success message. lastState is not changed here.
				Command colmplete_cmd = new Command((object sender2, EventArgs e2) => {
					DialogOkCancel dialogOkCancel = new DialogOkCancel(Language.Translate("cdesk_req_setToCompletedMsg"), Object.Header + ": " + Object.req_title, "OK", "cancel")
					{
						PositiveAction = new Action(() => {
							DialogProgressBar progressBar = new DialogProgressBar(Language.Translate("cdesk_sebding_request_lbl"));
							progressBar.ShowModalAsync();
							Task.Factory.StartNew(new Action(() => {
								this.Object.req_status = 80;
								var response = ApiPortal.PostObject<int>("api/request/" + this.Object.id.ToString(), this.Object, null, null);
								Request object_response = ApiPortal.Get<Request>("api/request/mdevice/" + Object.id.ToString(), "", "", null, false, null);
								if (object_response != null)
								{
									this.Object = object_response;
									PrilatixRepository.SaveItem<Request>(Object, false, true);
								}
								Eto.Forms.Application.Instance.Invoke(new Action(() => {
									progressBar.Close();
									ValroRo.InovaMsg msg = response.Msg;
									if (msg != null)
									{
										string err = msg.GetErr();
										string msg_txt = msg.GetMsg();
										if (!string.IsNullOrEmpty(err))
										{
											MessageBox.Show(err);
											return;
										}
										MessageBox.Show(msg_txt, Language.Translate("cdesk_request_completed"));
									}
								}));
							}));
						})
					};
					dialogOkCancel.ShowModal();
				})
				{
					MenuText = Language.Translate("cdesk_req_completion"),
				};
				contextMenu.Items.Add(colmplete_cmd);
			}
			if (Object.CanAccept)
            {
				// Closing the accept or deny dialog sets Object to null, so the next read reloads
				// the request from the repository by Id_obj.
				Command accept_cmd = new Command((object sender2, EventArgs e2) => {
					ReqCompletionDialog completionPopup = new ReqCompletionDialog(Object, Request.RequestCompletion.CompletionAction.Accept);
					completionPopup.Closed += (s, e3) => {
						Object = null;
					};
					completionPopup.ShowModal();
				})
				{
					MenuText = Language.Translate("req_status_accept")
				};
				contextMenu.Items.Add(accept_cmd);
				
				Command deny_cmd = new Command((object sender2, EventArgs e2) => {
					ReqCompletionDialog completionPopup = new ReqCompletionDialog(Object, Request.RequestCompletion.CompletionAction.Deny);
					completionPopup.Closed += (s, e3) => {
						Object = null;
					};
					completionPopup.ShowModal();
				})
				{
					MenuText = Language.Translate("req_status_deny")
				};
				contextMenu.Items.Add(deny_cmd);
			}

            
            // The change commands are offered only while their cells are enabled, so the menu
            // never opens a dropdown the form would refuse.
            RequestBasicManager r = (this.General.CellManager as RequestBasicManager);
            if (r != null && r.Solver.IsEnabled)
            {
                contextMenu.Items.Add(this.ChangeSolver);
            }

			RequestBasicManager r2 = (this.General.CellManager as RequestBasicManager);
			if (r2 != null && r2.Status.IsEnabled)
			{
				contextMenu.Items.Add(this.ChangeStatus);
			}
			RequestAdvancedManager r3 = (this.Advanced.CellManager as RequestAdvancedManager);
			if (r3 != null && r3.Tags.IsEnabled)
			{
				contextMenu.Items.Add(this.ChangeTags);
			}

			contextMenu.Show(this.ReqActions);
		}

		private void InitFills()
		{
			this._fills = BaseFill.GetRequestFillsWithChilds(this.Object.id, 0);
		}

		/// <summary>
		/// Selects relations where this request is on either side and returns Id_obj as
		/// source_req_id on every row. A row is kept only when deleted_at, req_deleted_at and
		/// relation_from_request_deleted_at all equal 0001-01-01 00:00:00, the DateTime.MinValue
		/// value.
		/// </summary>
		private void InitReqToReqRelations()
		{
			this._reqToReqRelations = PrilatixRepository.Query<RequestToRequestRelations>("SELECT RequestToRequestRelations.*, ? as source_req_id FROM RequestToRequestRelations  WHERE (RequestToRequestRelations.request_id = ? OR RequestToRequestRelations.related_request_id = ?) AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00')  AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00')", new object[] { this.Id_obj, this.Id_obj, this.Id_obj });
		}

		/// <summary>
		/// The LEFT JOIN keeps tasks that have no company, with a null company_name.
		/// </summary>
		private void InitTasks()
		{
			this._tasks = PrilatixRepository.Query<Prilatix.Task>("SELECT Task.*, Company.name as company_name FROM Task LEFT JOIN Company ON Task.company_id = Company.id WHERE Task.request_id = ?", new object[] { this.Id_obj });
		}

		/// <summary>
		/// MainWorkOrderManager.joinUserAndCompany has to bring in the Company table, because the
		/// select reads Company.name from it.
		/// </summary>
		private void InitWorkOrders()
		{
			this._workOrders = PrilatixRepository.Query<WorkOrder>("SELECT WorkOrder.*, Company.name as company_name FROM WorkOrder " + MainWorkOrderManager.joinUserAndCompany + " WHERE WorkOrder.request_id = ?", new object[] { this.Id_obj });
		}

		/// <summary>
		/// Returns false when the cell has no key, the request has no catalog data, the request is
		/// locked, or the catalog has no entry for that key. Otherwise a new request reads the
		/// entry's insert value and a saved one reads its update value. A value of 3 disables the
		/// cell for everyone, and 2 disables it for users who are neither operator nor admin. For
		/// example, update 2 leaves an operator's cell enabled.
		/// </summary>
		private bool IsDisabledByCatalog(FormCell item)
		{
			if (string.IsNullOrEmpty(item.key))
			{
				return false;
			}
			if (this.Object.CatalogData == null)
			{
				return false;
			}
			if (this.IsLocked)
			{
				return false;
			}
			JToken token = this.Object.CatalogData.GetValue(item.key);
			if (token == null)
			{
				return false;
			}
			RequestCatalog.BaseParams catalogParams = JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(token.ToString());
			bool privileged = PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_admin;
			if (this.Object.mobile_sync == Enums.ObjectStatus.New)
			{
				return (!privileged && catalogParams.insert == 2) || catalogParams.insert == 3;
			}
			return (!privileged && catalogParams.update == 2) || catalogParams.update == 3;
		}

		/// <summary>
		/// Sets the icon and tooltip for a toggle state. State 0 uses "ico_not{key}.png", while
		/// states 1 and 2 both use "ico_not{key}1.png" with different tooltips. For example, key 1
		/// with state 2 loads "ico_not11.png". Values outside 0 to 2 change nothing.
		/// </summary>
		private void SetButtonImage(Eto.Forms.ImageView button, int data, int key)
		{
			switch (data)
			{
			case 0:
				button.Image = Bitmap.FromResource("RenlaVio.Resources.notification.ico_not" + key.ToString() + ".png");
				button.ToolTip = Language.Translate("cdesk_allowed");
				// For the "all" button, the SMS and customer buttons are enabled only at state 0.
				// Their flags are set to the same state, and their images are redrawn by recursive
				// calls that stop there because their IDs are not "all". Reading SmsNotification
				// and CusNotification first ensures both ImageViews exist before they are passed
				// in.
				if (button.ID == "all")
				{
					this.SmsNotification.Enabled = true;
					this.CusNotification.Enabled = true;
					// The background colour is changed only when GetPlatform is 0.
					if ((int)PrilatixApplication.PrilatixInstance.GetPlatform == 0)
					{
						this.SmsNotification.BackgroundColor = ColorHelper.CdeskDark;
						this.CusNotification.BackgroundColor = ColorHelper.CdeskDark;
					}
					this.Object.notify_sms_block = 0;
					this.Object.notify_customer_block = 0;
					this.SetButtonImage(this._cusNotification, this.Object.notify_customer_block, 2);
					this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
				}
				break;
			case 1:
				button.Image = Bitmap.FromResource("RenlaVio.Resources.notification.ico_not" + key.ToString() + "1.png");
				button.ToolTip = Language.Translate("cdesk_blocked");
				// Same cascade as state 0, but the other two buttons are disabled and their flags
				// set to 1.
				if (button.ID == "all")
				{
					this.SmsNotification.Enabled = false;
					this.CusNotification.Enabled = false;
					if ((int)PrilatixApplication.PrilatixInstance.GetPlatform == 0)
					{
						this.SmsNotification.BackgroundColor = Colors.Gray;
						this.CusNotification.BackgroundColor = Colors.Gray;
					}
					this.Object.notify_sms_block = 1;
					this.Object.notify_customer_block = 1;
					this.SetButtonImage(this._cusNotification, this.Object.notify_customer_block, 2);
					this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
				}
				break;
			case 2:
				button.Image = Bitmap.FromResource("RenlaVio.Resources.notification.ico_not" + key.ToString() + "1.png");
				button.ToolTip = Language.Translate("cdesk_perm_blocked");
				// Same cascade as state 1, with the other two flags set to 2.
				if (button.ID == "all")
				{
					this.SmsNotification.Enabled = false;
					this.CusNotification.Enabled = false;
					if ((int)PrilatixApplication.PrilatixInstance.GetPlatform == 0)
					{
						this.SmsNotification.BackgroundColor = Colors.Gray;
						this.CusNotification.BackgroundColor = Colors.Gray;
					}
					this.Object.notify_sms_block = 2;
					this.Object.notify_customer_block = 2;
					this.SetButtonImage(this._cusNotification, this.Object.notify_customer_block, 2);
					this.SetButtonImage(this._smsNotification, this.Object.notify_sms_block, 3);
				}
				break;
			}
		}
	}
}
