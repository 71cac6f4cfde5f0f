/*
 * Shows and edits one configuration item in a detail panel with a single General tab, whose
 * CmdbCiManager builds the fields. The item is loaded lazily from the local repository, or created
 * with a temporary id when the id is negative. Saving is split in two steps. Post stores the item
 * locally and sends it to a category-specific API path. PostSuccess then adopts the server's id
 * and resynchronises, reading the result that Post left in the response field. RefreshContent
 * refreshes off the UI thread and, on its first run, starts a server sync followed by a rights
 * check.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using static Prilatix.ApiPortal;
using ValroRo;
using System.Runtime;
using Newtonsoft.Json;

namespace RenlaVio
{
    public class CmdbCiDetailPanel : MainDetailPanel<CmdbCi>
    {
        public override Acl.Modules AclModule => Acl.Modules.cmdb_ci_record;

        /// <summary>
        /// Id_obj must be set before the first read, because it decides between creating a new item
        /// and loading a stored one.
        /// </summary>
        public override CmdbCi Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id means a new item; it gets a local id of the highest stored id
                    // plus 123456 and New status until the server assigns one.
                    if (Id_obj < 0)
                    {
                        _object = new CmdbCi
                                  {
                                      id = PrilatixRepository.MaxId<CmdbCi>() + 123456,
                                      mobile_sync = Enums.ObjectStatus.New
                                  };
                        // Id_obj is overwritten with the local id, so later code refers to the
                        // item by the same id as the object.
                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<CmdbCi>(Id_obj);
                    }
                }

                return _object;
            }
            set => _object = value;
        }
        
        /// <summary>
        /// Created once and holds only the General tab, which DisposeManagers also disposes.
        /// </summary>
        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    _subLayouts = new List<DetailSubLayout> { General };
                }

                return _subLayouts;
            }
        }

        protected override int TableId => 6;

        CellSubLayout _general;
        CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general             = new(Language.Translate("req_request_general"));
                    // The manager receives the tab's own StackLayout, so it builds its cells
                    // straight into the content that CellSubLayout shows. The cast matches the
                    // StackLayout that CellSubLayout's Layout returns.
                    _general.CellManager = new CmdbCiManager(this, ((StackLayout)_general.Layout));
                }

                return _general;
            }
        }

        /// <summary>
        /// Id_obj is assigned before InitView and GeneratePropertiesMenu because both can read
        /// Object, whose lazy getter depends on it.
        /// </summary>
        public CmdbCiDetailPanel(int id)
        {
            this.Id_obj = id;
            InitView();
            GeneratePropertiesMenu();
        }
        
        /// <summary>
        /// Follows the same order as the other constructor, and also passes the owning section
        /// panel to the base.
        /// </summary>
        public CmdbCiDetailPanel(SectionPanel<CmdbCi> sectionPanel, int id) : base(sectionPanel)
        {
            this.Id_obj = id;
            InitView();
            GeneratePropertiesMenu();
        }

        /// <summary>
        /// Editing is allowed only with internet access. RefreshContent also makes the panel
        /// read-only while the object is not synced.
        /// </summary>
        public override bool CheckReadOnly()
        {
            if (!InternetAccess.HasInternetAccess)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty title while the object or the layout is missing. New items get the
        /// translated new-item label and others their name. The text is pushed to the panel header
        /// and the section panel on the UI thread.
        /// </summary>
        public override string InitTitle()
        {
            if (Object == null || DetailLayout == null)
            {
                return "";
            }
            string title = "";
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                title = Language.Translate("cmdb_ci_new");
            }
            else
            {
                title = Object.name;
            }

            Application.Instance.Invoke(() =>
                                        {
                                            DetailLayout.DetailTitle.Text = title;
                                            if (sectionPanel != null)
                                            {
                                                sectionPanel.SetDesktopPageValues(title);
                                            }
                                        });
            return title;
        }

        /// <summary>
        /// Holds the result of the last Post so PostSuccess can read the server's id. PostSuccess
        /// depends on a successful Post having run first.
        /// </summary>
        ApiResponse<CmdbCi> response;

        public override InovaMsg Post()
        {
            // Cleared first, so a Post that returns before sending leaves no earlier response
            // behind.
            response = null;

            // The object is saved locally before the category check, so the local copy keeps the
            // edits even when the post is refused.
            Object.Save();

            var category = Object.CmdbCategory;
            // Without a category there is no API path. An error with code -1 and a translated
            // message is returned, and nothing is sent.
            if (category == null)
            {
                return new InovaMsg
                       {
                           error = new List<InovaMsg.Data>
                                   {
                                       new InovaMsg.Data
                                       {
                                           code    = -1,
                                           message = Language.Translate("cmdb_wrong_category")
                                       }
                                   }
                       };
            }

            // Dates go through PostDateTimeConvertor, and null members are written out as JSON
            // nulls, so cleared fields are sent as well.
            var settings = new JsonSerializerSettings
                           {
                               Converters           = new List<JsonConverter> { new PostDateTimeConvertor() },
                               NullValueHandling    = NullValueHandling.Include,
                           };
            
            // New items are posted to the category's collection path. Existing items go to the
            // same path followed by their id; for example, id 42 appends /42.
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                response = ApiPortal.PostObject("api/cmdb/ci" + category.GetApiCode(), Object, settings);
            }
            else
            {
                response = ApiPortal.PostObject("api/cmdb/ci" + category.GetApiCode() + "/" + Object.id, Object, settings);
            }

            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                // The server's id replaces the temporary local id in both places. Setting the
                // status to Unmodified sends the next Post down the update path. Errors in this
                // step are logged, not thrown.
                Id_obj               = response.Data.id;
                Object.id            = response.Data.id;
                Object.mobile_sync   = Enums.ObjectStatus.Unmodified;
                Object.PostSave();

                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod()!.Name, e);
            }
        }

        /// <summary>
        /// BeforeResize is skipped on the first run, which instead calls AfterResize once in the
        /// first-run branch.
        /// </summary>
        public override void RefreshContent()
        {
            if (!first)
            {
                Application.Instance.Invoke(BeforeResize);
            }

            // Refresh runs on a background task, and UI changes are sent back through
            // Application.Invoke.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
                                  {
                                      var ignore = false;
                                      Refresh();
                                      
                                      // On the first run, unless cancelled, first is cleared
                                      // before SyncObject starts. Any RefreshContent call that
                                      // SyncObject makes therefore takes the normal path instead
                                      // of starting another sync. The ignore flag keeps
                                      // AfterResize from being called a second time below.
                                      if (first)
                                      {
                                          if (tokenSource.IsCancellationRequested)
                                          {
                                              return;
                                          }
                                          
                                          first  = false;
                                          ignore = true;

                                          // The sync and the rights check run on a separate task,
                                          // so the first refresh does not wait for the server. A
                                          // cancellation between the two skips CheckRights.
                                          System.Threading.Tasks.Task.Factory.StartNew(() =>
                                                                {
                                                                    SyncObject();
                                                                    if (tokenSource.IsCancellationRequested)
                                                                    {
                                                                        return;
                                                                    }
                                                                    CheckRights();
                                                                });
                                          Application.Instance.Invoke(AfterResize);
                                      }

                                      Application.Instance.Invoke(() =>
                                         {
                                             if (tokenSource.IsCancellationRequested)
                                             {
                                                 return;
                                             }

                                             // The panel is read-only while the object has not
                                             // synced with the server, or while CheckReadOnly
                                             // reports no internet access.
                                             SetReadOnly(!ObjectSynced || CheckReadOnly());
                                         
                                             if (!ignore)
                                             {
                                                 AfterResize();
                                             }
                                         });

                                  });
            
            
        }

        public override void RefreshLists()
        {
        }
        
        /// <summary>
        /// Asks PostManager to sync the item against the mdevice endpoint, passing RefreshContent
        /// as the callback and the panel's cancellation token. A null result leaves the current
        /// object unchanged. Otherwise the object is replaced, the view is refreshed and the
        /// original values are recorded from the new object.
        /// </summary>
        public override void SyncObject()
        {
            var updatedObject = PostManager.SyncObject(Object, "api/cmdb/mdevice/ci/", "", () =>
                                                                                        {
                                                                                            RefreshContent();
                                                                                        }, tokenSource);
            if (updatedObject == null)
            {
                return;
            }

            Object             = updatedObject;
            RefreshContent();
            SetOriginalValues();
        }

        protected override void DisposeManagers()
        {
            DisposeManager(_general);
        }

        /// <summary>
        /// Toolbar items are inserted at index 0, so the item inserted last ends up first.
        /// Inserting Save, then Print, then Add gives Add, Print, Save, and Close is appended after
        /// them. Save does nothing while offline.
        /// </summary>
        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0,
                                                    DetailLayout.GenerateMenuItem(Language.Translate("save"),
                                                                                  "RenlaVio.Resources.fa.small.save.png",
                                                                                  ColorHelper.CdeskOrange,
                                                                                  () =>
                                                                                  {
                                                                                      if (InternetAccess.HasInternetAccess)
                                                                                      {
                                                                                          SaveObject();
                                                                                      }
                                                                                  })
                   );
            // Print needs a stored item with a category and internet access, because it loads the
            // server's print page for this item's category and id.
            if (Object.mobile_sync != Enums.ObjectStatus.New && Object.CmdbCategory != null && InternetAccess.HasInternetAccess)
            {
                DetailLayout.ToolbarLayout.Items.Insert(0,
                                                        DetailLayout.GenerateMenuItem(Language.Translate("print"),
                                                                                      "RenlaVio.Resources.fa.small.print.png",
                                                                                      ColorHelper.CdeskOrange,
                                                                                      () =>
                                                                                      {
                                                                                          // Opens a separate 1024 by 768 window showing the
                                                                                          // print page in a web view, with a toolbar button
                                                                                          // that prints that page.
                                                                                          var form = new Form();
                                                                                          form.ClientSize = new Eto.Drawing.Size(1024, 768);
                                                                                          form.Style      = "prilatix";
                                                                                          SimpleWebView browser = new SimpleWebView();
                                                                                          browser.NavigateTo(Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "/api/cmdb/ci" + Object.CmdbCategory.GetApiCode() + "/printdetail/" + Object.id);
                                                    
                                                                                          form.ToolBar = new ToolBar
                                                                                                         {
                                                                                                             Style = "prilatix"
                                                                                                         };
                                                                                          form.ToolBar.Items.Add(new ButtonToolItem
                                                                                                                 {
                                                                                                                     Command = new Command((s, e) =>
                                                                                                                                           {
                                                                                                                                               browser.Print();
                                                                                                                                           }),
                                                                                                                     Text    = Language.Translate("print"),
                                                                                                                     Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.print.png"),
                                                                                                                     Style = "prilatix"
                                                                                                                 });
                                                    
                                                                                          form.Content     = browser;
                                                                                          form.Show();
                                                                                      })
                                            
                       );
            }
            DetailLayout.ToolbarLayout.Items.Insert(0,
                                                    DetailLayout.GenerateMenuItem(Language.Translate("prilatix_default_add"),
                                                                                  "RenlaVio.Resources.fa.small.plus.png",
                                                                                  ColorHelper.CdeskOrange,
                                                                                  AddCiProperty)
                   );
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("prilatix_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed));
        }

        /// <summary>
        /// The properties menu opens only when there is internet access.
        /// </summary>
        void AddCiProperty()
        {
            if (InternetAccess.HasInternetAccess)
            {
                propertiesMenu.Show();    
            }
        }

        ContextMenu propertiesMenu;
        /// <summary>
        /// Runs from the constructor, so the menu lists the properties available when the panel
        /// opened. It also turns off PostManager.SupportOffline.
        /// </summary>
        void GeneratePropertiesMenu()
        {
            PostManager.SupportOffline = false;
            propertiesMenu = new();
            
            foreach (var property in Object.AvailableCmdbProperties)
            {
                // Each available property becomes a menu entry named after it. Choosing an entry
                // adds the base properties, creates the list if the item has none, appends the
                // property and refreshes the view.
                propertiesMenu.Items.Add(new Command((s, e) =>
                                                     {
                                                         CustomProperty.AppendBaseProps(property);
                                                         if (Object.Properties == null)
                                                         {
                                                             Object.Properties = new List<CustomProperty>();
                                                         }
                                                         Object.Properties.Add(property);
                                                         RefreshContent();
                                                     })
                                             {
                                                 MenuText = property.name
                                             });
            }
        }
    }
}
